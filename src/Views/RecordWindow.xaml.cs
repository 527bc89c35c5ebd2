/*
 * Shows the logged-in user's recharge records. The constructor starts a fetch with a spinner
 * showing, and ShowRecords later binds Global.RecordsData and swaps the spinner for the list. The
 * back button returns to the profile or connect window, depending on Global.IsFromSetting.
 */
using Renmenia.Globals;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Renmenia.Views
{
    public partial class RecordWindow : Window
    {
        public RecordWindow()
        {
            this.InitializeComponent();

            FetchRechargeRecords();

            // Registers this instance and marks it current so other code can reach it through
            // Global.
            Global.RecordWindow = this;
            Global.CURRENT_WINDOW = Global.RECORD_WIN;

            Title = Global.GetTitle();
        }

        private void FetchRechargeRecords()
        {
            gridRecords.Visibility = Visibility.Hidden;
            gridSpinner.Visibility = Visibility.Visible;

            Global.isNotCallAPI = true;
            // Clears the shared failure counter so this request starts counting from zero.
            Global.apiFailedCount = 0;

            Renmenia.Globals.Communication.FetchRechargeRecords(Global.LoggedUserId);
        }

        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            Global.ErrorWindow.Show();
            Close();
        }

        public void ShowRecords()
        {
            // Reads whatever Global.RecordsData holds at call time, so it must be filled before
            // this runs.
            lstRecords.ItemsSource = Global.RecordsData;
            gridSpinner.Visibility = Visibility.Hidden;
            gridRecords.Visibility = Visibility.Visible;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this instance alive, so references to it in
            // Global stay usable.
            e.Cancel = true;
            Hide();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void BackToSettingPage(object sender, RoutedEventArgs e)
        {
            // When the user came from settings, return to the profile window; otherwise the
            // connect window also becomes the application's main window.
            if (Global.IsFromSetting)
            {
                Global.CURRENT_WINDOW = Global.SETTING_WIN;
                Global.ProfileWindow.Show();
                Global.RecordWindow.Close();
            }
            else
            {
                Application.Current.MainWindow = Global.ConnectWindow;
                Global.CURRENT_WINDOW = Global.MAIN_WIN;
                Global.ConnectWindow.Show();
                Global.RecordWindow.Close();
            }
        }
    }
}
