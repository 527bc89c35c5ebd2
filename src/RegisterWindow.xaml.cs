/*
 * Handles email sign-up. Register_Click validates the form on the UI thread, shows a spinner, and
 * calls Communication.RegisterUserAccount on a pool thread. The outcome is read from
 * Global.LoginStatus by ShowStatus, which on success immediately logs in with the same
 * credentials. CheckLogin then reads LoginStatus again and opens the main window on success or
 * expiry. Both methods marshal onto the UI thread with Dispatcher.Invoke, so they can be called
 * from any thread. Errors go through DisplayIncorrect. Social sign-in and the back button hand
 * over to a new LoginWindow.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Renmenia.Globals;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Renmenia.Views;

namespace Renmenia
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
            // Takes over Application.Current.MainWindow, so Global.ShowMainWindow shows this
            // window while it holds that role.
            Application.Current.MainWindow = this;

            Global.RegisterWindow = this;
            Global.LoginWindowStatus = false;
            Title = Global.GetTitle();
        }

        /// <summary>
        /// The error window is created, stored in Global and shown before this window closes.
        /// </summary>
        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            Global.ErrorWindow.Show();

            Close();
        }


        /// <summary>
        /// Device identifier sent as the imei argument to both registration and login.
        /// </summary>
        static internal string GetUUIDCommand()
        {
            return DeviceIdentity.GetImei();
        }

        public void GoToMain()
        {
            try
            {
                // The main and profile windows are created and stored in Global before being
                // shown. The 300 ms Sleep blocks the calling thread, which is the UI thread when
                // CheckLogin calls this.
                Global.ConnectWindow = new MainWindow();
                Global.ProfileWindow = new ProfileWindow();

                System.Threading.Thread.Sleep(300);

                Global.ConnectWindow.Show();
                Communication.ReportAppReadyIfUsable("windows_register_go_to_main");

                // Closing happens before the token warm-up and the email-binding prompt start. The
                // spinner and opacity resets after it only touch this closed window's controls.
                Close();

                // Preload chat JWT in background to avoid login hang when opening support
                ChatWindow.WarmUpToken();

                // Prompt phone-only users to bind an email account, once per session
                EmailBindWindow.TriggerAfterLogin();

                Spinner.Visibility = Visibility.Hidden;
                LoginGrid.Opacity = 1;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Login", "RegisterWindow GoToMain failed", ex);
            }
        }


        /// <summary>
        /// Picks the adapter with the highest reported Speed whose address string has at least 12
        /// characters. Because the search starts at -1, a speed-0 adapter can still be chosen. On
        /// equal speeds the first one wins. With 100 Mb and 1 Gb adapters, the 1 Gb one is picked.
        /// If no adapter qualifies, the result is an empty string.
        /// </summary>
        private string GetMacAddress()
        {
            string macAddress = string.Empty;
            long maxSpeed = -1;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                string tempMac = adapter.GetPhysicalAddress().ToString();
                if (adapter.Speed > maxSpeed &&
                     !string.IsNullOrEmpty(tempMac) &&
                    tempMac.Length >= 12)
                {
                    maxSpeed = adapter.Speed;
                    macAddress = tempMac;
                }
            }
            return macAddress;
        }

        //--------------------------------------  login  -------------------------------
        private void DisplayIncorrect()
        {
            // Puts the form back in its idle state before any message is shown.
            BtnTransparent.Visibility = Visibility.Hidden;
            Spinner.Visibility = Visibility.Hidden;
            LoginGrid.Opacity = 1;

            // The overlay gets the label's current text. When the overlay takes the message, the
            // inline label is collapsed and nothing else happens.
            if (ClientFeedbackOverlay.Show(this, IncorrectPasswordLabel.Text))
            {
                IncorrectPasswordLabel.Visibility = Visibility.Collapsed;
                return;
            }
            IncorrectPasswordLabel.Visibility = Visibility.Visible;
            // Otherwise the label is shown and hidden again after 3000 ms. The wait sleeps on a
            // pool thread, and the hide goes back through Dispatcher.Invoke so that it touches the
            // label on the UI thread.
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                Dispatcher.Invoke(() =>
                {
                    IncorrectPasswordLabel.Visibility = Visibility.Collapsed;
                });
            });
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation as handled so the hyperlink does not process it further.
            e.Handled = true;
        }

        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            // Hides rather than closes, so the window instance and Global.RegisterWindow stay
            // valid.
            Hide();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove only works while the left button is held, which is why the check comes
                // first. The call is queued on the dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DragMove();
                }));
            }
        }

        private void Click_Check(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Fills the code only while the field is empty, so a typed code is never replaced. Two
        /// clipboard forms are accepted. The first is "zalrilio_ref_code:" anywhere in the text, in
        /// any case, followed by the run up to the next whitespace, so "x zalrilio_ref_code:AB12 y"
        /// gives "AB12". The second is text starting with "ZALRILIO_REF:", taking the trimmed
        /// remainder.
        /// </summary>
        private void Code_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(Code.Text))
                return;
            try
            {
                string clip = System.Windows.Clipboard.GetText() ?? "";
                var m = System.Text.RegularExpressions.Regex.Match(clip, @"zalrilio_ref_code:(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    Code.Text = m.Groups[1].Value;
                }
                else if (clip.StartsWith("ZALRILIO_REF:", System.StringComparison.OrdinalIgnoreCase))
                {
                    Code.Text = clip.Substring("ZALRILIO_REF:".Length).Trim();
                }
            }
            catch { }
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            // Only the user name is trimmed; passwords are sent exactly as typed. The user name is
            // also used as the email, the mobile number is empty, and the channel is "email".
            string userName = UserName.Text.Trim();
            string pwd = Password.Text;
            string email = userName;
            string mobile = string.Empty;
            string code = Code.Text;

            if (userName == "")
            {
                IncorrectPasswordLabel.Text = (string)Application.Current.Resources["email_dialog_hint_empty"];
                DisplayIncorrect();
                return;
            }

            if (!Regex.IsMatch(userName, @"\A[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\z"))
            {
                IncorrectPasswordLabel.Text = (string)Application.Current.Resources["email_dialog_hint_invalid"];
                DisplayIncorrect();
                return;
            }

            // The emptiness check runs before the match check, so two blank fields report "empty"
            // rather than "mismatch".
            if (Password.Text == "" || CPassword.Text == "")
            {
                IncorrectPasswordLabel.Text = (string)Application.Current.Resources["notice_password_empty"];
                DisplayIncorrect();
                return;
            }
            if (Password.Text != CPassword.Text)
            {
                IncorrectPasswordLabel.Text = (string)Application.Current.Resources["notice_password_match"];
                DisplayIncorrect();
                return;
            }

            // Puts the form in its busy state. ShowStatus, CheckLogin, ShowRegistrationFailure and
            // the catch below each hide BtnTransparent again.
            BtnTransparent.Visibility = Visibility.Visible;
            Spinner.Visibility = Visibility.Visible;
            LoginGrid.Opacity = 0.8;
            Spinner.Opacity = 1;
            // Runs off the UI thread. It takes the cached local IP, starts the public-IP warm-up
            // and resets the API failure state before registering.
            Task.Run(() =>
            {
                try
                {
                    FileLogger.Log("Login", "RegisterWindow: Register_Click starting registration");
                    Global.LocalIPAddress = IPHelper.GetCachedOrDefault();
                    IPHelper.WarmUpPublicIP();
                    var imei = GetUUIDCommand();
                    Global.isNotCallAPI = true;
                    Global.apiFailedCount = 0;
                    Communication.RegisterUserAccount(userName, pwd, email, mobile, code, imei, Global.LocalIPAddress, "email");
                }
                catch (Exception ex)
                {
                    // Exceptions are only logged and the form restored. No message is shown to the
                    // user.
                    FileLogger.Error("Login", "RegisterWindow Register background error", ex);
                    Dispatcher.Invoke(() =>
                    {
                        BtnTransparent.Visibility = Visibility.Hidden;
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1;
                    });
                }
            });
        }

        /// <summary>
        /// Marshals onto the UI thread, sets the label text, then lets DisplayIncorrect choose
        /// between the overlay and the timed label.
        /// </summary>
        internal void ShowRegistrationFailure(string message)
        {
            Dispatcher.Invoke(() =>
            {
                IncorrectPasswordLabel.Text = message;
                BtnTransparent.Visibility = Visibility.Hidden;
                Spinner.Visibility = Visibility.Hidden;
                LoginGrid.Opacity = 1;
                DisplayIncorrect();
            });
        }

        public void ShowStatus(string username, string password)
        {
            Dispatcher.Invoke(() =>
            {
                // On success it logs straight in with the credentials passed in, keeping the
                // spinner up until CheckLogin decides.
                if (Global.LoginStatus == Global.LOGIN_SUCCESS)  //Registration success!
                {
                    FileLogger.Log("Login", "RegisterWindow ShowStatus: registration success, calling LoginWithAccount");
                    Global.LocalIPAddress = IPHelper.GetCachedOrDefault();
                    IPHelper.WarmUpPublicIP();
                    var imei = GetUUIDCommand();
                    Global.isNotCallAPI = true;
                    Global.apiFailedCount = 0;
                    Communication.LoginWithAccount(username, password, Global.LocalIPAddress, imei, true);
                }
                else if (Global.LoginStatus == Global.LOGIN_ACCOUNT_INCORRECT)  //Account Incorrect
                {
                    FileLogger.Log("Login", "RegisterWindow CheckLogin: account incorrect");
                    FileLogger.Log("Login", "RegisterWindow ShowStatus: account duplicated");
                    // During registration, status 202 is shown as a duplicate account.
                    IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_account_duplicated"];
                    DisplayIncorrect();

                    Spinner.Visibility = Visibility.Hidden;
                    LoginGrid.Opacity = 1;
                }
                else if (Global.LoginStatus == Global.LOGIN_PASSWORD_INCORRECT)  //Password Incorrect
                {
                    // During registration, status 203 maps to the generic registration error.
                    IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_register"];
                    DisplayIncorrect();

                    Spinner.Visibility = Visibility.Hidden;
                    LoginGrid.Opacity = 1;
                }

                // Runs for every status, including ones no branch matched. For those the spinner
                // and opacity are left as they were.
                BtnTransparent.Visibility = Visibility.Hidden;
            });
        }

        public void CheckLogin()
        {
            Dispatcher.Invoke(() =>
            {
                // Both success and expired open the main window.
                if (Global.LoginStatus == Global.LOGIN_SUCCESS || Global.LoginStatus == Global.LOGIN_EXPIRED)  //Login success or Login expired
                {
                    FileLogger.Log("Login", "RegisterWindow CheckLogin: success, going to main");
                    GoToMain();
                }
                else if (Global.LoginStatus == Global.LOGIN_ACCOUNT_INCORRECT)  //Account Incorrect
                {
                    FileLogger.Log("Login", "RegisterWindow CheckLogin: account incorrect");
                    IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_account_wrong"];
                    DisplayIncorrect();
                    Spinner.Visibility = Visibility.Hidden;
                    LoginGrid.Opacity = 1;
                }
                else if (Global.LoginStatus == Global.LOGIN_PASSWORD_INCORRECT)  //Password Incorrect
                {
                    IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_password_wrong"];
                    DisplayIncorrect();
                    Spinner.Visibility = Visibility.Hidden;
                    LoginGrid.Opacity = 1;
                }
                else  //Login failed - clear auto-login so user doesn't loop
                {
                    // Writes "No" under the APP_NAME settings key for any status other than 201,
                    // 202, 203 or 204.
                    RegistryTools.SaveSetting(Global.APP_NAME, "IsRemember", "No");
                    Spinner.Visibility = Visibility.Hidden;
                    LoginGrid.Opacity = 1;
                }

                BtnTransparent.Visibility = Visibility.Hidden;
            });
        }

        private void AppleSignIn_Click(object sender, RoutedEventArgs e)
        {
            OpenSocialLogin("apple");
        }

        private void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            OpenSocialLogin("google");
        }

        private void OpenSocialLogin(string provider)
        {
            // Opens login for the chosen provider and only hides this window, so
            // Global.RegisterWindow still refers to it.
            Global.LoginWindow = new LoginWindow(provider, true);
            Global.LoginWindow.Show();
            Hide();
        }

        private void GoBack(object sender, RoutedEventArgs e)
        {
            // A null provider opens the plain login form. Unlike the social path, this window is
            // closed.
            Global.LoginWindow = new LoginWindow(null, true);
            Global.LoginWindow.Show();
            Close();
        }


    }
}
