/*
 * Runs the login screen. It validates the typed account and password, or uses the device
 * identifier with the marker password "temp" for a guest, and hands each attempt to a background
 * task in LoginWithAccount. TryLogin is the way back onto the UI thread: it reads
 * Global.LoginStatus, saves or clears the remembered credentials in the registry, and either opens
 * the main windows through GoToMain or shows an error. The constructor clears the system proxy,
 * starts a timer that keeps the window in front, builds the tray icon and its menu, and finally
 * tries an automatic login from saved credentials. Passwords kept for auto-login are encrypted per
 * Windows user with DPAPI before they are written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Renmenia
{
    public partial class LoginWindow : System.Windows.Window
    {
        /// <summary>
        /// Mirrors the remember-me checkbox through Click_Check and Click_Uncheck; TryLogin reads
        /// it after a successful login to decide whether to save the account to the registry.
        /// </summary>
        private bool IsRemember;
        /// <summary>
        /// Created and started in the constructor; each tick calls Global.CheckAndSetForeground,
        /// and TryLogin stops it once a login succeeds.
        /// </summary>
        private DispatcherTimer ForegroundCheckTimer;
        /// <summary>
        /// Tray icon owned by this window; V2RaySNotify configures it, and Exit_Click and
        /// Window_Closed dispose it so it does not stay in the notification area.
        /// </summary>
        public System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// Context menu for the tray icon; V2RaySNotify fills it with the v2rayuse, logging,
        /// reportFault and exit items.
        /// </summary>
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
        /// Log viewer created with the window and reused, so repeated Logging_Click calls show the
        /// same instance.
        /// </summary>
        private WindowLogging Logwindow = new WindowLogging();

        /// <summary>
        /// Order matters: controls must exist after InitializeComponent before anything touches
        /// them, and CheckAutoLogin runs last because it may start a login that uses the spinner,
        /// the overlay and the Global.LoginWindow set up above.
        /// </summary>
        public LoginWindow()
        {
            Renmenia.Globals.FileLogger.Log("Startup", "LG00 LoginWindow ctor entered");
            InitializeComponent();
            Renmenia.Globals.FileLogger.Log("Startup", "LG01 LoginWindow InitializeComponent completed");
            CreateFolder();
            Renmenia.Globals.FileLogger.Log("Startup", "LG02 LoginWindow CreateFolder completed");
            Global.CURRENT_WINDOW = 4;
            // Registers this window as the application's main window and as Global.LoginWindow,
            // which the background login task uses to reach TryLogin.
            Application.Current.MainWindow = this;
            Global.LoginWindowStatus = true;
            Global.LoginWindow = this;
            SysProxy sysProxy = new SysProxy();
            Renmenia.Globals.FileLogger.Log("Startup", "LG03 LoginWindow RemoveProxy begin");
            // Clears any system proxy setting before the user logs in.
            sysProxy.RemoveProxy();
            Renmenia.Globals.FileLogger.Log("Startup", "LG04 LoginWindow RemoveProxy end");
            Title = Global.GetTitle();
            ForegroundCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // TimeSpan ticks are 100-nanosecond units, so Global.IntervalTicks of 10,000,000 would
            // mean one foreground check per second.
            ForegroundCheckTimer.Interval = new TimeSpan(Global.IntervalTicks);
            ForegroundCheckTimer.Tick += ForegroundCheckTimer_Tick;
            ForegroundCheckTimer.Start();
            Renmenia.Globals.FileLogger.Log("Startup", "LG05 LoginWindow ForegroundCheckTimer started");
            Renmenia.Globals.FileLogger.Log("Startup", "LG06 LoginWindow V2RaySNotify begin");
            V2RaySNotify();
            Renmenia.Globals.FileLogger.Log("Startup", "LG07 LoginWindow V2RaySNotify end");
            Renmenia.Globals.FileLogger.Log("Startup", "LG08 LoginWindow CheckAutoLogin begin");
            CheckAutoLogin();
            Renmenia.Globals.FileLogger.Log("Startup", "LG09 LoginWindow ctor finished");
        }

        /// <summary>
        /// Re-runs the saved-credential check; it does nothing unless the registry marks the
        /// account as remembered.
        /// </summary>
        private void initApp()
        {
            CheckAutoLogin();
        }

        /// <summary>
        /// Auto-login runs only when the registry value IsRemember is exactly "Yes" and an Account
        /// value exists; any other value, or a missing one, leaves the form for the user to fill
        /// in.
        /// </summary>
        public void CheckAutoLogin()
        {
            Renmenia.Globals.FileLogger.Log("Login", "CheckAutoLogin: checking saved credentials");
            Renmenia.Globals.FileLogger.Log("Startup", "LG20 CheckAutoLogin entered");
            try
            {
                string isRemember = (string)RegistryTools.GetSetting("Zalrilio 20.7.1", "IsRemember", "");
                Renmenia.Globals.FileLogger.Log("Startup", "LG21 CheckAutoLogin IsRemember='" + isRemember + "'");
                if (isRemember != "" && isRemember == "Yes")
                {
                    string account = (string)RegistryTools.GetSetting("Zalrilio 20.7.1", "Account", "");
                    Renmenia.Globals.FileLogger.Log("Startup", string.Format("LG22 CheckAutoLogin Account present={0}", !string.IsNullOrEmpty(account)));
                    if (account != "")
                    {
                        // Account is stored by TryLogin as "name,protectedPassword", so element 0
                        // is the name and element 1 the Base64 password. A value with no comma
                        // makes parts[1] throw, and the catch below only logs it.
                        string[] parts = account.Split(new char[] { ',' });
                        Renmenia.Globals.FileLogger.Log("Startup", "LG23 CheckAutoLogin LoginWithAccount begin");
                        // UnprotectPassword turns the stored value back into the password before
                        // it goes down the same path a manual login uses.
                        LoginWithAccount(parts[0], UnprotectPassword(parts[1]));
                        Renmenia.Globals.FileLogger.Log("Startup", "LG24 CheckAutoLogin LoginWithAccount returned");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, whether reading the registry, decrypting or starting the
                // login, is logged and swallowed so the window stays open for manual entry.
                Renmenia.Globals.FileLogger.Error("Login", "CheckAutoLogin failed", ex);
            }
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes with DPAPI for the current Windows user and returns Base64,
        /// which contains no comma and so fits the "name,password" format. A null password is
        /// treated as an empty one.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses ProtectPassword; only the current Windows user's DPAPI key can decrypt the
        /// value.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                // A value that is not valid Base64 is returned as it stands and used as the
                // password.
                return stored;
            }
            catch (CryptographicException)
            {
                // Likewise, a value that fails to decrypt, for example one protected under another
                // Windows user, is returned unchanged.
                return stored;
            }
        }

        /// <summary>
        /// Writes to the console whether the fixed folder exists and, when it holds .exe files, the
        /// name and full path of each; it changes nothing on disk.
        /// </summary>
        private static void ProcessFolder()
        {
            if (Directory.Exists("D:\\ApplicationRepository"))
            {
                Console.WriteLine("Directory exists at: {0}", "D:\\ApplicationRepository");
                // The folder is listed twice, once to test for any .exe files and once for the
                // loop.
                if (Directory.GetFiles("D:\\ApplicationRepository", "*.exe").Length != 0)
                {
                    foreach (string filePath in Directory.GetFiles("D:\\ApplicationRepository", "*.exe"))
                    {
                        string fileName = Path.GetFileName(filePath);
                        string fullName = "D:\\ApplicationRepository\\" + fileName;
                        Console.WriteLine("File Name: {0}", fileName);
                        Console.WriteLine("File name with path : {0}", fullName);
                    }
                    return;
                }
            }
            else
            {
                Console.WriteLine("Directory does not exist at: {0}", "D:\\ApplicationRepository");
            }
        }

        /// <summary>
        /// Returns the name of the last interface GetAllNetworkInterfaces enumerates, or an empty
        /// string when there are none.
        /// </summary>
        private string NetAdapters()
        {
            string name = string.Empty;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                name = adapter.Name;
            }
            return name;
        }

        /// <summary>
        /// True as soon as one interface's description equals the fixed adapter string; a failure
        /// while enumerating shows its message in a message box and returns false.
        /// </summary>
        private bool net_adapters()
        {
            bool found = false;
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.Description == "TAP-Windows Adapter V9")
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return found;
        }

        /// <summary>
        /// Paths are relative to the current working directory, not the executable's folder. An
        /// existing auth.txt is left untouched; a missing one is created empty, and Dispose closes
        /// the handle File.Create leaves open.
        /// </summary>
        private void CreateFolder()
        {
            if (!Directory.Exists("Temp"))
            {
                Directory.CreateDirectory("Temp");
            }
            string authPath = Path.Combine("Temp", "auth.txt");
            if (!File.Exists(authPath))
            {
                File.Create(authPath).Dispose();
            }
        }

        /// <summary>
        /// Deletes every .ovpn file in Temp under the current directory; Directory.GetFiles throws
        /// DirectoryNotFoundException if Temp does not exist, which CreateFolder in the constructor
        /// normally prevents.
        /// </summary>
        private void DeleteServerList()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "Temp"), "*.ovpn"))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Runs on the UI thread because the timer is a DispatcherTimer.
        /// </summary>
        private void ForegroundCheckTimer_Tick(object sender, EventArgs e)
        {
            Global.CheckAndSetForeground();
        }

        /// <summary>
        /// Starts one login attempt. The UI changes run on the calling UI thread and the network
        /// work runs on a thread-pool thread, so nothing inside the task may touch controls except
        /// through Dispatcher.
        /// </summary>
        private void LoginWithAccount(string userName, string pwd)
        {
            // The transparent button covers the form to block further clicks until TryLogin or the
            // catch below hides it.
            BtnTransparent.Visibility = Visibility.Visible;
            Spinner.Visibility = Visibility.Visible;
            LoginGrid.Opacity = 0.8;
            Spinner.Opacity = 1d;
            // Only the kind of attempt is logged, decided by the "temp" marker, never the name or
            // password.
            Renmenia.Globals.FileLogger.Log("Login", "Login attempt: " + (pwd == "temp" ? "guest" : "account"));
            Task.Run(() =>
            {
                try
                {
                    Global.LocalIPAddress = Renmenia.Globals.IPHelper.GetCachedOrDefault();
                    Renmenia.Globals.IPHelper.WarmUpPublicIP();
                    string uuid = GetUUIDCommand();
                    // No reachable API host: status 205 is stored and TryLogin is called directly;
                    // 205 matches none of TryLogin's specific codes, so it lands in the
                    // network-error branch.
                    if (Global.APP_API_URL == null)
                    {
                        Renmenia.Globals.FileLogger.Log("Login", "APP_API_URL is null, network unavailable");
                        Global.LoginStatus = 205;
                        Global.LoginWindow.TryLogin();
                    }
                    else
                    {
                        Global.isNotCallAPI = true;
                        Global.apiFailedCount = 0;
                        Renmenia.Globals.Communication.LoginWithAccount(userName, pwd, Global.LocalIPAddress, uuid);
                    }
                }
                catch (Exception ex)
                {
                    Renmenia.Globals.FileLogger.Error("Login", "Login background task failed", ex);
                    // Failures inside the task must be marshalled back to the UI thread to remove
                    // the overlay and spinner; otherwise the form would stay blocked.
                    Dispatcher.Invoke(() =>
                    {
                        BtnTransparent.Visibility = Visibility.Hidden;
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1d;
                    });
                }
            });
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            Renmenia.Globals.FileLogger.Log("Login", "Login_Click: user initiated login");
            // The name is trimmed but the password is kept exactly as typed, so spaces in a
            // password count.
            string userName = UserName.Text.Trim();
            string password = Password.Text;
            if (userName == "")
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
            LoginWithAccount(userName, password);
        }

        /// <summary>
        /// Guest login uses the device identifier as the user name and "temp" as the password; the
        /// overlay is shown before the identifier is read, so the button cannot be clicked twice.
        /// </summary>
        private void LoginAsGuest(object sender, RoutedEventArgs e)
        {
            Renmenia.Globals.FileLogger.Log("Login", "LoginAsGuest: guest login");
            BtnTransparent.Visibility = Visibility.Visible;
            string uuid = GetUUIDCommand();
            LoginWithAccount(uuid, "temp");
        }

        /// <summary>
        /// Device identifier used both as the guest user name and as the uuid sent with every
        /// login.
        /// </summary>
        internal static string GetUUIDCommand()
        {
            return Renmenia.Globals.DeviceIdentity.GetImei();
        }

        /// <summary>
        /// Called from TryLogin on the UI thread after a successful status. The main and profile
        /// windows are built and the main window shown before this window closes, so a visible
        /// window exists when this one goes.
        /// </summary>
        public void GoToMain()
        {
            try
            {
                Renmenia.Globals.FileLogger.Log("Login", "Login success, userId=" + Global.LoggedUserId);
                Renmenia.Globals.FileLogger.Log("Startup", "LG40 GoToMain begin");
                Renmenia.Globals.FileLogger.Log("Startup", "LG41 MainWindow ctor begin");
                Global.ConnectWindow = new MainWindow();
                Renmenia.Globals.FileLogger.Log("Startup", "LG42 MainWindow ctor end");
                Renmenia.Globals.FileLogger.Log("Startup", "LG43 ProfileWindow ctor begin");
                Global.ProfileWindow = new ProfileWindow();
                Renmenia.Globals.FileLogger.Log("Startup", "LG44 ProfileWindow ctor end");
                // Blocks the UI thread for 300 ms between creating the windows and showing the
                // main one.
                Thread.Sleep(300);
                Renmenia.Globals.FileLogger.Log("Startup", "LG45 MainWindow Show begin");
                Global.ConnectWindow.Show();
                Renmenia.Globals.FileLogger.Log("Startup", "LG46 MainWindow Show returned");
                Renmenia.Globals.Communication.ReportAppReadyIfUsable("windows_login_go_to_main", 1);
                Renmenia.Globals.FileLogger.Log("Startup", "LG47 ReportAppReadyIfUsable queued");
                // After Close the method keeps running on this instance: the warm-up calls and the
                // spinner reset still execute.
                Close();
                Renmenia.Globals.FileLogger.Log("Startup", "LG48 LoginWindow Close returned");
                Renmenia.Globals.FileLogger.Log("Startup", "LG49 ChatWindow.WarmUpToken begin");
                Renmenia.Views.ChatWindow.WarmUpToken();
                Renmenia.Globals.FileLogger.Log("Startup", "LG50 ChatWindow.WarmUpToken returned");
                Renmenia.Globals.FileLogger.Log("Startup", "LG51 EmailBindWindow.TriggerAfterLogin begin");
                Renmenia.Views.EmailBindWindow.TriggerAfterLogin();
                Renmenia.Globals.FileLogger.Log("Startup", "LG52 EmailBindWindow.TriggerAfterLogin returned");
                Spinner.Visibility = Visibility.Hidden;
                LoginGrid.Opacity = 1d;
                Renmenia.Globals.FileLogger.Log("Startup", "LG53 GoToMain finished");
            }
            catch (Exception ex)
            {
                // Any exception skips the remaining steps and is only logged; the login window may
                // by then already be closed.
                Renmenia.Globals.FileLogger.Error("Login", "LoginWindow GoToMain failed", ex);
            }
        }

        /// <summary>
        /// Swaps this window for the error window. It creates and closes WPF windows directly, so
        /// it must be called on the UI thread.
        /// </summary>
        public void goErrorWindow()
        {
            Global.ErrorWindow = new Renmenia.Views.ErrorWindow();
            Global.ErrorWindow.Show();
            Close();
        }

        /// <summary>
        /// Result handler for a login. It may be called from the background task, so all work is
        /// sent through Dispatcher.Invoke, which blocks the caller until the UI thread has run it.
        /// The overlay is hidden at the end of every branch that does not throw.
        /// </summary>
        public void TryLogin()
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // 201 and 204 are the statuses that lead to the main window; 202 and 203
                    // select the account and password messages, and every other value, including
                    // 205 from LoginWithAccount, is reported as a network error.
                    if (Global.LoginStatus == 201 || Global.LoginStatus == 204)
                    {
                        Renmenia.Globals.FileLogger.Log("Login", string.Format("TryLogin: success, status={0}", Global.LoginStatus));
                        ForegroundCheckTimer.Stop();
                        if (IsRemember)
                        {
                            // Remembered credentials are written only after a successful login, so
                            // rejected ones are never saved, and Global.Password is encrypted
                            // before it is stored.
                            RegistryTools.SaveSetting("Zalrilio 20.7.1", "IsRemember", "Yes");
                            RegistryTools.SaveSetting("Zalrilio 20.7.1", "Account", Global.LoggedInUser + "," + ProtectPassword(Global.Password));
                        }
                        GoToMain();
                    }
                    else if (Global.LoginStatus == 202)
                    {
                        Renmenia.Globals.FileLogger.Log("Login", "TryLogin: account incorrect");
                        IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_account_wrong"];
                        // A rejected account switches auto-login off so the next start does not
                        // retry the same credentials.
                        RegistryTools.SaveSetting("Zalrilio 20.7.1", "IsRemember", "No");
                        DisplayIncorrect();
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1d;
                    }
                    else if (Global.LoginStatus == 203)
                    {
                        Renmenia.Globals.FileLogger.Log("Login", "TryLogin: password incorrect");
                        IncorrectPasswordLabel.Text = (string)Application.Current.Resources["error_password_wrong"];
                        RegistryTools.SaveSetting("Zalrilio 20.7.1", "IsRemember", "No");
                        DisplayIncorrect();
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1d;
                    }
                    else
                    {
                        Renmenia.Globals.FileLogger.Log("Login", string.Format("TryLogin: network error, status={0}", Global.LoginStatus));
                        // Network errors also switch auto-login off.
                        RegistryTools.SaveSetting("Zalrilio 20.7.1", "IsRemember", "No");
                        MessageBox.Show((string)Application.Current.Resources["error_network"]);
                        Spinner.Visibility = Visibility.Hidden;
                        LoginGrid.Opacity = 1d;
                    }
                    BtnTransparent.Visibility = Visibility.Hidden;
                }
                catch (Exception ex)
                {
                    Renmenia.Globals.FileLogger.Error("Login", "TryLogin failed", ex);
                }
            });
        }

        /// <summary>
        /// Picks the MAC address of the fastest interface whose address has at least 12 hex
        /// characters. Example: 100 Mb with a MAC, 1 Gb with no MAC, 1 Gb with a MAC gives the
        /// third; on equal speeds the first seen wins because the test is strictly greater. Empty
        /// when none qualifies.
        /// </summary>
        private string GetMacAddress()
        {
            string macAddress = string.Empty;
            long maxSpeed = -1L;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                string address = adapter.GetPhysicalAddress().ToString();
                if (adapter.Speed > maxSpeed && !string.IsNullOrEmpty(address) && address.Length >= 12)
                {
                    maxSpeed = adapter.Speed;
                    macAddress = address;
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Shows the error label for three seconds; the wait sleeps on a thread-pool thread and the
        /// hide is marshalled back to the UI thread. A second call within those seconds does not
        /// extend the first timer, which still hides the label.
        /// </summary>
        private void DisplayIncorrect()
        {
            IncorrectPasswordLabel.Visibility = Visibility.Visible;
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                Dispatcher.Invoke(() =>
                {
                    IncorrectPasswordLabel.Visibility = Visibility.Hidden;
                });
            });
        }

        /// <summary>
        /// Builds the tray icon and its menu. The icon is made visible with a double-click handler
        /// only when Global.IsLogout is false; the menu is filled either way. Calling it again on
        /// the same window adds the items and handlers again.
        /// </summary>
        public void V2RaySNotify()
        {
            if (!Global.IsLogout)
            {
                notifyIcon.Text = "Zalrilio";
                notifyIcon.Visible = true;
                notifyIcon.ContextMenuStrip = V2rayMenuStrip;
                notifyIcon.DoubleClick += OnNotifyIconDoubleClick;
            }
            V2rayMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { v2rayuse, logging, reportFault, exit });
            v2rayuse.Checked = false;
            v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
            v2rayuse.Name = "v2rayuse";
            v2rayuse.Text = (string)Application.Current.Resources["v2rayuse"];
            v2rayuse.Click += V2rayuse_Click;
            // The v2rayuse entry is added but hidden, so the visible menu has log, fault report
            // and exit.
            v2rayuse.Visible = false;
            exit.Name = "Exit";
            exit.Text = (string)Application.Current.Resources["exit"];
            exit.Click += Exit_Click;
            logging.Name = "logging";
            logging.Text = (string)Application.Current.Resources["log"];
            logging.Click += Logging_Click;
            reportFault.Name = "reportFault";
            reportFault.Text = (string)Application.Current.Resources["report_fault"];
            reportFault.Click += ReportFault_Click;
            v2rayuse.Checked = false;
            notifyIcon.Icon = Renmenia.Properties.Resources.V2RaySDisable;
        }

        /// <summary>
        /// The tray icon is disposed first so it leaves the notification area; Environment.Exit
        /// then ends the process even if other foreground threads are still running.
        /// </summary>
        private void Exit_Click(object sender, EventArgs e)
        {
            notifyIcon.Dispose();
            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        public void Logging_Click(object sender, EventArgs e)
        {
            Logwindow.Show();
        }

        /// <summary>
        /// Exports the logs as a zip only after the user confirms in the modal dialog and picks a
        /// path; cancelling either dialog does nothing.
        /// </summary>
        private void ReportFault_Click(object sender, EventArgs e)
        {
            FaultReportConfirmDialog confirmDialog = new FaultReportConfirmDialog();
            confirmDialog.ShowDialog();
            if (!confirmDialog.Confirmed)
            {
                return;
            }
            System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog();
            saveDialog.Title = (string)Application.Current.Resources["report_fault_title"];
            // The default name carries the local time formatted as yyyyMMdd_HHmmss, so each report
            // gets its own file name to the second.
            saveDialog.FileName = string.Format("Zalrilio_FaultReport_{0:yyyyMMdd_HHmmss}.zip", DateTime.Now);
            saveDialog.Filter = "ZIP files (*.zip)|*.zip";
            saveDialog.DefaultExt = "zip";
            if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string zipPath = Renmenia.Globals.FileLogger.ExportLogsToZip(saveDialog.FileName);
                // A null result from ExportLogsToZip is treated as failure; otherwise the returned
                // path goes into the success message.
                if (zipPath != null)
                {
                    MessageBox.Show(string.Format((string)Application.Current.Resources["report_fault_success"], zipPath), (string)Application.Current.Resources["report_fault_title"], MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                MessageBox.Show((string)Application.Current.Resources["report_fault_fail"], (string)Application.Current.Resources["report_fault_title"], MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Double-clicking the tray icon creates a fresh LoginWindow, replaces Global.LoginWindow
        /// with it and shows it; that new window builds its own tray icon in its constructor.
        /// </summary>
        private void OnNotifyIconDoubleClick(object sender, EventArgs e)
        {
            Global.LoginWindow = new LoginWindow();
            Global.LoginWindow.Show();
        }

        public void V2rayuse_Click(object sender, EventArgs e)
        {
            V2rayuse_do();
        }

        public void V2rayuse_do()
        {
        }

        /// <summary>
        /// Opens the link's absolute URI with the default handler and marks the event handled so
        /// WPF does no navigation of its own.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Enter in the password box acts like the login button; the null arguments are fine
        /// because Login_Click does not use them.
        /// </summary>
        private void Password_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Login_Click(null, null);
            }
        }

        /// <summary>
        /// Hides rather than closes, so the window and its tray icon stay alive and can be shown
        /// again.
        /// </summary>
        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Dragging anywhere on the window moves it; DragMove is queued on the dispatcher instead
        /// of being called inside the mouse event.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DragMove();
                }));
            }
        }

        /// <summary>
        /// Unchecking clears the registry flag at once, so the next start skips auto-login even
        /// without another login.
        /// </summary>
        private void Click_Uncheck(object sender, RoutedEventArgs e)
        {
            RegistryTools.SaveSetting("Zalrilio 20.7.1", "IsRemember", "No");
            IsRemember = false;
        }

        /// <summary>
        /// Checking only sets the field; the registry is written by TryLogin after a successful
        /// login.
        /// </summary>
        private void Click_Check(object sender, RoutedEventArgs e)
        {
            IsRemember = true;
        }

        /// <summary>
        /// Disposes the tray icon once the window has closed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Close();
            notifyIcon.Dispose();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Minimizing keeps the application running and shows a tray balloon tip for 2000 ms.
        /// </summary>
        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            notifyIcon.ShowBalloonTip(2000, "Zalrilio", "没有退出，我在这里 :)", System.Windows.Forms.ToolTipIcon.Info);
        }
    }
}
