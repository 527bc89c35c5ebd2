/*
 * Runs the sign-in screen, offering account and password, guest, Apple and Google sign-in, and
 * sign-in by a QR code scanned from another device. Every route ends in LoginWithAccount, which
 * sends the request from a background task, and TryLogin brings the result back to the UI thread,
 * reads Global.LoginStatus, and either opens the main windows or shows an error.
 * ClientV2Session.Shared is the shared session state: manual routes call BeginManual with the
 * remember choice first, and CheckAutoLogin and TryLogin consult its Enrolled state before the
 * registry. OnClosing turns an ordinary close into an application exit; CloseForNavigation is the
 * way to close the window while the app keeps running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using Renmenia.Globals;
using Renmenia.Views;

namespace Renmenia
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Remember-me choice from Click_Check and Click_Uncheck; passed to BeginManual at the
        /// start of each manual sign-in and read by TryLogin after success.
        /// </summary>
        bool IsRemember;
        /// <summary>
        /// Seconds between QR polls; replaced by the server's interval, never below 1.
        /// </summary>
        int loginQrInterval = 3;
        /// <summary>
        /// Cancels the running QR loop; CancelLoginQr cancels, disposes and nulls it, and
        /// StartLoginQrAsync installs a new one.
        /// </summary>
        CancellationTokenSource loginQrCancellation;
        /// <summary>
        /// Server secret for the QR code on offer, null when there is none. It survives a tab
        /// switch, so the same code can be shown again until loginQrExpires.
        /// </summary>
        string loginQrPollSecret;
        DateTimeOffset loginQrExpires;
        /// <summary>
        /// Text encoded into the QR image; set and cleared together with loginQrPollSecret.
        /// </summary>
        string loginQrClaim;
        /// <summary>
        /// Set near the end of the constructor so selection changes raised while the XAML loads
        /// neither start nor cancel a QR session.
        /// </summary>
        bool loginViewReady;
        /// <summary>
        /// Set only by CloseForNavigation; lets OnClosing close the window without exiting.
        /// </summary>
        bool navigatingAway;
        /// <summary>
        /// Set by Exit_Click before shutdown; makes a second Exit_Click return at once and lets
        /// OnClosing pass.
        /// </summary>
        bool closingApplication;
        DesktopSocialLogin socialLogin;

        /// <summary>
        /// A non-empty initialSocialProvider opens the window straight into that social sign-in and
        /// skips auto-login; allowAutoLogin false skips the saved-credential check.
        /// </summary>
        public LoginWindow(string initialSocialProvider = null, bool allowAutoLogin = true)
        {
            FileLogger.Log("Startup", "LG00 LoginWindow ctor entered");
            InitializeComponent();
            // Created before anything else, so socialLogin is set before the Loaded handler or any
            // sign-in button can use it.
            ConfigureSocialLogin();
            Login.Content = UiText.Get("auth_account_signin");
            AppleSignIn.Content = UiText.Get("auth_sign_in_apple");
            GoogleSignIn.Content = UiText.Get("auth_sign_in_google");
            LoginTemp_button.Content = UiText.Get("auth_guest");
            SocialChecking.Text = UiText.Get("native_share_loading");
            FileLogger.Log("Startup", "LG01 LoginWindow InitializeComponent completed");
            CreateFolder();
            FileLogger.Log("Startup", "LG02 LoginWindow CreateFolder completed");
            Global.CURRENT_WINDOW = Global.LOGIN_WIN;
            Application.Current.MainWindow = this;
            Global.LoginWindowStatus = true;
            Global.LoginWindow = this;

            // Clears any system proxy before sign-in.
            SysProxy mSysproxy = new SysProxy();
            FileLogger.Log("Startup", "LG03 LoginWindow RemoveProxy begin");
            mSysproxy.RemoveProxy();
            FileLogger.Log("Startup", "LG04 LoginWindow RemoveProxy end");
            Title = Global.GetTitle();

            ForegroundCheckTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            ForegroundCheckTimer.Interval = new TimeSpan(Global.IntervalTicks);
            ForegroundCheckTimer.Tick += ForegroundCheckTimer_Tick;
            ForegroundCheckTimer.Start();
            FileLogger.Log("Startup", "LG05 LoginWindow ForegroundCheckTimer started");

            FileLogger.Log("Startup", "LG06 LoginWindow V2RaySNotify begin");
            V2RaySNotify();
            FileLogger.Log("Startup", "LG07 LoginWindow V2RaySNotify end");

            FileLogger.Log("Startup", "LG08 LoginWindow CheckAutoLogin begin");
            // From here on LoginModes_SelectionChanged reacts to tab changes.
            loginViewReady = true;
            if (string.IsNullOrEmpty(initialSocialProvider))
            {
                if (allowAutoLogin) CheckAutoLogin();
            }
            else
            {
                // Deferred to Loaded so the asynchronous sign-in starts after the constructor has
                // returned and the window is loaded; the Google desktop client id is passed
                // whatever the provider.
                Loaded += async (_, __) =>
                {
                    ClientV2Session.Shared.BeginManual(IsRemember);
                    await socialLogin.StartAsync(initialSocialProvider, Global.GOOGLE_DESKTOP_CLIENT_ID);
                };
            }
            FileLogger.Log("Startup", "LG09 LoginWindow ctor finished");
        }

        /// <summary>
        /// Tray icon for the application; V2RaySNotify sets it up once and hands it to
        /// TrayIconLifetime.Claim, and DisposeTrayIcon releases it.
        /// </summary>
        public System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
        private System.Windows.Forms.ContextMenuStrip V2rayMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        public System.Windows.Forms.ToolStripMenuItem v2rayuse = new System.Windows.Forms.ToolStripMenuItem();
        
        private System.Windows.Forms.ToolStripMenuItem proxymode = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem pacitem = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem allproxy = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem config = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem logging = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem reload = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem about = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem exit = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem reportFault = new System.Windows.Forms.ToolStripMenuItem();
        /// <summary>
        /// Log viewer reused by every Logging_Click.
        /// </summary>
        private WindowLogging Logwindow = new WindowLogging();

        /// <summary>
        /// Keeps the window in front through Global.CheckAndSetForeground on each tick; stopped on
        /// successful login and when the window closes.
        /// </summary>
        System.Windows.Threading.DispatcherTimer ForegroundCheckTimer;

        
        /// <summary>
        /// Guards V2RaySNotify so the menu items and handlers are added only once per window.
        /// </summary>
        bool trayInitialized;

        

        /// <summary>
        /// Re-runs the auto-login check.
        /// </summary>
        void initApp()
        {
            CheckAutoLogin();
        }

        /// <summary>
        /// An enrolled session takes precedence: it logs in only when it is remembered and holds
        /// credentials, and returns either way, so the registry is read only for sessions that are
        /// not enrolled.
        /// </summary>
        public void CheckAutoLogin()
        {
            FileLogger.Log("Login", "CheckAutoLogin: checking saved credentials");
            FileLogger.Log("Startup", "LG20 CheckAutoLogin entered");
            try
            {
                ClientV2State state = ClientV2Session.Shared.State;
                if (state.Enrolled)
                {
                    // The session's AuxiliaryPassword serves as the password; manual is false
                    // because no user action started this login.
                    if (state.Remember && state.HasCredentials) LoginWithAccount(state.Username, state.AuxiliaryPassword, false);
                    return;
                }
                string isRemember = (string)RegistryTools.GetSetting("Zalrilio 20.20.0", "IsRemember", "");
                FileLogger.Log("Startup", $"LG21 CheckAutoLogin IsRemember='{isRemember}'");
                // Registry path: IsRemember must be exactly "Yes" and Account non-empty.
                if (isRemember != "")
                    if (isRemember == "Yes")
                    {
                        string user_info = (string)RegistryTools.GetSetting("Zalrilio 20.20.0", "Account", "");
                        FileLogger.Log("Startup", $"LG22 CheckAutoLogin Account present={!string.IsNullOrEmpty(user_info)}");
                        if (user_info != "")
                        {
                            // Account holds "name,password" as TryLogin writes it, so element 0 is
                            // the name and element 1 the password. A value without a comma makes
                            // element 1 throw, which the catch logs; a password containing commas
                            // is cut at its first one.
                            string[] user_info_array = user_info.Split(',');
                            FileLogger.Log("Startup", "LG23 CheckAutoLogin LoginWithAccount begin");
                            // Marks the session as remembered before the login starts.
                            ClientV2Session.Shared.SetRemember(true);
                            LoginWithAccount(user_info_array[0], user_info_array[1], false);
                            FileLogger.Log("Startup", "LG24 CheckAutoLogin LoginWithAccount returned");
                        }
                    }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so the form stays usable for a manual sign-in.
                FileLogger.Error("Login", "CheckAutoLogin failed", e);
            }
        }

        /// <summary>
        /// Only prints to the console whether the fixed folder exists and the name and path of each
        /// .exe file in it.
        /// </summary>
        private static void ProcessFolder()
        {
            // Specify the directory you want to manipulate.
            string path = @"D:\ApplicationRepository";

            if (Directory.Exists(path))
            {
                Console.WriteLine("Directory exists at: {0}", path);
                if (Directory.GetFiles(path, "*.exe").Length > 0)
                {

                    int fileCount = Directory.GetFiles(path, "*.exe").Length;

                    foreach (string fileName in Directory.GetFiles(path, "*.exe"))
                    {
                        var f_name = Path.GetFileName(fileName);
                        var fullFileName = @"D:\ApplicationRepository\" + f_name;
                        Console.WriteLine("File Name: {0}", f_name);
                        Console.WriteLine("File name with path : {0}", fullFileName);
                    }

                }

            }
            else
            {
                Console.WriteLine("Directory does not exist at: {0}", path);
            }

        }

        /// <summary>
        /// Name of the last interface enumerated, or empty when there are none.
        /// </summary>
        private string NetAdapters()
        {
            string Net_Name = string.Empty;
            foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                Net_Name = networkInterface.Name;
            }
            return Net_Name;
        }

        /// <summary>
        /// True when any interface description equals the fixed string; an enumeration failure is
        /// shown in a message box and gives false.
        /// </summary>
        private bool net_adapters()
        {
            bool status = false;
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.Description == "TAP-Windows Adapter V9")
                    {
                        status = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            return status;
        }

        /// <summary>
        /// Makes sure Temp and an empty Temp\auth.txt exist under the current working directory; an
        /// existing file is not touched, and Dispose closes the handle File.Create returns.
        /// </summary>
        private void CreateFolder()
        {
            string folder = "Temp";
            if (!Directory.Exists(@folder))
            {
                Directory.CreateDirectory(@folder);
            }
            string authFile = System.IO.Path.Combine(folder, "auth.txt");
            if (!System.IO.File.Exists(authFile))
            {
                System.IO.File.Create(@authFile).Dispose();
            }
        }

        /// <summary>
        /// Deletes the .ovpn files in Temp under the current directory; a missing Temp folder makes
        /// GetFiles throw.
        /// </summary>
        private void DeleteServerList()
        {
            string[] fileNames = Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "Temp"), "*.ovpn");

            foreach (string fileName in fileNames)
            {
                File.Delete(fileName);
            }
        }

        private void ForegroundCheckTimer_Tick(object sender, EventArgs e)
        {
            Global.CheckAndSetForeground();
        }

        /// <summary>
        /// Shared end point of every sign-in route. The overlay and spinner are shown on the UI
        /// thread, then the request runs on a thread-pool thread. QR and social sign-ins pass an
        /// empty name and password with manual false. Nothing in the task may touch controls except
        /// through Dispatcher.
        /// </summary>
        void LoginWithAccount(string userName, string pwd, bool manual = true)
        {
            BtnTransparent.Visibility = Visibility.Visible;
            Spinner.Visibility = Visibility.Visible;
            LoginGrid.Opacity = 0.8;
            Spinner.Opacity = 1;
            // Only the kind of attempt is logged, decided by the "temp" marker, never the
            // credentials.
            FileLogger.Log("Login", "Login attempt: " + (pwd == "temp" ? "guest" : "account"));

            Task.Run(() =>
            {
                try
                {
                    Global.LocalIPAddress = IPHelper.GetCachedOrDefault();
                    IPHelper.WarmUpPublicIP();
                    string imei = GetUUIDCommand();
                    if (Global.APP_API_URL == null)
                    {
                        // could not reach any API endpoint host (DNS/network down)
                        FileLogger.Log("Login", "APP_API_URL is null, network unavailable");
                        // The status is stored before TryLogin runs because TryLogin reads it from
                        // Global rather than taking a parameter.
                        Global.LoginStatus = Global.LOGIN_NETWORK_ERROR;
                        Global.LoginWindow.TryLogin();
                    }
                    else
                    {
                        Global.isNotCallAPI = true;
                        Global.apiFailedCount = 0;
                        Communication.LoginWithAccount(userName, pwd, Global.LocalIPAddress, imei, manual);
                    }
                }
                catch (Exception e)
                {
                    FileLogger.Error("Login", "Login background task failed", e);
                    // A failed task must clear the overlay and spinner on the UI thread, or the
                    // form stays blocked.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        BtnTransparent.Visibility = Visibility.Hidden;
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1;
                    }));
                }
            });
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // The overlay stops only the mouse; Enter in the password box still reaches here
            // while a login is in flight.
            if (BtnTransparent.Visibility == Visibility.Visible) return;
            FileLogger.Log("Login", "Login_Click: user initiated login");
            // The session is put into manual mode with the remember choice before the fields are
            // checked, so this happens even when validation then stops the login.
            ClientV2Session.Shared.BeginManual(IsRemember);
            // The name is trimmed; the password is kept exactly as typed.
            string user = UserName.Text.Trim();
            string pwd = Password.Text;

            if (user == "")
            {
                IncorrectPasswordLabel.Text = (string)Application.Current.Resources["notice_account_empty"];
                DisplayIncorrect();
                return;
            }

            if (Password.Text == "")
            {
                IncorrectPasswordLabel.Text = (string)Application.Current.Resources["notice_password_empty"];
                DisplayIncorrect();
                return;
            }

            LoginWithAccount(user, pwd);
        }

        /// <summary>
        /// Resets the session to guest, then runs the same guest login the button uses.
        /// </summary>
        internal void EnterGuestHome()
        {
            ClientV2Session.Shared.ResetToGuest();
            LoginAsGuest(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Guest login: the device identifier is the user name and "temp" the password marker.
        /// </summary>
        private void LoginAsGuest(object sender, RoutedEventArgs e)
        {
            FileLogger.Log("Login", "LoginAsGuest: guest login");
            BtnTransparent.Visibility = Visibility.Visible;
            string imei = GetUUIDCommand();
            LoginWithAccount(imei, "temp");
        }

        /// <summary>
        /// Device identifier used as the guest name and as the imei sent with each login.
        /// </summary>
        internal static string GetUUIDCommand() => DeviceIdentity.GetImei();

        /// <summary>
        /// Runs on the UI thread from TryLogin after success. The main and profile windows are
        /// created and the main one shown before this window closes; CloseForNavigation is used so
        /// OnClosing does not turn the close into an application exit. The steps after it still run
        /// on this closed instance.
        /// </summary>
        public void GoToMain()
        {
            try
            {
                FileLogger.Log("Login", "Login success, userId=" + Global.LoggedUserId);
                FileLogger.Log("Startup", "LG40 GoToMain begin");
                FileLogger.Log("Startup", "LG41 MainWindow ctor begin");
                Global.ConnectWindow = new MainWindow();
                FileLogger.Log("Startup", "LG42 MainWindow ctor end");
                FileLogger.Log("Startup", "LG43 ProfileWindow ctor begin");
                Global.ProfileWindow = new ProfileWindow();
                FileLogger.Log("Startup", "LG44 ProfileWindow ctor end");
                FileLogger.Log("Startup", "LG45 MainWindow Show begin");
                Global.ConnectWindow.Show();
                FileLogger.Log("Startup", "LG46 MainWindow Show returned");
                Communication.ReportAppReadyIfUsable("windows_login_go_to_main", 1);
                FileLogger.Log("Startup", "LG47 ReportAppReadyIfUsable queued");
                CloseForNavigation();
                FileLogger.Log("Startup", "LG48 LoginWindow Close returned");
                FileLogger.Log("Startup", "LG49 ChatWindow.WarmUpToken begin");
                Views.ChatWindow.WarmUpToken();
                FileLogger.Log("Startup", "LG50 ChatWindow.WarmUpToken returned");
                FileLogger.Log("Startup", "LG51 EmailBindWindow.TriggerAfterLogin begin");
                Views.EmailBindWindow.TriggerAfterLogin();
                FileLogger.Log("Startup", "LG52 EmailBindWindow.TriggerAfterLogin returned");
                Spinner.Visibility = Visibility.Hidden;
                LoginGrid.Opacity = 1;
                FileLogger.Log("Startup", "LG53 GoToMain finished");
            }
            catch (Exception e)
            {
                // An exception skips the remaining steps and is only logged.
                FileLogger.Error("Login", "LoginWindow GoToMain failed", e);
            }
        }

        public void goErrorWindow()
        {
            // Called from the login's background task once every API has failed.
            Dispatcher.Invoke(new Action(() =>
            {
                Global.ErrorWindow = new Views.ErrorWindow();
                Global.ErrorWindow.Show();
                // CloseForNavigation keeps the application alive after this window closes, with
                // the error window as the visible one.
                CloseForNavigation();
            }));
        }

        /// <summary>
        /// Result handler for a login, callable from the background task because the work is sent
        /// through Dispatcher.Invoke, which waits until the UI thread has run it. The last line
        /// hides the overlay after every branch that did not throw.
        /// </summary>
        public void TryLogin()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // 201 and 204 are the two statuses that lead to the main window.
                    if (Global.LoginStatus == 201 || Global.LoginStatus == 204)
                    {
                        FileLogger.Log("Login", $"TryLogin: success, status={Global.LoginStatus}");
                        this.ForegroundCheckTimer?.Stop();
                        // An enrolled session keeps no password in the registry: Account is
                        // cleared and only the user name is stored, whether or not remember is on.
                        if (ClientV2Session.Shared.State.Enrolled)
                        {
                            RegistryTools.SaveSetting("Zalrilio 20.20.0", "Account", "");
                            RegistryTools.SaveSetting("Zalrilio 20.20.0", "AccountName", Global.LoggedInUser);
                        }
                        if (IsRemember)
                        {
                            RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "Yes");
                            if (ClientV2Session.Shared.State.Enrolled)
                            {
                                RegistryTools.SaveSetting("Zalrilio 20.20.0", "Account", "");
                                RegistryTools.SaveSetting("Zalrilio 20.20.0", "AccountName", Global.LoggedInUser);
                            }
                            else
                            {
                                // Not enrolled and remembered: the password is stored after the
                                // name with a comma between, the format CheckAutoLogin splits.
                                RegistryTools.SaveSetting("Zalrilio 20.20.0", "Account", Global.LoggedInUser + "," + Global.Password);
                            }
                        }
                        GoToMain();
                    }
                    else if (Global.LoginStatus == Global.LOGIN_AUTH_REQUIRED)
                    {
                        // The server asked for more authentication; the message comes from
                        // Global.AuthFailureMessage and the remember flag is left as it is.
                        IncorrectPasswordLabel.Text = ClientAuthText.Message(Global.AuthFailureMessage);
                        DisplayIncorrect();
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1;
                    }
                    else if (Global.LoginStatus == Global.LOGIN_ACCOUNT_INCORRECT)
                    {
                        FileLogger.Log("Login", "TryLogin: account incorrect");
                        IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_account_wrong"];
                        // Rejected credentials switch auto-login off so the next start does not
                        // retry them.
                        RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
                        DisplayIncorrect();
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1;
                    }
                    else if (Global.LoginStatus == Global.LOGIN_PASSWORD_INCORRECT)
                    {
                        FileLogger.Log("Login", "TryLogin: password incorrect");
                        IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_password_wrong"];
                        RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
                        DisplayIncorrect();
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1;
                    }
                    else
                    {
                        FileLogger.Log("Login", $"TryLogin: network error, status={Global.LoginStatus}");
                        // Any other status, including network failures, also switches auto-login
                        // off.
                        RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
                        MessageBox.Show((string)Application.Current.Resources["error_network"]);
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1;
                    }
                    BtnTransparent.Visibility = Visibility.Hidden;
                }
                catch (Exception e)
                {
                    FileLogger.Error("Login", "TryLogin failed", e);
                }
            }));
        }

        private string GetMacAddress()
        {
            // build a stable Identity using the interface with the highest speed and a non-empty MAC address
            string best = string.Empty;
            long bestSpeed = -1;
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                string mac = nic.GetPhysicalAddress().ToString();
                // Strictly greater speed, so among equal speeds the first qualifying interface
                // wins. Example: 100 Mb with a MAC, 1 Gb without one, 1 Gb with one picks the
                // third. The result stays empty when no address has 12 characters.
                if (nic.Speed > bestSpeed && !string.IsNullOrEmpty(mac) && mac.Length >= 12)
                {
                    bestSpeed = nic.Speed;
                    best = mac;
                }
            }
            return best;
        }

        //handle login failed case
        private void DisplayIncorrect()
        {
            // Clears the in-flight state first, so every failure path leaves the form usable.
            BtnTransparent.Visibility = Visibility.Hidden;
            Spinner.Visibility = Visibility.Hidden;
            LoginGrid.Opacity = 1;
            // A true return means the overlay showed the message, so the inline label stays
            // collapsed; otherwise the label is shown for three seconds, with the wait on a
            // thread-pool thread and the hide marshalled back.
            if (ClientFeedbackOverlay.Show(this, IncorrectPasswordLabel.Text))
            {
                IncorrectPasswordLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                IncorrectPasswordLabel.Visibility = Visibility.Visible;
                Task.Run(new Action(() =>
                {
                    System.Threading.Thread.Sleep(3000);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        IncorrectPasswordLabel.Visibility = Visibility.Collapsed;
                    }));
                }));
            }
        }

        /// <summary>
        /// Releases the tray icon through TrayIconLifetime, pairing with the Claim in V2RaySNotify;
        /// called when the window closes.
        /// </summary>
        internal void DisposeTrayIcon() => TrayIconLifetime.Release(notifyIcon);

        /// <summary>
        /// Builds the tray icon and menu once per window. Text, icon, menu and double-click handler
        /// are set before TrayIconLifetime.Claim receives the icon. The visible menu has log, fault
        /// report and exit; v2rayuse is added hidden.
        /// </summary>
        public void V2RaySNotify()
        {
            if (trayInitialized) return;
            trayInitialized = true;

            notifyIcon.Text = "Zalrilio";
            notifyIcon.Icon = Properties.Resources.V2RaySDisable;
            notifyIcon.ContextMenuStrip = V2rayMenuStrip;
            notifyIcon.DoubleClick += OnNotifyIconDoubleClick;
            TrayIconLifetime.Claim(notifyIcon);

            V2rayMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { v2rayuse,  logging, reportFault, exit });
            v2rayuse.Checked = false;
            v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
            v2rayuse.Name = "v2rayuse";
            v2rayuse.Text = (string)Application.Current.Resources["v2rayuse"];
            v2rayuse.Click += new EventHandler(V2rayuse_Click);
            v2rayuse.Visible = false;

            exit.Name = "Exit";
            exit.Text = (string)Application.Current.Resources["exit"];
            exit.Click += new EventHandler(Exit_Click);

            logging.Name = "logging";
            logging.Text = (string)Application.Current.Resources["log"];
            logging.Click += new EventHandler(Logging_Click);

            reportFault.Name = "reportFault";
            reportFault.Text = (string)Application.Current.Resources["report_fault"];
            reportFault.Click += new EventHandler(ReportFault_Click);

            v2rayuse.Checked = false;
            notifyIcon.Icon = Properties.Resources.V2RaySDisable;
        }

       

        /// <summary>
        /// closingApplication is set before Shutdown, so a nested call, such as one from OnClosing
        /// while the application shuts down, returns at once. Environment.Exit ends the process
        /// even if other threads are still running.
        /// </summary>
        void Exit_Click(object sender, EventArgs e)
        {
            if (closingApplication) return;
            closingApplication = true;
            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        public void Logging_Click(object sender, EventArgs e)
        {
            Logwindow.Show();
        }

        private void ReportFault_Click(object sender, EventArgs e)
        {
            // 问题反馈：导出日志 zip
            FaultReportConfirmDialog dlg = new FaultReportConfirmDialog();
            dlg.ShowDialog();
            // Cancelling the confirmation, or the save dialog below, does nothing.
            if (!dlg.Confirmed) return;

            var saveDialog = new System.Windows.Forms.SaveFileDialog();
            saveDialog.Title = (string)Application.Current.Resources["report_fault_title"];
            // Local time as yyyyMMdd_HHmmss makes each default file name distinct to the second.
            saveDialog.FileName = string.Format("Zalrilio_FaultReport_{0:yyyyMMdd_HHmmss}.zip", DateTime.Now);
            saveDialog.Filter = UiText.Get("zip_filter");
            saveDialog.DefaultExt = "zip";
            if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string zipPath = FileLogger.ExportLogsToZip(saveDialog.FileName);
                // A null path from ExportLogsToZip is treated as failure; otherwise the path,
                // passed through UiText.Ltr, goes into the success message.
                if (zipPath != null)
                {
                    MessageBox.Show(
                        string.Format((string)Application.Current.Resources["report_fault_success"],
                            UiText.Ltr(zipPath)),
                        (string)Application.Current.Resources["report_fault_title"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        (string)Application.Current.Resources["report_fault_fail"],
                        (string)Application.Current.Resources["report_fault_title"],
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Restores and activates this same window, whether it was hidden or minimized.
        /// </summary>
        void OnNotifyIconDoubleClick(object sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        public void V2rayuse_Click(object sender, EventArgs e)
        {
            V2rayuse_do();
        }

        public void V2rayuse_do()
        {
        }

        /// <summary>
        /// Opens the link's absolute URI through Process.Start and marks the event handled so WPF
        /// does no navigation itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Enter acts like the login button; Handled stops the key going further, Login_Click
        /// ignores its null arguments, and its overlay check keeps Enter from starting a second
        /// attempt.
        /// </summary>
        private void Password_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Login_Click(null, null);
            }
        }

        /// <summary>
        /// Hides instead of closing, so OnClosing is not involved and the tray icon can show the
        /// window again.
        /// </summary>
        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Dragging anywhere on the window moves it; DragMove is queued on the dispatcher rather
        /// than called inside the event.
        /// </summary>
        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    DragMove();
                }));
            }
        }

        /// <summary>
        /// Clears the registry flag at once so the next start skips the registry auto-login.
        /// </summary>
        private void Click_Uncheck(object sender, RoutedEventArgs e)
        {
            RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
            IsRemember = false;
        }

        /// <summary>
        /// Only the field is set; the registry is written by TryLogin after a successful login.
        /// </summary>
        private void Click_Check(object sender, RoutedEventArgs e)
        {
            IsRemember = true;
        }

        /// <summary>
        /// Wires the social sign-in events to the UI. They may arrive on other threads, so each
        /// handler goes through Dispatcher.Invoke.
        /// </summary>
        void ConfigureSocialLogin()
        {
            socialLogin = new DesktopSocialLogin();
            // Busy true disables the three sign-in buttons and shows the overlay, spinner and
            // checking text; false restores them.
            socialLogin.Busy += value => Dispatcher.Invoke(new Action(() => {
                AppleSignIn.IsEnabled = GoogleSignIn.IsEnabled = Login.IsEnabled = !value;
                BtnTransparent.Visibility = Spinner.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                SocialChecking.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }));
            // Verifying only shows the busy state; Busy false or DisplayIncorrect can clear it
            // again.
            socialLogin.Verifying += () => Dispatcher.Invoke(new Action(() => {
                BtnTransparent.Visibility = Spinner.Visibility = Visibility.Visible;
                SocialChecking.Visibility = Visibility.Visible;
            }));
            // A ClientV2Failure maps its code to a message; any other error gets the generic
            // social failure text.
            socialLogin.Failed += error => Dispatcher.Invoke(new Action(() => {
                IncorrectPasswordLabel.Text = error is ClientV2Failure failure
                    ? ClientAuthText.Message(failure.Code)
                    : UiText.Get("auth_social_failed");
                DisplayIncorrect();
            }));
            // Success continues through LoginWithAccount with an empty name and password and
            // manual false, the same call the QR route makes.
            socialLogin.SignedIn += () => Dispatcher.Invoke(new Action(() => LoginWithAccount("", "", false)));
            // Hands the choice of how to continue to VerifySocialAccount on the UI thread.
            socialLogin.AccountVerificationRequired += () => Dispatcher.Invoke(new Action(VerifySocialAccount));
        }

        /// <summary>
        /// Stops any QR session, including its server-side code, before starting Apple sign-in with
        /// an empty client id.
        /// </summary>
        private async void AppleSignIn_Click(object sender, RoutedEventArgs e)
        {
            CancelLoginQr();
            ClientV2Session.Shared.BeginManual(IsRemember);
            await socialLogin.StartAsync("apple", "");
        }

        /// <summary>
        /// Stops any QR session, including its server-side code, before starting Google sign-in
        /// with the desktop client id.
        /// </summary>
        private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            CancelLoginQr();
            ClientV2Session.Shared.BeginManual(IsRemember);
            await socialLogin.StartAsync("google", Global.GOOGLE_DESKTOP_CLIENT_ID);
        }

        /// <summary>
        /// Modal choice for a matched account, either "independent" or "bind". Closing the sheet
        /// without choosing cancels the social sign-in; each button handler sets chosen before
        /// closing, so its own Close does not trigger that cancel.
        /// </summary>
        void VerifySocialAccount()
        {
            var account = socialLogin.MatchedAccount;
            // No matched account: show the failure and cancel the sign-in.
            if (account == null)
            {
                ClientFeedbackOverlay.Show(this, UiText.Get("auth_social_failed"));
                socialLogin.Cancel();
                return;
            }

            var panel = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
            // A missing expiration shows as a dash; the provider label is Apple only for "apple",
            // otherwise Google.
            panel.Children.Add(new TextBlock {
                Text = UiText.Format("auth_social_match_body", (string)account["username"], (string)account["expiration"] ?? "—", socialLogin.Provider == "apple" ? "Apple" : "Google"),
                TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 10, 0, 16),
                Foreground = System.Windows.Media.Brushes.Black
            });
            var dialog = ClientUi.Sheet(this, UiText.Get("auth_social_choice_title"), panel, true, false, true, false);
            bool chosen = false;
            panel.Children.Add(ClientUi.Primary(UiText.Get("auth_social_independent"), async () => {
                chosen = true;
                dialog.Close();
                await socialLogin.ChooseAsync("independent");
            }));
            var binding = ClientUi.Primary(UiText.Get("auth_social_bind_account"), async () => {
                chosen = true;
                dialog.Close();
                await socialLogin.ChooseAsync("bind");
            });
            // The bind choice is disabled unless socialLogin.CanBind.
            binding.IsEnabled = socialLogin.CanBind;
            panel.Children.Add(binding);
            dialog.Closed += (_, __) => { if (!chosen) socialLogin.Cancel(); };
            dialog.ShowDialog();
        }

        /// <summary>
        /// With a main window already open, an authenticated guest, by the global flag or by
        /// session credentials, returns to it and this window hides; otherwise the list model's
        /// ReturnToLogin takes over. With no main window the session resets and a guest login
        /// starts.
        /// </summary>
        private void GuestBack_Click(object sender, RoutedEventArgs e)
        {
            if (Global.ConnectWindow != null)
            {
                bool authenticatedGuest = Global.AuthenticatedGuest;
                // Reading the session state may throw; the exception is ignored and the global
                // flag alone decides.
                try { authenticatedGuest |= ClientV2Session.Shared.State.HasCredentials; } catch { }
                if (authenticatedGuest)
                {
                    Global.ConnectWindow.Show();
                    Hide();
                }
                else
                {
                    Global.FilteredListviewModel?.ReturnToLogin(this);
                    // Hidden only when this is not the registered login window.
                    if (!ReferenceEquals(Global.LoginWindow, this)) Hide();
                }
            }
            else
            {
                ClientV2Session.Shared.ResetToGuest();
                LoginAsGuest(sender, e);
            }
        }

        /// <summary>
        /// The source check ignores SelectionChanged events bubbling up from selectors nested
        /// inside the tabs. Any tab change cancels a social sign-in; index 1 starts or resumes the
        /// QR session without renewing, while other tabs stop local polling but keep the server
        /// code so it can be shown again.
        /// </summary>
        private void LoginModes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loginViewReady || e.Source != LoginModes) return;
            socialLogin?.Cancel();
            if (LoginModes.SelectedIndex == 1)
                _ = StartLoginQrAsync(false);
            else
                CancelLoginQr(false);
        }

        /// <summary>
        /// Stops the local polling loop. With cancelServer the current code is also forgotten and
        /// the server told to cancel it without waiting; the secret is copied and cleared first so
        /// a later call cannot send it twice.
        /// </summary>
        private void CancelLoginQr(bool cancelServer = true)
        {
            loginQrCancellation?.Cancel();
            loginQrCancellation?.Dispose();
            loginQrCancellation = null;
            if (!cancelServer) return;
            var secret = loginQrPollSecret;
            loginQrPollSecret = null;
            loginQrClaim = null;
            if (!string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(Global.APP_API_URL))
                _ = CancelLoginQrServerAsync(secret);
        }

        /// <summary>
        /// Best effort: any error from the cancel call is ignored.
        /// </summary>
        private async Task CancelLoginQrServerAsync(string secret)
        {
            try
            {
                await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "auth_qr_cancel", new JObject { ["poll_secret"] = secret }, "POST", true);
            }
            catch { }
        }

        /// <summary>
        /// Shows a sign-in QR code and polls until another device claims it, or it expires, is denied
        /// or is cancelled. A code that is still valid is shown again unless a new one is asked for.
        /// </summary>
        private async Task StartLoginQrAsync(bool renew)
        {
            // renew is passed as cancelServer, so true also cancels and clears the old code, and
            // the check below then requests a new one.
            CancelLoginQr(renew);
            var cancellation = loginQrCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // The API origin is captured once so begin, every poll and any discard go to the same
            // host.
            string origin = Global.APP_API_URL;
            LoginQrImage.Source = null;
            LoginQrLoading.Visibility = Visibility.Visible;
            LoginQrStatus.Text = "";
            try
            {
                var session = ClientV2Session.Shared;
                // A new code is requested only when there is none or it has expired.
                if (string.IsNullOrEmpty(loginQrPollSecret) || loginQrExpires <= DateTimeOffset.UtcNow)
                {
                    JObject begin = await session.CallAsync(origin, "auth_qr_begin", session.NewQrMetadata(DeviceIdentity.GetImei()), "POST", true, token);
                    if (string.IsNullOrEmpty((string)begin["poll_secret"]) || string.IsNullOrEmpty((string)begin["claim"]))
                        throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
                    loginQrPollSecret = (string)begin["poll_secret"];
                    loginQrClaim = (string)begin["claim"];
                    // A missing expires_in means 120 seconds; a missing interval means 3, and a
                    // zero one becomes Math.Max(1, 0) = 1.
                    loginQrExpires = DateTimeOffset.UtcNow.AddSeconds((int?)begin["expires_in"] ?? 120);
                    loginQrInterval = Math.Max(1, (int?)begin["interval"] ?? 3);
                }
                var image = new System.Windows.Media.Imaging.BitmapImage();
                using (var stream = new MemoryStream(ClientQRCode.Png(loginQrClaim), false))
                {
                    // OnLoad makes the bitmap decode during EndInit, so the stream can be disposed
                    // when the using block ends.
                    image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit();
                }
                LoginQrImage.Source = image;
                LoginQrLoading.Visibility = Visibility.Collapsed;
                LoginQrStatus.Text = UiText.Get("auth_qr_scan");
                // Awaits resume on the UI thread, so the loop may update controls directly.
                while (true)
                {
                    // Expiry is checked before each wait; the throw makes the catch clear the code
                    // and show the expired message.
                    if (loginQrExpires <= DateTimeOffset.UtcNow) throw new ClientV2Failure("QR_EXPIRED");
                    // Cancelling the token makes the delay or the poll throw, and the catch then
                    // returns silently.
                    await Task.Delay(TimeSpan.FromSeconds(loginQrInterval), token);
                    JObject poll = await session.CallAsync(origin, "auth_qr_poll", new JObject { ["poll_secret"] = loginQrPollSecret }, "POST", true, token);
                    var credentials = poll["credentials"] as JObject;
                    // No credentials yet, so keep polling.
                    if (credentials == null) continue;
                    // Credentials arrived after the user left the QR tab: they go to
                    // DiscardQrAsync instead of signing in.
                    if (token.IsCancellationRequested)
                    {
                        await session.DiscardQrAsync(origin, credentials);
                        return;
                    }
                    // Each code is used once, so it is cleared before signing in.
                    loginQrPollSecret = null;
                    loginQrClaim = null;
                    session.BeginManual(IsRemember);
                    session.AcceptQr(credentials);
                    LoginWithAccount("", "", false);
                    return;
                }
            }
            catch (Exception error)
            {
                // Cancellation is silent and leaves the code in place for reuse.
                if (token.IsCancellationRequested) return;
                // Any other failure clears the code, so the next StartLoginQrAsync requests a
                // fresh one, and shows the mapped error.
                loginQrPollSecret = null;
                loginQrClaim = null;
                LoginQrImage.Source = null;
                LoginQrLoading.Visibility = Visibility.Collapsed;
                LoginQrStatus.Text = error is ClientV2Failure failure ? ClientAuthText.Message(failure.Code) : UiText.Get("auth_unavailable");
            }
        }

        /// <summary>
        /// Cleanup on close: the social sign-in is disposed, the QR session cancelled with its
        /// server code, the timer stopped and the tray icon released.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            socialLogin?.Dispose();
            CancelLoginQr();
            ForegroundCheckTimer?.Stop();
            DisposeTrayIcon();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// This close button exits the whole application.
        /// </summary>
        private void CloseApplication_Click(object sender, RoutedEventArgs e)
        {
            Exit_Click(sender, e);
        }

        /// <summary>
        /// The only close that keeps the application running; used when another window takes over.
        /// </summary>
        internal void CloseForNavigation()
        {
            navigatingAway = true;
            Close();
        }

        /// <summary>
        /// A close from anywhere else, such as Alt+F4 or the system menu, is cancelled and turned
        /// into Exit_Click. Once that exit has set closingApplication, a later OnClosing lets the
        /// close through.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!navigatingAway && !closingApplication)
            {
                e.Cancel = true;
                Exit_Click(this, EventArgs.Empty);
                return;
            }
            base.OnClosing(e);
        }
    }
}
