using Renmenia.Globals;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Renmenia.Views
{
    public partial class ErrorWindow : Window
    {
        BlurEffect blurEffect = new BlurEffect();

        public ErrorWindow()
        {
            this.InitializeComponent();
            // The caption comes from the shared title helper, as in the other windows.
            Title = Global.GetTitle();
        }

        private void GoSupport(object sender, RoutedEventArgs e)
        {
            ChatWindow.Open();
        }
    }
}
