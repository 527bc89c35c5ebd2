/*
 * A dialog owned by the window passed in. Title and Message are plain properties that are copied
 * into the text blocks only in Window_Loaded, so they must be set before the dialog is shown.
 */
using System.Windows;

namespace Renmenia.Views
{
    public partial class ErrorDialog : Window
    {
        private string title = "";
        private string message = "";
        private Window context;

        public ErrorDialog(Window context)
        {
            InitializeComponent();
            Owner = context;
            this.context = context;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textMessage.Text = Message;
            textTitle.Text = Title;

        }

        public new void Show() => base.Show();

        public new void Hide() => base.Hide();

        public string Message { get => message; set => message = value; }
        /// <summary>
        /// Because this uses new, setting Title does not change the window caption; only textTitle
        /// receives it.
        /// </summary>
        public new string Title { get => title; set => title = value; }
    }
}
