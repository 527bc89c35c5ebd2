using System.Windows;
using System.Windows.Controls;

namespace Renmenia.Views
{
    /// <summary>
    /// ErrorDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorDialog : Window
    {
        private Window context;
        private string title = "";
        private string message = "";

        public ErrorDialog(Window context)
        {
            this.InitializeComponent();
            Owner = context;
            this.context = context;
        }

        /// <summary>
        /// Title and Message are copied into the controls only on Loaded, so set them before Show;
        /// changes afterwards are not displayed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textMessage.Text = this.Message;
            textTitle.Text = this.Title;
        }

        public new void Show()
        {
            base.Show();
        }

        public new void Hide()
        {
            base.Hide();
        }

        public string Message
        {
            set
            {
                message = value;
            }
            get
            {
                return message;
            }
        }
        /// <summary>
        /// Hides Window.Title, so the window caption stays unset; this value only feeds textTitle.
        /// </summary>
        public new string Title
        {
            set
            {
                title = value;
            }
            get
            {
                return title;
            }
        }
    }
}
