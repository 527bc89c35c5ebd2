/*
 * Runs the main window of a desktop proxy client. It starts the core process through a modal
 * connect dialog, shows the connection state in the window and in a WinForms tray icon, and tears
 * both down on exit. The constructor refuses to start beside another copy of itself or a running
 * core, then wires timers, badges and events, and calls INIT to choose the core executable and
 * load the XML and JSON configs. Connecting goes through V2rayuse_do, WatchConnectionAttempt,
 * FailConnectionAttempt and PerformForceDisconnect, which compare request ids from Global so that
 * results of a superseded request are dropped. Most shared state lives in Global, and methods such
 * as ApplyForcedUpdateGate, OnTrafficSample and FailConnectionAttempt re-post themselves to the
 * dispatcher when called off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Renmenia.Globals;
using Renmenia.Models;
using Renmenia.ViewModels;
using Renmenia.Views;
using MessageBox = System.Windows.MessageBox;

namespace Renmenia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Managed layout passed by reference to RtlGetVersion; the caller must set
        /// dwOSVersionInfoSize to the marshaled size before the call. The Unicode charset matches
        /// the wide-character string field of the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// Marshaled inline as a fixed buffer of 128 characters, so the struct has a constant
            /// size for Marshal.SizeOf.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Returns an NTSTATUS code, zero on success; it does not report errors through the
        /// last-error value, hence SetLastError is false.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = false)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Polls the unread count every 60 seconds, but only while the window is visible;
        /// ConfigureTicketUnread starts and stops it.
        /// </summary>
        private DispatcherTimer ticketUnreadTimer;
        private bool isMenuOpen;

        /// <summary>
        /// Collapses the badge at zero and caps the text at "99+": a count of 7 shows "7", a count
        /// of 150 shows "99+". It is subscribed to TicketUnreadState.Changed, so it runs on every
        /// count change while the window is shown.
        /// </summary>
        private void UpdateTicketUnreadBadge()
        {
            TicketUnreadBadge.Visibility = TicketUnreadState.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TicketUnreadText.Text = TicketUnreadState.Count > 99 ? "99+" : TicketUnreadState.Count.ToString();
        }

        /// <summary>
        /// Call once from the constructor. Each time visibility flips, the Changed subscription and
        /// the polling timer are started or stopped, so no badge updates or polls happen while the
        /// window is hidden.
        /// </summary>
        private void ConfigureTicketUnread()
        {
            ticketUnreadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            ticketUnreadTimer.Tick += async (s, e) => await TicketUnreadState.RefreshAsync();
            IsVisibleChanged += async (s, e) =>
            {
                // Removing first means that repeated show events never add the handler twice;
                // removing a handler that is not attached does nothing.
                TicketUnreadState.Changed -= UpdateTicketUnreadBadge;
                if (IsVisible)
                {
                    TicketUnreadState.Changed += UpdateTicketUnreadBadge;
                    // Draws the badge from the cached count at once, before the awaited refresh
                    // below brings a newer value through Changed.
                    UpdateTicketUnreadBadge();
                    ticketUnreadTimer.Start();
                    AppNoticeCenter.Refresh(true, false);
                    await TicketUnreadState.RefreshAsync();
                }
                else ticketUnreadTimer.Stop();
            };
        }

        /// <summary>
        /// Builds a new context menu on every click, so the sign-in entry and the settings badge
        /// reflect the sign-in state and unread count at that moment.
        /// </summary>
        private void ShowMoreMenu(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = MoreMenuButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                FontSize = 14,
                MinWidth = 190,
                Background = System.Windows.Media.Brushes.White,
                HasDropShadow = true,
                Padding = new Thickness(4),
                HorizontalOffset = -140,
                VerticalOffset = 6
            };
            // Local factory for the 16-pixel icon shown at the left of each menu entry.
            FontAwesome.WPF.ImageAwesome menuIcon(FontAwesome.WPF.FontAwesomeIcon icon) => new FontAwesome.WPF.ImageAwesome
            {
                Icon = icon,
                Width = 16,
                Height = 16,
                Foreground = ClientUi.Blue
            };
            // Creates one entry whose header is a DockPanel with the count badge docked right; the
            // text is added last, so it fills the remaining width.
            MenuItem item(string key, FontAwesome.WPF.FontAwesomeIcon icon, int count = 0)
            {
                var header = new DockPanel();
                var badge = ClientUi.Badge(count);
                DockPanel.SetDock(badge, Dock.Right);
                header.Children.Add(badge);
                header.Children.Add(new TextBlock { Text = UiText.Get(key), Foreground = System.Windows.Media.Brushes.Black, VerticalAlignment = VerticalAlignment.Center });
                return new MenuItem
                {
                    Header = header,
                    Padding = new Thickness(8, 9, 8, 9),
                    Icon = menuIcon(icon)
                };
            }
            // The sign-in entry appears only for a guest session or when no user name is stored.
            if (Global.AuthenticatedGuest || string.IsNullOrEmpty(Global.LoggedInUser))
            {
                var login = item("auth_account_signin", FontAwesome.WPF.FontAwesomeIcon.User);
                login.Click += (s, a) =>
                {
                    // The main window made after sign-in refuses to start while a core runs.
                    if (Global.IsConnect || Global.IsConnecting) PerformForceDisconnect(null, false);
                    // A fresh login window replaces any earlier one; this window is hidden rather
                    // than closed, so its tray icon and core stay alive until the user signs in.
                    Global.LoginWindow = new LoginWindow(null, true);
                    Global.LoginWindow.Show();
                    this.Hide();
                };
                menu.Items.Add(login);
            }
            var recharge = item("charge", FontAwesome.WPF.FontAwesomeIcon.CreditCard);
            recharge.Click += (s, a) =>
            {
                Global.PlusReturnToHome = true;
                Global.FilteredListviewModel.ShowRechargeCommand.Execute(null);
            };
            menu.Items.Add(recharge);
            // The settings entry carries the ticket unread count as its badge, the same value the
            // main badge shows.
            var setting = item("setting", FontAwesome.WPF.FontAwesomeIcon.Cog, TicketUnreadState.Count);
            setting.Click += (s, a) => Global.FilteredListviewModel.ViewProfileCommand.Execute(null);
            menu.Items.Add(setting);
            // Attaching the menu to the button and then opening it shows it below the button,
            // shifted by the offsets set above.
            MoreMenuButton.ContextMenu = menu;
            menu.IsOpen = true;
        }


        /// <summary>
        /// Tray members are WinForms types because NotifyIcon comes from WinForms; V2RaySNotify
        /// adds the items to the strip and sets their text and handlers.
        /// </summary>
        private readonly System.Windows.Data.CollectionViewSource viewSource = new System.Windows.Data.CollectionViewSource();
        public System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
        private readonly System.Windows.Forms.ContextMenuStrip V2rayMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        public System.Windows.Forms.ToolStripMenuItem v2rayuse = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem proxymode = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem pacitem = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem allproxy = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem config = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem logging = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem reload = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem about = new System.Windows.Forms.ToolStripMenuItem();//关于
        private System.Windows.Forms.ToolStripMenuItem exit = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem reportFault = new System.Windows.Forms.ToolStripMenuItem();

        /// <summary>
        /// Per-window owners of the log window, the core process wrapper and the system proxy
        /// setter; Exit_Click and OnClosed release what they hold.
        /// </summary>
        private WindowLogging Logwindow = new WindowLogging();
        V2RayProcess v2Ray = new V2RayProcess();
        SysProxy Proxy = new SysProxy();

        /// <summary>
        /// XML settings file and JSON core config. INIT loads both, and a successful connect
        /// replaces V2rayJson with the dialog's updated copy.
        /// </summary>
        V2RaySconfig XMLConfig = new V2RaySconfig();
        ConfigV2RayJson V2rayJson = new ConfigV2RayJson();
        /// <summary>
        /// Ports kept as strings and parsed with int.Parse by the reload handlers; PacPort comes
        /// from the XML file at INIT, and both take the dialog's active port after a successful
        /// connect.
        /// </summary>
        string PacPort;
        string ProxyPort;
        string ProxyIP = "127.0.0.1";
        /// <summary>
        /// Guards against opening a second connect dialog; _activeConnectDialog lets stale dialogs
        /// be cancelled from outside V2rayuse_do.
        /// </summary>
        private bool _isConnectDialogOpen = false;
        private ConnectProgressDialog _activeConnectDialog;
        private LanProxyWindow _sharingWindow;
        /// <summary>
        /// Set when the application loses focus and consumed by the next activation of this window.
        /// </summary>
        private bool foregroundPending;
        /// <summary>
        /// Identity of the connection for which the stopwatch was started. ShowConnectedStatus
        /// compares all three values to tell a repeated call for the same core from a new
        /// connection.
        /// </summary>
        private int connectedRequestId;
        private long connectedCoreGeneration;
        private string connectedAccountId;
        private readonly ForegroundNetworkCheck foregroundCheck = new ForegroundNetworkCheck();
        private HouseAdvertisement houseAdvertisement;
        private Uri advertisementImageUri;
        private Uri pendingAdvertisementLink;
        internal ConnectionPresentation ConnectionLabel { get; } = new ConnectionPresentation();
        /// <summary>
        /// Generation of the traffic counter currently on screen; -1 means no session, which
        /// prevents RenderSessionTraffic from restarting the stopwatch.
        /// </summary>
        private long trafficDisplayGeneration = -1;
        private readonly System.Windows.Forms.ToolStripMenuItem trafficFloating = new System.Windows.Forms.ToolStripMenuItem();
        /// <summary>
        /// Last mode passed to ApplyConnectionButtonMode, so the press animation plays only when
        /// the mode actually changes.
        /// </summary>
        private string lastConnectionButtonVisualMode = string.Empty;
        string FILE_PATH; string FILE_FULL_PATH; string CORE_PATH;
        /// <summary>
        /// Forced-update gate state: whether the gate has been shown, and the text, button and URL
        /// it was last filled with.
        /// </summary>
        private bool _forceUpdateVisible;
        private bool _exiting;
        private string _forceUpdateContent;
        public int connectingCount;
        /// <summary>
        /// Makes V2RaySNotify idempotent, so handlers and menu items are never added twice.
        /// </summary>
        private bool trayInitialized;
        private DesktopTrafficPresentation trafficPresentation;
        public int apiCount;
        private Stopwatch stopWatch;
        private string connectedTimeText;
        // Ticks each second while connected: the connected time, and every HeartbeatSeconds the
        // server's check_connect.
        private readonly DispatcherTimer connectedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// With a one-second timer, the heartbeat fires on ticks 60, 120, 180 and so on;
        /// connectedTicks is reset to zero for each new connection.
        /// </summary>
        private const int HeartbeatSeconds = 60;
        private int connectedTicks;
        public MainWindow()
        {
            FileLogger.Log("Startup", "MW00 MainWindow ctor entered");
            FileLogger.Log("Startup", "MW01 RunningInstance begin");
            // Zero means no other copy of this program and no core process is running; any other
            // result aborts construction by throwing after the application records the rejection.
            int instance = RunningInstance();
            FileLogger.Log("Startup", "MW02 RunningInstance returned " + instance);
            if (instance != 0)
            {
                ((App)Application.Current).RejectStartup("main_window_race");
                throw new OperationCanceledException("Startup blocked by an existing instance or core");
            }
            FileLogger.Log("Startup", "MW04 InitializeComponent begin");
            this.InitializeComponent();
            // The server list is known once signed in, which is when this window is created.
            Global.FilteredListviewModel = new FilteredListViewModel(Global.LocationDB);
            SideMenu.DataContext = Global.FilteredListviewModel;
            connectedTimer.Tick += (s, e) =>
            {
                ShowConnectedTime();
                if (++connectedTicks % HeartbeatSeconds == 0) Communication.CheckUserHeartbeat(Global.LoggedUserId);
            };
            // Handles the advertisement image and its parent button; the two visibility handlers
            // below reload the ad and redraw the notice text each time the window is shown.
            houseAdvertisement = new HouseAdvertisement(this, ImgUrl, (Button)ImgUrl.Parent);
            IsVisibleChanged += (s, e) => { if (IsVisible) LoadAdvertisementAsync(); };
            IsVisibleChanged += (s, e) => { if (IsVisible) rtbNotice.Document = new System.Windows.Documents.FlowDocument(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(Global.Notice ?? ""))); };
            ConfigureTicketUnread();
            // Both this window's and the application's activation are watched, so returning from
            // another window of the same application also counts as coming to the foreground.
            Activated += OnForegroundActivated;
            Application.Current.Activated += OnForegroundActivated;
            Application.Current.Deactivated += OnApplicationDeactivated;
            // Port editing for LAN sharing is allowed only while fully disconnected: no live or
            // pending connection, no open connect dialog, and a view model status of Disconnected.
            v2Ray.Sharing.ConfigurePortEditing(() => !Global.IsConnect && !Global.IsConnecting && !_isConnectDialogOpen &&
                (Global.FilteredListviewModel == null || Global.FilteredListviewModel.ConnectionStatus == ConnectionStatus.Disconnected));
            FileLogger.Log("Startup", "MW05 InitializeComponent end");
            FileLogger.Log("Startup", "MW06 InitRouterSwitch begin");
            this.InitRouterSwitch();
            // Queued to this window's dispatcher, so the switch is redrawn on the UI thread
            // whichever thread raises Changed.
            RoutingModeSettings.Changed += () => Dispatcher.BeginInvoke((Action)InitRouterSwitch);
            FileLogger.Log("Startup", "MW07 InitRouterSwitch end");
            FileLogger.Log("Startup", "MW08 InitRatingButton begin");
            this.InitRatingButton();
            FileLogger.Log("Startup", "MW09 InitRatingButton end");
            FileLogger.Log("Startup", "MW10 UpdateNetTestButton begin");
            this.UpdateNetTestButton();
            FileLogger.Log("Startup", "MW11 UpdateNetTestButton end");
            FileLogger.Log("Startup", "MW12 UpdateInviteButton begin");
            this.UpdateInviteButton();
            FileLogger.Log("Startup", "MW13 UpdateInviteButton end");
            FileLogger.Log("Startup", "MW14 V2RaySNotify begin");
            this.V2RaySNotify();
            FileLogger.Log("Startup", "MW15 V2RaySNotify end");
            // Core output lines go to the log window through Writelog.
            v2Ray.OutputDataReceivedEvent += new OutputDataReceivedEventHandler(this.Writelog);
            FileLogger.Log("Startup", "MW16 INIT begin");
            // Runs after the tray is set up, because INIT writes the tray icon and the v2rayuse
            // check state.
            INIT();
            FileLogger.Log("Startup", "MW17 INIT end");
            Title = Global.GetTitle();
            FileLogger.Log("Startup", "MW18 Title set");
            // Registers this window as the application's main window and records it as the current
            // window, which the tray double-click uses to pick a target.
            Application.Current.MainWindow = this;
            Global.CURRENT_WINDOW = Global.MAIN_WIN;
            FileLogger.Log("Startup", "MW19 CurrentWindow assigned");
            // Both the chat window and the idle poller report unread counts through the same
            // handler.
            Renmenia.Views.ChatWindow.UnreadChanged += OnChatUnreadChanged;
            ChatPollManager.UnreadChanged += OnChatUnreadChanged;
            FileLogger.Log("Startup", "MW20 Chat unread events subscribed");
            FileLogger.Log("Startup", "MW21 ChatPollManager.StartIdlePoll begin");
            ChatPollManager.StartIdlePoll();
            FileLogger.Log("Startup", "MW22 ChatPollManager.StartIdlePoll end");
            FileLogger.Log("Startup", "MW23 Update flag=" + Global.Update);
            // Applied once at startup; later changes to the update policy call
            // ApplyForcedUpdateGate again from elsewhere.
            ApplyForcedUpdateGate();
            FileLogger.Log("Startup", "MW25 UpdateServerButtonText begin");
            UpdateServerButtonText();
            FileLogger.Log("Startup", "MW26 UpdateServerButtonText end");
            // Deferred to Loaded so the list control exists. The view model is rebound to the
            // current Global.LocationDB, and the counts before and after are logged to show
            // whether the list changed since construction.
            this.Loaded += (s, e) =>
            {
                AppNoticeCenter.Attach(this);
                ServerUsage.RefreshOnEntry();
                ClientPasswordReminder.Check(this);
                FileLogger.Log("Startup", "MW30 MainWindow Loaded handler entered");
                try
                {
                    if (Global.FilteredListviewModel != null && Global.LocationDB != null)
                    {
                        int oldCount = Global.FilteredListviewModel.LocationDataStore?.LocationsList?.Count ?? 0;
                        int newCount = Global.LocationDB.LocationsList?.Count ?? 0;
                        FileLogger.Log("UI", $"MainWindow.Loaded: VM.LocationDataStore count={oldCount}, Global.LocationDB count={newCount}");
                        Global.FilteredListviewModel.LocationDataStore = Global.LocationDB;
                        // Refresh failures are ignored here, since RefreshListView refreshes the
                        // list again right after.
                        try { LocationBox?.Items.Refresh(); } catch { }
                        RefreshListView();
                    }
                    else
                    {
                        FileLogger.Error("UI", "MainWindow.Loaded: cannot rebind, FilteredListviewModel=" + (Global.FilteredListviewModel == null ? "null" : "ok") + ", LocationDB=" + (Global.LocationDB == null ? "null" : "ok"), null);
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Error("UI", "MainWindow.Loaded force rebind failed", ex);
                }
            };
            FileLogger.Log("Startup", "MW27 MainWindow ctor finished");
        }

        /// <summary>
        /// Shows or hides the forced-update overlay from ForceUpdatePolicy.Required. It returns
        /// early before InitializeComponent has created LoadView. The content identity joins the
        /// text, button label and URL, so an earlier "could not open" error stays visible until one
        /// of the three changes.
        /// </summary>
        public void ApplyForcedUpdateGate()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)ApplyForcedUpdateGate); return; }
            bool required = ForceUpdatePolicy.Required;
            if (LoadView == null) return;
            LoadView.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
            ForceUpdateButton.IsDefault = required;
            if (!required) { _forceUpdateVisible = false; return; }
            string contentIdentity = Global.Update_text + "|" + Global.Update_button_text + "|" + Global.Update_url;
            ForceUpdateBody.Text = ForceUpdatePolicy.Text(Global.Update_text, "force_update_body");
            ForceUpdateButton.Content = ForceUpdatePolicy.Text(Global.Update_button_text, "force_update_button");
            if (_forceUpdateContent != contentIdentity) ForceUpdateError.Visibility = Visibility.Collapsed;
            _forceUpdateContent = contentIdentity;
            // Done once per display: close the side menu, hide every other visible window of the
            // application, and focus the update button, so the gate is the only thing the user can
            // act on.
            if (!_forceUpdateVisible)
            {
                HideSideMenu();
                foreach (var other in Application.Current.Windows.Cast<Window>().ToArray())
                    if (!ReferenceEquals(other, this) && other.IsVisible) other.Hide();
                // The gate may come with another window's reply while this one is hidden.
                if (IsLoaded && !IsVisible) Show();
                IsEnabled = true;
                _forceUpdateVisible = true;
                ForceUpdateButton.Focus();
                FileLogger.Log("Update", "Required update gate displayed");
            }
        }
        private void ForceUpdateButton_Click(object sender, RoutedEventArgs e) => OpenForcedUpdate();
        /// <summary>
        /// Does nothing unless the update is required. Only an absolute http or https URL is
        /// opened; anything else throws into the catch, which shows the error text while the gate
        /// stays up.
        /// </summary>
        public void OpenForcedUpdate()
        {
            if (!ForceUpdatePolicy.Required) return;
            ApplyForcedUpdateGate();
            try
            {
                if (!Uri.TryCreate(Global.Update_url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp) throw new InvalidOperationException("Invalid update URL");
                Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
                ForceUpdateError.Visibility = Visibility.Collapsed;
                FileLogger.Log("Update", "Update URL opened; required gate remains active");
            }
            catch (Exception ex)
            {
                ForceUpdateError.Text = UiText.Get("force_update_open_failed");
                ForceUpdateError.Visibility = Visibility.Visible;
                FileLogger.Error("Update", "Unable to open update URL; gate retained", ex);
            }
        }


        /// <summary>
        /// Hides the status panel while the foreground network check is running. Otherwise it
        /// formats the stopwatch time, and does nothing when disconnected or before a connection
        /// has started the stopwatch.
        /// </summary>
        public void ShowConnectedTime()
        {
            if (foregroundCheck.Testing)
            {
                StatusPanel.Visibility = Visibility.Hidden;
                return;
            }
            if (!Global.IsConnect || stopWatch == null) return;
            var elapsed = stopWatch.Elapsed;
            connectedTimeText = ForegroundNetworkCheck.FormatElapsed(elapsed);
            try { ShowConnectedTime(connectedTimeText); } catch { }
        }


        /// <summary>
        /// Left-button drag moves the borderless window.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }








        /// <summary>
        /// Runs once from the constructor, inside one try block, so a failure is logged and the
        /// window still opens with whatever was set before it.
        /// </summary>
        public void INIT()
        {
            try
            {
            this.ShowDisconnectStatus();
            String ExecutablePath = System.Windows.Forms.Application.ExecutablePath;
            FILE_FULL_PATH = Path.GetFullPath(ExecutablePath);
            FILE_PATH = Path.GetDirectoryName(ExecutablePath);

            // The core executable is chosen from the directory of the running executable.
            CORE_PATH = SelectCorePath(FILE_PATH);
            FileLogger.Log("V2Ray", "Selected core path: " + CORE_PATH);

            XMLConfig.LoadFile(FILE_PATH + "\\V2RaySConfig.xml");
            V2rayJson.InitFromTemplate();
            PacPort = XMLConfig.ReadPort();

            v2rayuse.Checked = false;
            notifyIcon.Icon = Properties.Resources.V2RaySDisable;
            // Advertisement URIs pass through AdvertisementUriPolicy; an invalid or missing value
            // becomes null, which the log line reports as "none".
            advertisementImageUri = AdvertisementUriPolicy.Image(Global.IMAGE_URL);
            pendingAdvertisementLink = AdvertisementUriPolicy.Link(Global.IMAGE_LINK);
            // The image and its click target stay hidden and disabled until the advertisement
            // loader has an image to show.
            ImgUrl.Visibility = Visibility.Hidden;
            if (ImgUrl.Parent is Button bootstrapButton) bootstrapButton.IsEnabled = false;
            FileLogger.Log("AD", "bootstrap image=" + (advertisementImageUri == null ? "none" : advertisementImageUri.Host) + " link=" + (pendingAdvertisementLink == null ? "none_or_invalid" : pendingAdvertisementLink.Host));
            }
            catch (Exception initEx)
            {
                FileLogger.Error("UI", "MainWindow INIT failed", initEx);
            }
        }

        /// Windows 7 uses its own Xray build; other systems use the standard core.
        private string SelectCorePath(string appDirectory)
        {
            string win7Core = Path.Combine(appDirectory, "xray-win7.exe");
            string standardCore = Path.Combine(appDirectory, "xray.exe");
            Version osVersion = GetWindowsVersion();
            bool isWindows7 = osVersion.Major == 6 && osVersion.Minor == 1;
            string preferred = isWindows7 ? win7Core : standardCore;
            string fallback = isWindows7 ? standardCore : win7Core;

            if (File.Exists(preferred))
            {
                FileLogger.Log("V2Ray", $"SelectCorePath: os={osVersion}, isWindows7={isWindows7}, selected={preferred}");
                return preferred;
            }

            FileLogger.Log("V2Ray", $"SelectCorePath: preferred core missing ({preferred}); falling back to {fallback}");
            return fallback;
        }

        /// <summary>
        /// Asks ntdll for the version, falling back to Environment.OSVersion when the call throws
        /// or returns a nonzero status.
        /// </summary>
        private Version GetWindowsVersion()
        {
            try
            {
                var osVersionInfo = new OSVERSIONINFOEX
                {
                    dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))
                };
                if (RtlGetVersion(ref osVersionInfo) == 0)
                {
                    return new Version(
                        osVersionInfo.dwMajorVersion,
                        osVersionInfo.dwMinorVersion,
                        osVersionInfo.dwBuildNumber);
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("V2Ray", "GetWindowsVersion via RtlGetVersion failed", ex);
            }

            return Environment.OSVersion.Version;
        }

        /// <summary>
        /// Scans every process except this one. It returns 1 if another process has this process's
        /// name, else 2 if a process named xray-win7, xray or v2ray runs, else 0. A copy of this
        /// program wins over a core: with both running, the result is 1.
        /// </summary>
        public int RunningInstance()
        {
            using var self = Process.GetCurrentProcess();
            int result = 0;
            Process[] instanceProcesses = Process.GetProcesses();
            for (int index = 0; index < instanceProcesses.Length; index++)
            {
                Process process = instanceProcesses[index];
                try
                {
                    if (process.Id == self.Id)
                    {
                        continue;
                    }
                    // Result 1 is never overwritten, but a later process with the same name can
                    // still turn a 2 into a 1.
                    if (process.ProcessName == self.ProcessName)
                    {
                        result = 1;
                    }
                    else if (result != 1)
                    {
                        if (process.ProcessName == "xray-win7" || process.ProcessName == "xray" || process.ProcessName == "v2ray")
                            result = 2;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                finally
                {
                    // Every Process handle from GetProcesses is disposed, whether it matched or
                    // not.
                    process.Dispose();
                }
            }
            return result;
        }



        public void RefreshListBox()
        {
        }

        /// <summary>
        /// May be called from the core's output thread, so the append is posted to the dispatcher;
        /// each line ends with a carriage return.
        /// </summary>
        private void Writelog(string line)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                line += "\r";
                Logwindow.V2RayLog.AppendText(line);
                Logwindow.V2RayLog.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Traffic callbacks can come from another thread; they are dropped once the dispatcher is
        /// shutting down and re-posted otherwise. Samples whose generation differs from the current
        /// counter belong to an older core and are ignored.
        /// </summary>
        private void OnTrafficSample(DesktopTrafficSnapshot sample)
        {
            if (Dispatcher.HasShutdownStarted) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => OnTrafficSample(sample)));
                return;
            }
            if (sample.Generation != v2Ray.Traffic.Generation) return;
            RenderSessionTraffic(sample);
        }

        /// <summary>
        /// Updates the session traffic text and the tray traffic display. If a new available sample
        /// arrives while connected with a different generation than the one shown, the stopwatch
        /// restarts: for example, generation 3 on screen and a sample from generation 4 resets the
        /// time to 00:00:00. While trafficDisplayGeneration is -1, no reset happens.
        /// </summary>
        private void RenderSessionTraffic(DesktopTrafficSnapshot sample)
        {
            if (Global.IsConnect && sample != null && sample.Available && trafficDisplayGeneration >= 0 && trafficDisplayGeneration != sample.Generation)
            {
                stopWatch = Stopwatch.StartNew();
                TxtConnectTime.Text = "00:00:00";
            }
            if (sample != null && sample.Available) trafficDisplayGeneration = sample.Generation;
            if (TxtSessionTraffic != null)
            {
                // Shows a dash unless connected and the sample is available; the text is assigned
                // only when it differs, which avoids needless layout work on every sample.
                string trafficText = Global.IsConnect && sample != null && sample.Available ? DesktopTrafficFormatter.Bytes(sample.TotalBytes) : "—";
                if (TxtSessionTraffic.Text != trafficText) TxtSessionTraffic.Text = trafficText;
            }
            trafficPresentation?.Update(Global.IsConnect, sample);
        }

        /// <summary>
        /// The tray entry reads disconnect when connected, cancel while connecting, and auto
        /// connect otherwise; its check mark follows Global.IsConnect.
        /// </summary>
        private void RefreshTrafficTrayMenu()
        {
            v2rayuse.Text = Global.IsConnect ? UiText.Get("disconnect") : Global.IsConnecting ? UiText.Get("report_fault_btn_cancel") : UiText.Get("traffic_auto_connect");
            v2rayuse.Checked = Global.IsConnect;
        }

        /// <summary>
        /// Unsubscribes from traffic samples before disposing the presentation, so no sample
        /// reaches a disposed object, then hands the icon back to TrayIconLifetime.
        /// </summary>
        internal void DisposeTrayIcon()
        {
            v2Ray.Traffic.Changed -= OnTrafficSample;
            trafficPresentation?.Dispose();
            trafficPresentation = null;
            TrayIconLifetime.Release(notifyIcon);
        }

        /// <summary>
        /// Builds the tray icon and its menu once; later calls return at once. The strip is
        /// refreshed each time it opens, so its text matches the connection state at that moment.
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
            V2rayMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { v2rayuse, trafficFloating, logging, reportFault, exit });

            v2rayuse.Checked = false;
            v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
            v2rayuse.Name = "v2rayuse";
            v2rayuse.Text = (string)Application.Current.Resources["v2rayuse"];
            v2rayuse.Click += V2rayuse_Click;
            v2rayuse.Visible = true;

            // The traffic presentation writes into the tray icon and the floating traffic menu
            // item; the current sample is rendered once so the tray starts with correct text.
            trafficPresentation = new DesktopTrafficPresentation(notifyIcon, trafficFloating, null);
            v2Ray.Traffic.Changed += OnTrafficSample;
            V2rayMenuStrip.Opening += (sender, args) => RefreshTrafficTrayMenu();
            RefreshTrafficTrayMenu();
            RenderSessionTraffic(v2Ray.Traffic.Current);

            exit.Name = "Exit";
            exit.Text = (string)Application.Current.Resources["exit"];
            exit.Click += Exit_Click;

            logging.Name = "logging";
            logging.Text = (string)Application.Current.Resources["log"];
            logging.Click += Logging_Click;

            reportFault.Name = "reportFault";
            reportFault.Text = (string)Application.Current.Resources["report_fault"];
            reportFault.Click += ReportFault_Click;
        }

        private void ReportFault_Click(object sender, EventArgs e)
        {
            Show();
            Activate();
            FaultReportSender.SendAsync(this);
        }

        /// <summary>
        /// From the tray: a live or pending connection is cancelled through the view model;
        /// otherwise an automatic connection starts.
        /// </summary>
        public void V2rayuse_Click(object sender, EventArgs e)
        {
            if (Global.IsConnect || Global.IsConnecting)
            {
                Global.FilteredListviewModel?.DisconnectCommand.Execute(null);
                return;
            }
            Global.FilteredListviewModel?.ConnectAutomaticFromTray();
        }

        /// <summary>
        /// Toggles the connection from the v2rayuse check state: a checked state disconnects, an
        /// unchecked one opens the modal connect dialog and applies its result. Every decision
        /// after the dialog is checked against the request id captured before it opened, so a
        /// result that arrives after a newer request or disconnect is ignored.
        /// </summary>
        public void V2rayuse_do()
        {
            // Captured before anything else, so the catch only tears down if this same request is
            // still current.
            int startRequestId = Global.ConnectRequestId;
            // The forced-update policy blocks only connecting; disconnecting is allowed while the
            // gate is up.
            if (v2rayuse.CheckState != System.Windows.Forms.CheckState.Checked && ForceUpdatePolicy.BlockConnection()) return;
            try
            {
                if (Global.ServerLocation == null)
                {
                    FileLogger.Log("UI", "V2rayuse_do: no server selected");
                    MessageBox.Show((string)Application.Current.Resources["error_no_server"], (string)Application.Current.Resources["notice"], MessageBoxButton.OK);
                    return;
                }
                if (v2rayuse.CheckState == System.Windows.Forms.CheckState.Checked)
                {
                    FileLogger.Log("VPN", "V2rayuse_do: disabling proxy, killing v2ray");
                    Global.HeartbeatFailCount = 0;
                    notifyIcon.Icon = Properties.Resources.V2RaySDisable;
                    v2rayuse.Checked = false;
                    v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
                    PerformForceDisconnect(null, false);
                }
                else if (v2rayuse.CheckState == System.Windows.Forms.CheckState.Unchecked)
                {
                    // If a dialog is open for an outdated request it is cancelled and replaced; a
                    // dialog for the current request means a duplicate click, which is ignored.
                    if (_isConnectDialogOpen)
                    {
                        if (_activeConnectDialog != null && !Global.IsCurrentConnectRequest(_activeConnectDialog.RequestId))
                        {
                            FileLogger.Log("VPN", $"V2rayuse_do: closing stale connect dialog requestId={_activeConnectDialog.RequestId}, current={Global.ConnectRequestId}");
                            _activeConnectDialog.CancelAsStale();
                            _isConnectDialogOpen = false;
                            _activeConnectDialog = null;
                        }
                        else
                        {
                            FileLogger.Log("VPN", "V2rayuse_do: connect dialog already open, ignoring duplicate launch");
                            return;
                        }
                    }
                    _isConnectDialogOpen = true;
                    int requestId = Global.ConnectRequestId;
                    FileLogger.Log("VPN", $"V2rayuse_do: opening connect dialog, requestId={requestId}, server={Global.ServerLocation?.Location}");
                    var dialog = new ConnectProgressDialog(v2Ray, Proxy, ProxyIP, XMLConfig.ReadProxyRange(), CORE_PATH, FILE_PATH, Global.V2rayConfig, requestId) { Owner = this };
                    _activeConnectDialog = dialog;
                    try
                    {
                        // ShowDialog blocks until the dialog closes; the finally clears the guard
                        // even if the dialog throws, unless FailConnectionAttempt has already
                        // replaced the active dialog.
                        dialog.ShowDialog();
                    }
                    finally
                    {
                        if (ReferenceEquals(_activeConnectDialog, dialog)) _activeConnectDialog = null;
                        _isConnectDialogOpen = false;
                    }
                    if (!Global.IsLiveConnectRequest(requestId))
                    {
                        FileLogger.Log("VPN", $"V2rayuse_do: stale dialog result ignored, requestId={requestId}, current={Global.ConnectRequestId}");
                        return;
                    }
                    // On a retry request, the failed node's core is stopped under this request id,
                    // then the next automatic-region server is tried; if none is left, the
                    // automatic retry stops and the code falls through to the success or failure
                    // branch.
                    if (dialog.RetryRequested)
                    {
                        FileLogger.Log("VPN", "V2rayuse_do: auto-region retry requested by connect dialog");
                        // The failed node's core is stopped now, as in FailConnectionAttempt; a stop
                        // made for the next request would leave it running.
                        ConnectionAttemptPolicy.Observe(StopConnectionCoreAsync(requestId));
                        if (Global.FilteredListviewModel != null && Global.FilteredListviewModel.TryNextAutoRegionServer()) return;
                        Global.FilteredListviewModel?.StopAutoRegionRetry();
                    }
                    if (dialog.Succeeded)
                    {
                        // The round must accept completion for this request; otherwise the success
                        // is dropped without changing the UI.
                        if (Global.ConnectionRound?.Complete(requestId) != true) return;
                        Global.FilteredListviewModel?.StopAutoRegionRetry();
                        // The port chosen by the dialog becomes both the PAC and the global proxy
                        // port used by the proxy-mode and reload handlers.
                        PacPort = dialog.ActivePort.ToString();
                        ProxyPort = PacPort;
                        V2rayJson = dialog.UpdatedV2rayJson;
                        v2rayuse.Checked = true;
                        v2rayuse.CheckState = System.Windows.Forms.CheckState.Checked;
                        notifyIcon.Icon = Properties.Resources.V2RayS;
                        string proxyRange = XMLConfig.ReadProxyRange();
                        // The tray proxy-mode items mirror the range stored in the XML file;
                        // values other than PAC or ALL leave both unchecked.
                        pacitem.Checked = proxyRange == "PAC";
                        allproxy.Checked = proxyRange == "ALL";
                        Logwindow.V2RayLog.Text = UiText.Format("connected_port", new object[] { UiText.Ltr(dialog.ActivePort.ToString()) }) + "\r";
                        HideSideMenu();
                        ShowConnectedStatus();
                    }
                    else
                    {
                        ConnectionAttemptPolicy.Observe(StopConnectionCoreAsync(requestId));
                        // The dialog has told the user; ending the attempt keeps its watcher from
                        // failing it a second time when the node budget runs out.
                        Global.ConnectionRound?.EndAttempt(requestId);
                        v2rayuse.Checked = false;
                        v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
                        ShowDisconnectStatus();
                        if (Global.FilteredListviewModel != null) Global.FilteredListviewModel.ConnectionStatus = ConnectionStatus.Disconnected;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("VPN", "V2rayuse_do failed", ex);
                if (Global.IsCurrentConnectRequest(startRequestId)) PerformForceDisconnect(null, false);
            }
        }

        /// <summary>
        /// Does nothing if PAC mode is already checked; otherwise points the system proxy at the
        /// local PAC address on PacPort and saves "PAC" to the XML file.
        /// </summary>
        public void Pacitem_Click(object sender, EventArgs e)
        {
            if (pacitem.CheckState == System.Windows.Forms.CheckState.Checked) return;
            pacitem.Checked = true;
            allproxy.Checked = false;
            Proxy.SetPacProxy("http://" + ProxyIP + ":" + PacPort + "/");
            XMLConfig.WriteProxyRange("PAC");
            XMLConfig.WriteFile();
        }

        /// <summary>
        /// Does nothing if global mode is already checked; otherwise sets the system proxy to the
        /// local address and ProxyPort and saves "ALL" to the XML file.
        /// </summary>
        public void Allproxy_Click(object sender, EventArgs e)
        {
            if (allproxy.CheckState == System.Windows.Forms.CheckState.Checked) return;
            allproxy.Checked = true;
            pacitem.Checked = false;
            Proxy.SetAllProxy(ProxyIP + ":" + ProxyPort);
            XMLConfig.WriteProxyRange("ALL");
            XMLConfig.WriteFile();
        }

        public void Logging_Click(object sender, EventArgs e)
        {
            Logwindow.Show();
        }

        public void Config_Click(object sender, EventArgs e)
        {
            Global.ConnectWindow.Show();
        }

        /// <summary>
        /// Double-clicking the tray icon restores the window that matches Global.CURRENT_WINDOW;
        /// for the login state a new login window is made if the old one was never loaded or has
        /// been closed. An unmatched state does nothing.
        /// </summary>
        private void OnNotifyIconDoubleClick(object sender, EventArgs e)
        {
            Window target = null;
            if (Global.CURRENT_WINDOW == Global.MAIN_WIN) target = Global.ConnectWindow;
            else if (Global.CURRENT_WINDOW == Global.SETTING_WIN) target = Global.ProfileWindow;
            else if (Global.CURRENT_WINDOW == Global.SUBSCR_WIN) target = Global.SubscrWindow;
            else if (Global.CURRENT_WINDOW == Global.RECORD_WIN) target = Global.RecordWindow;
            else if (Global.CURRENT_WINDOW == Global.LOGIN_WIN)
            {
                if (Global.LoginWindow == null || !Global.LoginWindow.IsLoaded) Global.LoginWindow = new LoginWindow(null, true);
                target = Global.LoginWindow;
            }
            if (target != null)
            {
                target.Visibility = Visibility.Visible;
                target.WindowState = WindowState.Normal;
                target.Activate();
            }
        }

        /// <summary>
        /// _exiting is set first so the closing handlers let the window close. The proxy is removed
        /// and the core killed before the tray icon goes, and Environment.Exit ends the process
        /// even if other foreground threads are still running.
        /// </summary>
        private void Exit_Click(object sender, EventArgs e)
        {
            _exiting = true;
            DesktopWindowMetrics.SavePosition(this);
            FileLogger.Log("App", "Exit_Click: shutting down");
            Proxy.RemoveProxy();
            v2Ray.KillV2ray();
            RunningInstance();
            DisposeTrayIcon();
            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        /// <summary>
        /// Closing normally only hides the window. Under a required update it exits the
        /// application, and after _exiting is set the close proceeds.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_exiting)
            {
                base.OnClosing(e);
                return;
            }
            if (ForceUpdatePolicy.Required)
            {
                e.Cancel = true;
                Exit_Click(this, EventArgs.Empty);
                return;
            }
            e.Cancel = true;
            windowV2Ray.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reloads the core with the in-memory JSON rewritten to PacPort; int.Parse throws if the
        /// port string is not a number.
        /// </summary>
        public void Reload_Click(object sender, EventArgs e)
        {
            Logwindow.V2RayLog.Text = UiText.Get("reloaded") + "\r";
            v2Ray.ReloadV2ray(V2rayJson.SetPortInMemory(int.Parse(PacPort)));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string json = V2rayJson.SetPortInMemory(int.Parse(ProxyPort));
            Logwindow.V2RayLog.Text = UiText.Get("reloaded") + "\r";
            v2Ray.ReloadV2ray(json);
        }

        private void UseToV2rayButton_Click(object sender, RoutedEventArgs e)
        {
            Logwindow.V2RayLog.Text = "";
            v2Ray.ReloadV2ray(V2rayJson.SetPortInMemory(int.Parse(PacPort)));
            MessageBox.Show((string)Application.Current.Resources["notice_download_v2ray"]);
        }

        private void SaveServerButton_Click(object sender, RoutedEventArgs e)
        {
            XMLConfig.WriteFile();
            int serverCount = XMLConfig.ReadServerNumber();
            for (int index = 1; index <= serverCount; index++)
            {
                XMLConfig.ReadServer(out string serverAddress, out string serverUserId, index);
            }
        }

        private void ButtonQuit_Click(object sender, RoutedEventArgs e)
        {
            Global.ConnectWindow.Visibility = Visibility.Hidden;
        }

        private void ShowLogButton_Click(object sender, RoutedEventArgs e)
        {
            Logwindow.Show();
        }

        /// <summary>
        /// Rebinds the list to Global.LocationDB and, if no server is selected, restores the saved
        /// default by comparing ids as strings. SelectionChanged is detached during this, so
        /// restoring a selection does not save it again or start a connection.
        /// </summary>
        public void RefreshListView()
        {
            ApplyForcedUpdateGate();
            // The list is bound to the view model's store; callers replace Global.LocationDB.
            if (Global.FilteredListviewModel != null) Global.FilteredListviewModel.LocationDataStore = Global.LocationDB;
            LocationBox.SelectionChanged -= LocationBox_SelectionChanged;
            LocationBox.Items.Refresh();
            if (Global.ServerLocation == null)
            {
                string savedId = RegistryTools.GetSetting("Zalrilio 20.20.0", "DefaultServerId", "")?.ToString();
                if (!string.IsNullOrEmpty(savedId) && Global.LocationDB?.LocationsList != null)
                {
                    var matched = Global.LocationDB.LocationsList.FirstOrDefault(l => l.Location_Id.ToString() == savedId);
                    if (matched != null)
                    {
                        Global.ServerLocation = matched;
                        LocationBox.SelectedItem = matched;
                        FileLogger.Log("UI", $"RefreshListView: restored last server={matched.Location} id={matched.Location_Id}");
                    }
                }
                UpdateServerButtonText();
            }
            LocationBox.SelectionChanged += LocationBox_SelectionChanged;
        }

        /// <summary>
        /// Below 520 pixels of height the advertisement and notice are collapsed and the top row
        /// shrinks from 112 to 72.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (HomeBody == null || AdvertisementArea == null || rtbNotice == null) return;
            bool compact = ActualHeight < 520;
            AdvertisementArea.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            rtbNotice.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            HomeBody.RowDefinitions[0].Height = new GridLength(compact ? 72 : 112);
        }

        /// <summary>
        /// Picks the server button text in order: the actual node while connected, then "automatic"
        /// when the view model can resume automatic selection, then the chosen server, then a
        /// prompt. The flag image comes from the node matching the displayed id; a bad flag URI
        /// leaves the button without an image.
        /// </summary>
        public void UpdateServerButtonText()
        {
            if (ServerButton != null)
            {
                string actualNode = Global.IsConnect ? ConnectionLabel.ActualNodeText(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning) : null;
                if (Global.IsConnect)
                {
                    ServerButton.Content = actualNode ?? UiText.Get("select_server");
                }
                else if (Global.FilteredListviewModel?.CanResumeAutomaticSelection == true)
                {
                    ServerButton.Content = UiText.Get("server_auto");
                }
                else if (Global.ServerLocation != null)
                {
                    ServerButton.Content = Global.ServerLocation.Location;
                }
                else
                {
                    ServerButton.Content = (string)Application.Current.Resources["select_server"];
                }
                bool automatic = Global.IsConnect && ConnectionLabel.IsAutomaticFor(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning);
                UpdateConnectionActionLayout(automatic);
                ServerButton.ToolTip = ServerButton.Content;
                int? displayId = Global.IsConnect ? ConnectionLabel.ActualNodeId(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning) : Global.ServerLocation?.Location_Id;
                var node = displayId.HasValue ? Global.LocationDB?.LocationsList?.FirstOrDefault(location => location.Location_Id == displayId.Value) : null;
                ServerButton.Tag = null;
                if (!string.IsNullOrWhiteSpace(node?.FlagURL))
                {
                    try { ServerButton.Tag = new BitmapImage(new Uri(node.FlagURL, UriKind.Relative)); } catch { }
                }
            }
        }

        /// <summary>
        /// Otherwise it resumes automatic selection if the view model allows it, else connects to
        /// the current server through the select command.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // While connecting this button reads "cancel".
            if (Global.IsConnecting) Global.FilteredListviewModel.DisconnectCommand.Execute(null);
            else if (Global.FilteredListviewModel.CanResumeAutomaticSelection) Global.FilteredListviewModel.ConnectAutomaticFromTray();
            else Global.FilteredListviewModel.SelectLocationCommand.Execute(Global.ServerLocation);
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            Global.FilteredListviewModel.DisconnectCommand.Execute(null);
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            Communication.GetServerList(Global.LoggedInUser, Global.Password, Global.LocalIPAddress, DeviceIdentity.GetImei());
        }

        private void ServerButton_Click(object sender, RoutedEventArgs e)
        {
            ServerUsage.RefreshOnEntry();
            LocationBox.Focus();
        }

        /// <summary>
        /// Walks up from the clicked element until it finds a LocationData context or reaches the
        /// list. Content elements such as text runs are not visuals, so their parent comes from
        /// ContentOperations or the logical parent instead of VisualTreeHelper. Group headers are
        /// ignored.
        /// </summary>
        private void LocationRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject elem = e.OriginalSource as DependencyObject;
            while (elem != null && elem != LocationBox)
            {
                if (elem is FrameworkElement fe && fe.DataContext is LocationData clickedLocation)
                {
                    if (clickedLocation.IsGroupHeader) return;
                    Global.FilteredListviewModel.SelectLocationCommand.Execute(clickedLocation);
                    e.Handled = true;
                    return;
                }
                if (elem is System.Windows.ContentElement ce)
                    elem = ContentOperations.GetParent(ce) ?? (elem as System.Windows.FrameworkContentElement)?.Parent;
                else
                    elem = VisualTreeHelper.GetParent(elem);
            }
        }

        /// <summary>
        /// A user pick becomes the manual selection, is saved as the default server, and, if a
        /// connection is live or pending, switches to the new server at once.
        /// </summary>
        private void LocationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is LocationData location)
                {
                    Global.ServerLocation = location;
                    Global.FilteredListviewModel?.UseManualSelection();
                    UpdateServerButtonText();
                    RegistryTools.SaveSetting("Zalrilio 20.20.0", "DefaultServerId", location.Location_Id);
                    HideSideMenu();

                    if (Global.IsConnect || Global.IsConnecting)
                    {
                        FileLogger.Log("VPN", $"Server changed while active: new={location.Location}");
                        Global.FilteredListviewModel?.SelectLocationCommand.Execute(location);
                    }
                }
            }
        }

        public void ShowConnectedTime(String connectTime)
        {
            TxtConnectTime.Text = connectTime;
        }

        /// <summary>
        /// Enters the connecting state: clears the node label, shows a zero timer and the
        /// cancel-styled button, disables most controls, and shows the overlay with the generic
        /// connecting message.
        /// </summary>
        public void ShowConnectingStatus(string locationName)
        {
            CancelForegroundCheck();
            ConnectionLabel.Clear();
            UpdateConnectionActionLayout(false);
            FileLogger.Log("VPN", "ShowConnectingStatus: " + locationName);
            Global.IsConnecting = true;
            RenderSessionTraffic(DesktopTrafficSnapshot.Missing(v2Ray.Traffic.Generation));
            RefreshTrafficTrayMenu();
            StatusPanel.Visibility = Visibility.Visible;
            ApplyConnectionButtonMode("connecting", false, UiText.Get("report_fault_btn_cancel"), true);
            TxtConnectTime.Text = "00:00:00";
            SetMainInteractionEnabled(false);
            if (ConnectingOverlay != null) ConnectingOverlay.Visibility = Visibility.Visible;
            UpdateConnectingStatusMessage((string)Application.Current.Resources["connecting"]);
        }

        /// <summary>
        /// Can be called from any thread; blank messages are ignored, so the overlay keeps its
        /// previous text.
        /// </summary>
        public void UpdateConnectingStatusMessage(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => UpdateConnectingStatusMessage(message)));
                return;
            }
            if (ConnectingOverlayText != null && !string.IsNullOrWhiteSpace(message))
            {
                ConnectingOverlayText.Text = message;
            }
        }

        /// <summary>
        /// Enters the connected state. A repeat call for the same request, core generation and
        /// account keeps the running stopwatch and heartbeat count; anything else restarts them and
        /// records the new identity. Routing and refresh stay disabled while connected.
        /// </summary>
        public void ShowConnectedStatus()
        {
            ConnectionLabel.BindActiveCore(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning);
            bool restoreOnlyOverlayRefresh = Global.IsConnect && connectedRequestId == Global.ConnectRequestId && connectedCoreGeneration == v2Ray.Sharing.CoreGeneration && connectedAccountId == Global.LoggedUserId;

            if (!restoreOnlyOverlayRefresh)
            {
                CancelForegroundCheck();
                connectedRequestId = Global.ConnectRequestId;
                connectedCoreGeneration = v2Ray.Sharing.CoreGeneration;
                connectedAccountId = Global.LoggedUserId;
                stopWatch = Stopwatch.StartNew();
                connectedTicks = 0;
                connectedTimer.Start();
                trafficDisplayGeneration = v2Ray.Traffic.Generation;
            }
            v2Ray.Sharing.SetVpn(true, string.Equals(Global.VPN_PROTOCOL, "V2Ray", StringComparison.OrdinalIgnoreCase));
            connectingCount = 0;
            Global.IsConnect = true;
            Global.IsConnecting = false;
            RenderSessionTraffic(v2Ray.Traffic.Current);
            RefreshTrafficTrayMenu();
            FileLogger.Log("VPN", $"Connected to {Global.ServerLocation?.Location} (id={Global.ServerLocation?.Location_Id})");
            RenderConnectedControls(foregroundCheck.Testing);
            SetMainInteractionEnabled(true);
            routerSwitch.IsEnabled = false;
            refreshBtn.IsEnabled = false;
            refreshBtn.Opacity = 0.4;
            if (ConnectingOverlay != null) ConnectingOverlay.Visibility = Visibility.Hidden;
            SettingGrid.Visibility = Visibility.Visible;

            // 刷新评分按钮显示
            InitRatingButton();
            UpdateNetTestButton();

            // 检查是否需要弹出评分对话框
            AutoShowRatingDialogIfNeeded();

            // 连接成功后后台下载 geoip/geosite
            _ = Task.Run(() =>
            {
                try
                {
                    GeoFileManager.DownloadIfNeeded();
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        InitRouterSwitch();
                    }));
                }
                catch (Exception) { /* 后台下载不影响主流程 */ }
            });
        }

        /// <summary>
        /// 显示未连接状态
        /// </summary>
        public void ShowDisconnectStatus()
        {
            // Resets all connected state: stops the stopwatch and timer, sets the generation to
            // -1, clears both connection flags, and restores the connect button and controls.
            CancelForegroundCheck();
            stopWatch = null;
            connectedTimer.Stop();
            trafficDisplayGeneration = -1;
            ConnectionLabel.Clear();
            UpdateConnectionActionLayout(false);
            v2Ray.Sharing.SetVpn(false, true);
            FileLogger.Log("VPN", "Disconnected");
            apiCount = 0;
            Global.IsConnect = false;
            Global.IsConnecting = false;
            RenderSessionTraffic(DesktopTrafficSnapshot.Missing(v2Ray.Traffic.Generation));
            RefreshTrafficTrayMenu();
            UpdateServerButtonText();
            connectingCount = 0;
            StatusPanel.Visibility = Visibility.Hidden;
            ApplyConnectionButtonMode("disconnected", false, (string)Application.Current.Resources["connect"], true);
            SetMainInteractionEnabled(true);
            if (ConnectingOverlay != null) ConnectingOverlay.Visibility = Visibility.Hidden;
            SettingGrid.Visibility = Visibility.Visible;
            InitRatingButton();
            this.UpdateNetTestButton();
        }

        /// <summary>
        /// Shows the failed look without touching Global.IsConnect or IsConnecting; callers set
        /// those flags themselves.
        /// </summary>
        public void showConnectFailedStatus()
        {
            CancelForegroundCheck();
            ConnectionLabel.Clear();
            UpdateConnectionActionLayout(false);
            FileLogger.Log("VPN", "showConnectFailedStatus: connection failed");
            trafficPresentation?.Update(false, DesktopTrafficSnapshot.Missing(v2Ray.Traffic.Generation));
            if (TxtSessionTraffic != null) TxtSessionTraffic.Text = "—";
            StatusPanel.Visibility = Visibility.Hidden;
            ApplyConnectionButtonMode("failed", false, (string)Application.Current.Resources["connect"], true);
            SetMainInteractionEnabled(true);
            SettingGrid.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Same policy as OnClosing, and also saves the window position before hiding.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_exiting) return;
            if (ForceUpdatePolicy.Required) { e.Cancel = true; Exit_Click(this, EventArgs.Empty); return; }
            DesktopWindowMetrics.SavePosition(this);
            e.Cancel = true;  // 取消关闭操作
            this.Hide();       // 仅隐藏窗口
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            DesktopWindowMetrics.SavePosition(this);
            this.WindowState = WindowState.Minimized;
        }



        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void ShowSideMenu(object sender, RoutedEventArgs e)
        {
            ServerUsage.RefreshOnEntry();
            HideSideMenu();
        }

        /// <summary>
        /// Clearing the margin animation is needed first, because a running animation would
        /// otherwise keep overriding the Margin assigned next.
        /// </summary>
        public void HideSideMenu()
        {
            SideMenu.BeginAnimation(FrameworkElement.MarginProperty, null);
            SideMenu.Margin = new Thickness(8, 8, 0, 8);
            opacityView.Visibility = Visibility.Collapsed;
            isMenuOpen = true;
        }

        private void ClickHideMenu(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
        }
        private void GoHelp(object sender, RoutedEventArgs e)
        {
            FileLogger.Log("UI", "GoHelp: opening chat");
            Renmenia.Views.ChatWindow.Open();
        }

        /// <summary>
        /// Invoke runs synchronously on the UI thread, so the caller waits until the badge is
        /// updated; counts above 99 show "99+" and zero or less hides it.
        /// </summary>
        private void OnChatUnreadChanged(int count)
        {
            Dispatcher.Invoke(() =>
            {
                if (count > 0)
                {
                    ChatBadgeText.Text = count > 99 ? "99+" : count.ToString();
                    ChatBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    ChatBadge.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Loads only while visible; otherwise it returns a completed task.
        /// </summary>
        private Task LoadAdvertisementAsync()
        {
            if (!IsVisible || houseAdvertisement == null) return Task.CompletedTask;
            return houseAdvertisement.LoadAsync(advertisementImageUri, pendingAdvertisementLink);
        }

        /// <summary>
        /// If there is no advertisement or its link cannot be opened, a feedback overlay tells the
        /// user.
        /// </summary>
        private void GoImageLink(object sender, RoutedEventArgs e)
        {
            if (houseAdvertisement == null || !houseAdvertisement.OpenLink()) ClientFeedbackOverlay.Show(this, UiText.Get("ad_open_failed"), null);
        }

        /// <summary>
        /// Only a change the user makes, with focus or pointer on the switch, is saved; setting
        /// IsChecked from InitRouterSwitch does not write the setting back.
        /// </summary>
        private void routerSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (routerSwitch.IsKeyboardFocusWithin || routerSwitch.IsMouseOver)
                RoutingModeSettings.SetEnabled(true);
        }
        private void routerSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            if (routerSwitch.IsKeyboardFocusWithin || routerSwitch.IsMouseOver)
                RoutingModeSettings.SetEnabled(false);
        }

        /// <summary>
        /// Starts the button at 78% opacity and 96% scale, then eases both back to 1 over 220 ms
        /// around its center; an existing ScaleTransform is reused rather than replaced.
        /// </summary>
        private void AnimateConnectionButton(Button target)
        {
            target.RenderTransformOrigin = new Point(0.5, 0.5);
            ScaleTransform scale = target.RenderTransform as ScaleTransform;
            if (scale == null)
            {
                scale = new ScaleTransform(1, 1);
                target.RenderTransform = scale;
            }
            target.Opacity = 0.78;
            scale.ScaleX = 0.96;
            scale.ScaleY = 0.96;
            var duration = TimeSpan.FromMilliseconds(220);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, duration) { EasingFunction = ease });
            var scaleAnimation = new DoubleAnimation(1, duration) { EasingFunction = ease };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// The connect button is blue in connecting mode and green in every other mode. Visibility,
        /// text and enabled state are applied every call, but the press animation only on a mode
        /// change.
        /// </summary>
        private void ApplyConnectionButtonMode(string mode, bool showDisconnect, string connectText, bool connectEnabled)
        {
            ConnectButton.Visibility = showDisconnect ? Visibility.Hidden : Visibility.Visible;
            DisconnectButton.Visibility = showDisconnect ? Visibility.Visible : Visibility.Hidden;
            ConnectButton.Content = connectText;
            ConnectButton.IsEnabled = connectEnabled;
            ConnectButton.Background = mode == "connecting"
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3676FF"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0BA800"));
            if (lastConnectionButtonVisualMode == mode) return;
            lastConnectionButtonVisualMode = mode;
            AnimateConnectionButton(showDisconnect ? DisconnectButton : ConnectButton);
        }

        /// <summary>
        /// While connected, the server button is hidden for automatic connections; while
        /// disconnected, it shows only when a server is chosen and automatic selection is not
        /// resumable. Both action buttons are reset to the first column.
        /// </summary>
        private void UpdateConnectionActionLayout(bool automatic)
        {
            bool showServer = Global.IsConnect
                ? !automatic
                : Global.ServerLocation != null && !(Global.FilteredListviewModel?.CanResumeAutomaticSelection ?? false);
            ServerButton.Visibility = showServer ? Visibility.Visible : Visibility.Hidden;
            ServerButton.Margin = new Thickness(16, 20, 54, 12);
            foreach (var button in new[] { ConnectButton, DisconnectButton })
            {
                Grid.SetColumn(button, 0);
                Grid.SetColumnSpan(button, 1);
                button.Margin = new Thickness(0);
                button.FontSize = 16;
            }
        }

        private void OnApplicationDeactivated(object sender, EventArgs e)
        {
            foregroundPending = true;
            // 不退出登录、不发起 logout。
        }

        /// <summary>
        /// Acts only on the first activation after the app was deactivated, and only when this
        /// window is active and visible; then, if a connection is settled, the connected controls
        /// are redrawn.
        /// </summary>
        private void OnForegroundActivated(object sender, EventArgs e)
        {
            AppNoticeCenter.Attach(this);
            if (!foregroundPending || !IsActive || !IsVisible) return;
            foregroundPending = false;
            FileLogger.Log("UI", "Window activated; automatic foreground network test disabled");
            if (Global.IsConnect && !Global.IsConnecting && !_isConnectDialogOpen) RenderConnectedControls(false);
        }

        /// <summary>
        /// Draws the connected controls; testing=true hides the timer panel and shows the spinner
        /// with the testing text instead of the node action text.
        /// </summary>
        private void RenderConnectedControls(bool testing)
        {
            UpdateServerButtonText();
            if (ConnectingOverlay != null) ConnectingOverlay.Visibility = Visibility.Hidden;
            StatusPanel.Visibility = testing ? Visibility.Hidden : Visibility.Visible;
            ApplyConnectionButtonMode("connected", true, UiText.Get("connected"), true);
            UpdateConnectionActionLayout(ConnectionLabel.IsAutomaticFor(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning));
            ConnectedActionText.Text = testing ? UiText.Get("foreground_testing_network") : ConnectionLabel.ActionText(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning);
            ForegroundSpinner.Visibility = testing ? Visibility.Visible : Visibility.Collapsed;
            DisconnectButton.ToolTip = ConnectionLabel.ConnectedText(Global.ConnectRequestId, Global.LoggedUserId, v2Ray, v2Ray.Sharing.CoreGeneration, v2Ray.IsRunning) + "\n" + UiText.Get("disconnect");
            if (!testing) ShowConnectedTime();
        }

        private void CancelForegroundCheck()
        {
            foregroundCheck.Cancel();
            ForegroundSpinner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Server button and list stay enabled while connecting so the user can switch nodes; the
        /// routing switch is enabled only when fully disconnected. Each control is set in its own
        /// try so one failure does not stop the rest.
        /// </summary>
        private void SetMainInteractionEnabled(bool enabled)
        {
            try { ServerButton.IsEnabled = enabled || Global.IsConnecting; } catch { }
            try { LocationBox.IsEnabled = enabled || Global.IsConnecting; } catch { }
            try { routerSwitch.IsEnabled = enabled && !Global.IsConnect && !Global.IsConnecting; } catch { }
            try { refreshBtn.IsEnabled = enabled; refreshBtn.Opacity = enabled ? 1.0 : 0.4; } catch { }
            try { rating_button.IsEnabled = enabled; } catch { }
            try { BtnProxySharing.IsEnabled = enabled; } catch { }
            try { net_test_button.IsEnabled = enabled; } catch { }
        }

        /// <summary>
        /// Ignored while connecting. With a rating link the page opens modally and the prompt is
        /// recorded as shown; without one, the local rating dialog opens.
        /// </summary>
        private void rating_button_Click(object sender, RoutedEventArgs e)
        {
            if (Global.IsConnecting) return;
            string ratingUrl = string.IsNullOrWhiteSpace(Global.rating_link)
                ? ""
                : Global.rating_link;
            if (!string.IsNullOrWhiteSpace(ratingUrl))
            {
                PromptCooldown.Shared.DidShow(PromptKind.Rating, Global.LoggedUserId);
                BrowserWindow.OpenModal(ratingUrl, this, UiText.Get("rating_window_title"));
                return;
            }
            ShowRatingDialog();
        }

        private void net_test_button_Click(object sender, RoutedEventArgs e)
        {
            if (Global.IsConnecting) return;
            string netTestUrl = Global.net_test_url;
            if (!string.IsNullOrWhiteSpace(netTestUrl))
            {
                BrowserWindow.Open(netTestUrl, this);
            }
        }

        /// <summary>
        /// 测试网络按钮统一为“连接后显示”。
        /// </summary>
        public void UpdateNetTestButton()
        {
            string url = Global.net_test_url;
            bool connected = Global.IsConnect;
            if (string.IsNullOrWhiteSpace(url) || !connected)
            {
                net_test_button.Visibility = Visibility.Collapsed;
                return;
            }
            net_test_button.Visibility = Visibility.Visible;
            return;
        }

        /// <summary>
        /// Begin and End bracket the dialog through try/finally, so the cooldown is released even
        /// if the dialog throws; automatic prompts also require this window to be active.
        /// </summary>
        private void ShowRatingDialog(bool automatic = false)
        {
            var accountId = Global.LoggedUserId;
            if (!IsVisible || (automatic && !IsActive) || !PromptCooldown.Shared.Begin(PromptKind.Rating, accountId, automatic)) return;
            try { new RatingDialog { Owner = this }.ShowDialog(); }
            finally { PromptCooldown.Shared.End(PromptKind.Rating, accountId); }
        }

        /// <summary>
        /// Runs only when the rating flag is "True" and the cooldown allows it, then waits 1.5
        /// seconds before prompting.
        /// </summary>
        private void AutoShowRatingDialogIfNeeded()
        {
            if (!string.Equals(Global.rating, "True", StringComparison.OrdinalIgnoreCase)) return;
            var accountId = Global.LoggedUserId;
            if (!PromptCooldown.Shared.CanAutomaticallyShow(PromptKind.Rating, accountId)) return;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                // 只在当前账号仍已连接时才弹；显式点击评分按钮始终可弹。
                if (Global.IsConnect && Global.LoggedUserId == accountId) ShowRatingDialog(true);
            };
            timer.Start();
        }

        /// <summary>
        /// Waits out the attempt's time budget in slices, stopping early if the request is
        /// replaced, the round gives up the attempt, or the token is cancelled. The attempt fails
        /// as unreachable only if the same round still owns the same current request and it never
        /// became live.
        /// </summary>
        internal async void WatchConnectionAttempt(int requestId, ConnectionAttemptPolicy round)
        {
            try
            {
                while (Global.IsCurrentConnectRequest(requestId) && round.OwnsAttempt(requestId))
                {
                    int delay = round.RemainingMilliseconds(requestId);
                    if (delay <= 0) break;
                    await Task.Delay(delay, round.Token(requestId));
                }
            }
            catch (OperationCanceledException) { }
            if (ReferenceEquals(Global.ConnectionRound, round) && Global.IsCurrentConnectRequest(requestId) && round.OwnsAttempt(requestId) && !round.IsLive(requestId))
                FailConnectionAttempt(requestId, UiText.Get("connect_err_google_unreachable"), true);
        }

        /// <summary>
        /// Stops the core for the given request; the callback removes the system proxy and kills
        /// the core, each error ignored on its own.
        /// </summary>
        internal Task StopConnectionCoreAsync(int requestId)
            => Global.ConnectionCore.StopAsync(requestId, () =>
            {
                try { Proxy.RemoveProxy(); } catch { }
                try { v2Ray.KillV2ray(); } catch { }
            }, true);

        /// <summary>
        /// EndAttempt succeeds once per attempt, so a second failure report for the same request
        /// does nothing. The request is invalidated and the UI reset before the core stop is
        /// awaited. Afterwards, if the round or request changed, nothing more happens; otherwise
        /// the failed node is recorded and the next automatic server tried while budget remains,
        /// before the round is cancelled and the message shown.
        /// </summary>
        internal async void FailConnectionAttempt(int requestId, string message, bool allowNextNode = true)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => FailConnectionAttempt(requestId, message, allowNextNode)));
                return;
            }
            var round = Global.ConnectionRound;
            if (round != null && Global.IsCurrentConnectRequest(requestId) && round.EndAttempt(requestId))
            {
                int unreachableRequestId = Global.InvalidateConnectRequest(true);
                try { _activeConnectDialog?.CancelAsStale(); } catch { }
                _activeConnectDialog = null;
                _isConnectDialogOpen = false;
                v2rayuse.Checked = false;
                v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
                ShowDisconnectStatus();
                if (Global.FilteredListviewModel != null) Global.FilteredListviewModel.ConnectionStatus = ConnectionStatus.Disconnected;
                await StopConnectionCoreAsync(requestId);
                if (!ReferenceEquals(Global.ConnectionRound, round) || !Global.IsCurrentConnectRequest(unreachableRequestId)) return;
                {
                    int failedNodeId = round.ActualNode(requestId);
                    if (failedNodeId > 0) Global.AutoConnectTriedServerIds.Add(failedNodeId);
                    if (allowNextNode && failedNodeId > 0 && round.RoundRemainingMilliseconds > 0 && (Global.FilteredListviewModel?.TryNextAutoRegionServer() ?? false)) return;
                }
                round.Cancel();
                Global.FilteredListviewModel?.StopAutoRegionRetry();
                if (!string.IsNullOrWhiteSpace(message)) ClientFeedbackOverlay.Show(this, message, null);
            }
        }

        /// <summary>
        /// The old request id is captured before invalidation so the core stop targets the
        /// connection being torn down. The UI is reset without waiting for the stop, and a notice,
        /// if given, is shown in a message box afterwards.
        /// </summary>
        public void PerformForceDisconnect(string notice = null, bool preserveConnectionRound = false)
        {
            FileLogger.Log("VPN", "PerformForceDisconnect: notice=" + (notice ?? "(none)"));
            int connectedRequest = Global.ConnectRequestId;
            Global.InvalidateConnectRequest(preserveConnectionRound);
            try { _activeConnectDialog?.CancelAsStale(); } catch { }
            _activeConnectDialog = null;
            _isConnectDialogOpen = false;
            try { notifyIcon.Icon = Properties.Resources.V2RaySDisable; } catch { }
            v2rayuse.Checked = false;
            v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
            ConnectionAttemptPolicy.Observe(StopConnectionCoreAsync(connectedRequest));
            ShowDisconnectStatus();
            if (Global.FilteredListviewModel != null) Global.FilteredListviewModel.ConnectionStatus = ConnectionStatus.Disconnected;
            if (!string.IsNullOrEmpty(notice)) MessageBox.Show(notice, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Acts only when the server status is "yes"; the heartbeat failure count is reset before
        /// disconnecting.
        /// </summary>
        public void ForceDisconnect(String status, String notice)
        {
            if (status == "yes")
            {
                FileLogger.Log("VPN", "ForceDisconnect by server, notice=" + notice);
                Global.HeartbeatFailCount = 0;
                PerformForceDisconnect(notice);
            }
        }

        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            Global.ErrorWindow.Show();
            this.Close();
        }


        internal static String GetUUIDCommand() => DeviceIdentity.GetImei();


        
        
        
        
        /// <summary>
        /// The switch shows only when the routing files are ready; the saved mode is applied only
        /// then, with 1 meaning on and any other value off. Otherwise the mode is forced to 0. It
        /// can be toggled only while disconnected.
        /// </summary>
        private void InitRouterSwitch()
        {
            int savedRouting = (int)RegistryTools.GetSetting("Zalrilio 20.20.0", "RoutingMode", 1);
            bool apiAllows = string.Equals(Global.user_routing_show, "yes", StringComparison.OrdinalIgnoreCase);
            bool geoReady = GeoFileManager.ShouldShowRoutingToggle;
            bool canShow = geoReady;
            if (!canShow)
                Global.user_routing_mode = 0;
            else
                Global.user_routing_mode = savedRouting == 1 ? 1 : 0;
            if (canShow)
                routerSwitch.Visibility = Visibility.Visible;
            else
                routerSwitch.Visibility = Visibility.Collapsed;
            routerSwitch.IsChecked = Global.user_routing_mode == 1;
            routerSwitch.IsEnabled = !Global.IsConnect && !Global.IsConnecting;
            FileLogger.Log("UI", $"InitRouterSwitch: routing_show='{Global.user_routing_show}', apiAllows={apiAllows}, geoReady={geoReady}, canShow={canShow}, savedRouting={savedRouting}, mode={Global.user_routing_mode}, visible={routerSwitch.Visibility}, enabled={routerSwitch.IsEnabled}, isConnect={Global.IsConnect}, isConnecting={Global.IsConnecting}");
        }

        /// <summary>
        /// Shows the rating text from Global, or "4.6" when none is set.
        /// </summary>
        private void InitRatingButton()
        {
            // 星心显示 rating_num，与跳转链接无关
            string displayRating = string.IsNullOrWhiteSpace(Global.rating_num) ? "4.6" : Global.rating_num;
            rating_button.Visibility = Visibility.Visible;
            RatingValue.Text = displayRating;
        }

        public void UpdateInviteButton()
        {
            // 邀请入口常显
            BtnProxySharing.Visibility = Visibility.Visible;
        }

        internal LanProxyService ProxySharingService { get { return v2Ray.Sharing; } }

        /// <summary>
        /// Only one sharing window at a time: a second click activates the open one, and the field
        /// is cleared when the modal window closes.
        /// </summary>
        private void ProxySharing_Click(object sender, RoutedEventArgs e)
        {
            if (_sharingWindow != null) { _sharingWindow.Activate(); return; }
            _sharingWindow = new LanProxyWindow(v2Ray.Sharing) { Owner = this };
            try { _sharingWindow.ShowDialog(); } finally { _sharingWindow = null; }
        }

        /// <summary>
        /// Detaches the application-level handlers so the closed window is not kept alive by them,
        /// then releases LAN sharing and the tray icon.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            houseAdvertisement?.Dispose();
            CancelForegroundCheck();
            Application.Current.Activated -= OnForegroundActivated;
            Application.Current.Deactivated -= OnApplicationDeactivated;
            base.OnClosed(e);
            v2Ray.Sharing.Dispose();
            DisposeTrayIcon();
        }
    }
}
