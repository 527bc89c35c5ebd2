using System.Windows;
using System.Windows.Media.Effects;
using Renmenia.Globals;

namespace Renmenia.Views
{
    /// <summary>
    /// ErrorWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorWindow : Window
    {
        private BlurEffect blurEffect = new BlurEffect();
        public ErrorWindow()
        {
            InitializeComponent();

            // The window stays open after Support composes a report.
            Title = Global.GetTitle();
            textTitle.Text = Title;
            textMessage.Text = UiText.Get("fault_api");
        }

        private void GoSupport(object sender, RoutedEventArgs e)
        {
            FailureReport.Compose(false, null);
        }
    }
}
