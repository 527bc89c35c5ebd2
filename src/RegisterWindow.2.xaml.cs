using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Renmenia.Views;
using System.Threading.Tasks;

namespace Renmenia
{
    /// <summary>
    /// Interaction logic for RegisterWindow.xaml
    /// </summary>
    public partial class RegisterWindow : Window
    {

        public RegisterWindow()
        {
            InitializeComponent();
            // Becoming MainWindow means Global.ShowMainWindow shows this window while sign-up is
            // open.
            Application.Current.MainWindow = this;
            Global.RegisterWindow = this;
            Global.LoginWindowStatus = false;
            this.Title = Global.GetTitle();
        }

        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            // The error window is shown before this one closes.
            Global.ErrorWindow.Show();
            this.Close();
        }

        internal static string GetUUIDCommand()
        {
            return Renmenia.Globals.DeviceIdentity.GetImei();
        }

        public void GoToMain()
        {
            try
            {
                // ProfileWindow is built here but only the connect window is shown.
                Global.ConnectWindow = new MainWindow();
                Global.ProfileWindow = new ProfileWindow();
                // Runs on the UI thread when called from CheckLogin, so this blocks the dispatcher
                // for 300 ms.
                Thread.Sleep(300);

                Global.ConnectWindow.Show();
                Renmenia.Globals.Communication.ReportAppReadyIfUsable("windows_register_go_to_main", 1);
                this.Close();
                Renmenia.Views.ChatWindow.WarmUpToken();
                Renmenia.Views.EmailBindWindow.TriggerAfterLogin();
                // Reset inline spinner & grid opacity on the register window.
                this.Spinner.Visibility = System.Windows.Visibility.Hidden;
                this.LoginGrid.Opacity = 1;
            }
            catch (Exception ex)
            {
                // A failure is only logged. If it happens before Close, this window stays open
                // with the spinner still visible.
                Renmenia.Globals.FileLogger.Error("Login", "RegisterWindow GoToMain failed", ex);
            }
        }

        private string GetMacAddress()
        {
            string macAddresses = string.Empty;
            long maxSpeed = -1;
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                string tempMac = nic.GetPhysicalAddress().ToString();
                // Keeps the fastest interface with an address of at least 12 hex digits. Ties keep
                // the first one found, and if no interface qualifies the result is an empty
                // string.
                if (nic.Speed > maxSpeed && !string.IsNullOrEmpty(tempMac) && tempMac.Length >= 12)
                {
                    maxSpeed = nic.Speed;
                    macAddresses = tempMac;
                }
            }

            return macAddresses;
        }

        private void DisplayIncorrect()
        {
            IncorrectPasswordLabel.Visibility = Visibility.Visible;
            // The label is hidden again after 3 seconds, switching back to the UI thread through
            // the dispatcher.
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                this.Dispatcher.Invoke(() =>
                {
                    IncorrectPasswordLabel.Visibility = Visibility.Hidden;
                });
            });

        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // The deferred call keeps DragMove out of the mouse event handler. DragMove needs
                // the left button still held.
                this.Dispatcher.BeginInvoke((Action)(() => { this.DragMove(); }));
            }
        }

        private void Click_Check(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Code_GotFocus(object sender, RoutedEventArgs e)
        {
            // Prefills only an empty field and never overwrites a typed code.
            if (string.IsNullOrEmpty(Code.Text))
            {
                try
                {
                    string clipboardText = Clipboard.GetText() ?? "";
                    // Accepts "zalrilio_ref_code:" anywhere in the text, in any case, and takes the
                    // run up to the next whitespace. For example, "zalrilio_ref_code:AB12 more"
                    // gives "AB12".
                    Match m = Regex.Match(clipboardText, @"zalrilio_ref_code:(\S+)", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        Code.Text = m.Groups[1].Value;
                    }
                    else if (clipboardText.StartsWith("ZALRILIO_REF:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The second format must start the clipboard text, and the whole remainder
                        // is trimmed and used.
                        Code.Text = clipboardText.Substring("ZALRILIO_REF:".Length).Trim();
                    }
                }
                catch { }
            }
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            // Only the user name is trimmed. Passwords, email, mobile and code are sent exactly as
            // typed, and email and mobile are not checked here.
            string userName = UserName.Text.Trim();
            string pwd = Password.Text;
            string email = Email.Text;
            string mobile = Mobile.Text;
            string code = Code.Text;

            // Checks run in order: empty name, name under 5 characters, empty password, then
            // mismatch. Only the first failure is shown.
            if (userName == "")
            {
                IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["notice_account_empty"];
                this.DisplayIncorrect();
                return;
            }
            if (userName.Length < 5)
            {
                IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["notice_account_length"];
                this.DisplayIncorrect();
                return;
            }
            if (Password.Text == "" || CPassword.Text == "")
            {
                IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["notice_password_empty"];
                this.DisplayIncorrect();
                return;
            }
            if (Password.Text != CPassword.Text)
            {
                IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["notice_password_match"];
                this.DisplayIncorrect();
                return;
            }

            // The transparent button covers the form so it cannot be used while the request runs.
            this.BtnTransparent.Visibility = System.Windows.Visibility.Visible;
            this.Spinner.Visibility = Visibility.Visible;
            this.LoginGrid.Opacity = 0.8;
            this.Spinner.Opacity = 1;

            // Runs on the thread pool. The overlay is cleared here only on an exception; otherwise
            // ShowStatus and CheckLogin clear it.
            Task.Run(() =>
            {
                try
                {
                    Renmenia.Globals.FileLogger.Log("Login", "RegisterWindow: Register_Click starting registration");
                    Global.LocalIPAddress = Renmenia.Globals.IPHelper.GetCachedOrDefault();
                    Renmenia.Globals.IPHelper.WarmUpPublicIP();
                    String uuid = GetUUIDCommand();
                    // API call state is reset before each attempt, and again before the follow-up
                    // login.
                    Global.isNotCallAPI = true;
                    Global.apiFailedCount = 0;
                    Renmenia.Globals.Communication.RegisterUserAccount(userName, pwd, email, mobile, code, uuid, Global.LocalIPAddress);
                }
                catch (Exception ex)
                {
                    Renmenia.Globals.FileLogger.Error("Login", "RegisterWindow Register background error", ex);
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        this.BtnTransparent.Visibility = System.Windows.Visibility.Hidden;
                        this.Spinner.Visibility = Visibility.Hidden;
                        this.LoginGrid.Opacity = 1;
                    }));
                }
            });
        }

        // after register account, show auth status
        public void ShowStatus(string username, string password)
        {
            // Switches to the UI thread, so this can be called from a background thread. For a
            // status other than the three handled, only the overlay is removed and the spinner
            // stays.
            this.Dispatcher.Invoke((Action)(() =>
            {
                if (Global.LoginStatus == Global.LOGIN_SUCCESS)
                {
                    // Success → immediately log in with the same credentials
                    Renmenia.Globals.FileLogger.Log("Login", "RegisterWindow ShowStatus: registration success, calling LoginWithAccount");
                    Global.LocalIPAddress = Renmenia.Globals.IPHelper.GetCachedOrDefault();
                    Renmenia.Globals.IPHelper.WarmUpPublicIP();
                    String uuid = GetUUIDCommand();
                    Global.isNotCallAPI = true;
                    Global.apiFailedCount = 0;
                    // The login is started from inside the UI-thread Invoke.
                    Renmenia.Globals.Communication.LoginWithAccount(username, password, Global.LocalIPAddress, uuid);
                }
                else if (Global.LoginStatus == Global.LOGIN_ACCOUNT_INCORRECT)
                {
                    Renmenia.Globals.FileLogger.Log("Login", "RegisterWindow CheckLogin: account incorrect");
                    Renmenia.Globals.FileLogger.Log("Login", "RegisterWindow ShowStatus: account duplicated");
                    IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["error_account_duplicated"];
                    this.DisplayIncorrect();
                    this.Spinner.Visibility = Visibility.Hidden;
                    this.LoginGrid.Opacity = 1;
                }
                else if (Global.LoginStatus == Global.LOGIN_PASSWORD_INCORRECT)
                {
                    IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["error_register"];
                    this.DisplayIncorrect();
                    this.Spinner.Visibility = Visibility.Hidden;
                    this.LoginGrid.Opacity = 1;
                }
                this.BtnTransparent.Visibility = System.Windows.Visibility.Hidden;
            }));
        }

        // after login, show auth status
        public void CheckLogin()
        {
            this.Dispatcher.Invoke((Action)(() =>
            {
                // An expired account still goes to the main window.
                if (Global.LoginStatus == Global.LOGIN_SUCCESS || Global.LoginStatus == Global.LOGIN_EXPIRED)
                {
                    Renmenia.Globals.FileLogger.Log("Login", "RegisterWindow CheckLogin: success, going to main");
                    GoToMain();
                }
                else if (Global.LoginStatus == Global.LOGIN_ACCOUNT_INCORRECT)
                {
                    Renmenia.Globals.FileLogger.Log("Login", "RegisterWindow CheckLogin: account incorrect");
                    this.DisplayIncorrect();
                    this.Spinner.Visibility = Visibility.Hidden;
                    this.LoginGrid.Opacity = 1;
                }
                else if (Global.LoginStatus == Global.LOGIN_PASSWORD_INCORRECT)
                {
                    IncorrectPasswordLabel.Text = (string)System.Windows.Application.Current.Resources["error_password_wrong"];
                    this.DisplayIncorrect();
                    this.Spinner.Visibility = Visibility.Hidden;
                    this.LoginGrid.Opacity = 1;
                }
                else
                {
                    // Any other status, for example LOGIN_NETWORK_ERROR, clears the saved remember
                    // setting.
                    RegistryTools.SaveSetting(Global.APP_NAME, "IsRemember", "No");

                    this.Spinner.Visibility = Visibility.Hidden;
                    this.LoginGrid.Opacity = 1;
                }
                this.BtnTransparent.Visibility = System.Windows.Visibility.Hidden;
            }));
        }

        private void GoBack(object sender, RoutedEventArgs e)
        {
            // A new login window is created each time rather than reusing Global.LoginWindow.
            Global.LoginWindow = new LoginWindow();
            Global.LoginWindow.Show();
            this.Close();
        }
    }
}
