/*
 * Holds the client's process-wide state as static members. These include the login result codes,
 * window identifiers, API endpoint lists, the signed-in user's session, subscription and server
 * data, and references to every open window. Other classes read and write these fields directly.
 * Connect requests are numbered with an Interlocked counter. BeginConnectRequest starts or
 * continues a ConnectionAttemptPolicy round and registers the new ID with it. It then either lets
 * the main window watch that ID or cancels the round and shows the disconnected state. Callbacks
 * check IsLiveConnectRequest so that results from superseded requests are dropped.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using Renmenia.ViewModels;
using Renmenia.Models;
using Renmenia.Views;
using Point = System.Windows.Point;

namespace Renmenia
{
    public static class Global
    {
        public const string Version = "20.20.0";
        public const string Version_code = "2500";
        public const string LegacySettingsKey = "Zalrilio 20.7.1";
        public const string Source_pc = "pc_zalrilio";

        /// <summary>
        /// Values compared against LoginStatus. RegisterWindow.CheckLogin opens the main window for
        /// both 201 and 204, and reads 202 and 203 as account and password failures.
        /// </summary>
        public const int LOGIN_SUCCESS = 201;
        public const int LOGIN_ACCOUNT_INCORRECT = 202;
        public const int LOGIN_PASSWORD_INCORRECT = 203;
        public const int LOGIN_EXPIRED = 204;
        public const int LOGIN_NETWORK_ERROR = 205;
        public const int LOGIN_AUTH_REQUIRED = 206;

        public static System.Windows.Threading.DispatcherTimer ForegroundCheckTimer;

        public const int MAIN_WIN = 0;
        public const int SETTING_WIN = 1;
        public const int SUBSCR_WIN = 2;
        public const int RECORD_WIN = 3;
        public const int LOGIN_WIN = 4;

        public const string SUPPORT_URL = "https://support.example";
        public const string HELP_URL = "https://support.example/portal/zh/newticket";
        /// <summary>
        /// Appended to the current working directory by TempPath.
        /// </summary>
        public const string CONF_DIR_NAME = "Temp";
        /// <summary>
        /// Follows Version, giving "Zalrilio 20.20.0". SetForeground matches process names against
        /// it, and ProcessName has no ".exe", so only an executable named exactly that matches.
        /// </summary>
        public const string APP_NAME = @"Zalrilio " + Global.Version;
        public const string VPN_CONNECTION_NAME = "Zalrilio";
        public const string GOOGLE_DESKTOP_CLIENT_ID = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        public const string DEFAULT_API_LIST_ENC = "K96r+MmncEWxRXll5ycZqxtvVF6R0jk6VwlqekTg0GenHrdieI2vDSkdhKyB2gXwzZlVEWgoleB6jetWZtJ4Pl+4JcuEEBw41KQ+22EOm/Ka244y10GuR5SuQVcxsfKoI3Gl/xGcxgwAMMviKqvca0mQoyYWn7xumnBVDo8lx7XxRLgBKMHmt3O9TCdtXr0V6CIZmiRWxuc7vSnMv28z+8ytAaEm+1Q6PAYkCM+Rt2hbKxonPj3yhl/B8a6y2PIgmFnsZpz1U+ZJf2+rHr2IyMcttLyQtk2f38K15CnI3RIFb9XJr+VdaUxHGzcnh+GxJe9zndLBPh3qKO5UGcYgeJFsdrkSsJyUd1B0WMh5E7vRTF7qin2Zb9UR5XRKLPpx9p++dvlw5NN6TpBtYuCUNxk1oPrMBEFvRbtCn4mQeNesD3ZC0vT2UkZ8RQmeydjOrC+PRXCdUsBTa4/om9sC6ZuOege74tQkQ/85+RKL2R+eT/SiBclmAGnB87yiaAEGm0vYXuyxvi+cCZSSBJlA8NrvoxK2fg1u5BNW+ubWSyE99nFt2N5ufftsPoMMn5QhQ/BgMW+ViHrV5PSJ0H08D5YL5mg7ONrJC43JNoivoJ+Vjg/f4bdP5aFZa8D0EHyt6IEsq4fDenTeze2w7Mx8k5rWgCJ4+2HGAlAmLT/+NGCvDjO5fN8JBw1LWHCwzAsq8ZHd2GnBator1h01HQNwOU3r5L4DuxJ+HhtZnm9qOkdVFDUoAmHNgdJNkdOQCJretUVM3GFpRhYEeaz/XqiWaFN6ek4RhUZ6nZ/RHdzvt4Tkfv679nysl9oyqdnUUttwW5Y2Bs0Decf8igopv+MKGZ0xfnxOXzCToM3zV7Avo8QPQE8aitiewhqUHDI2LjFMPi0yfG+F9QYBinLFwIFHafazunmMg9B/L2PBqnEhkWPc2WpqCASsSDDUUNqeapo8NDVoWppQTlEcdXwUNNYwz+eO0xOmNBuMSyY+miknlhk=";
        public const string APP_HELP_URL = "https://links.example/t/ask";
        public const string URL_FORGOT_PASSWORD = "https://links.example/t/ask";
        public const string URL_SUPPORT = "https://links.example/t/ask";
        public const string PROTOCOL_V2RAY = "V2Ray";

        public const string CONF_AUTH_FILE_NAME = "auth.txt";

        public static bool PlusReturnToHome = false;


        public const string DEFAULT_FALLBACK_API_URL = "https://links.example";

        // Fallback ordered list
        public static System.Collections.ArrayList apiURLList = new System.Collections.ArrayList
        {
            "http://203.0.113.1:3306", "http://203.0.113.2:3306", "http://203.0.113.3:3306", "http://203.0.113.4:3306", "http://203.0.113.5:3306",
            "http://203.0.113.6:3306", "http://203.0.113.7:3306", "http://203.0.113.8:3306", "http://203.0.113.9:3306", "http://203.0.113.10:3306",
            "http://203.0.113.11:3306", "http://203.0.113.12:3306", "http://203.0.113.13:3306", "http://203.0.113.14:3306", "http://203.0.113.15:3306",
            "http://203.0.113.16:3306", "http://203.0.113.17:3306", "http://203.0.113.18:3306", "http://203.0.113.19:3306", "http://203.0.113.20:3306",
            "http://203.0.113.21:3306", "http://203.0.113.22:3306", "http://203.0.113.23:3306", "http://203.0.113.24:3306", "http://203.0.113.25:3306",
            "http://203.0.113.26:3306", "http://203.0.113.27:3306", "http://203.0.113.28:3306", "http://203.0.113.29:3306", "http://203.0.113.30:3306",
            "http://203.0.113.31:3306", "http://203.0.113.32:3306"
        };


        /// <summary>
        /// Holds one entry, the same value as DEFAULT_FALLBACK_API_URL.
        /// </summary>
        public static System.Collections.ArrayList apiFallbackURLList = new System.Collections.ArrayList
        {
            "https://links.example"
        };

        /// <summary>
        /// Has no initializer, so it stays null until something assigns it.
        /// </summary>
        public static string APP_API_URL { get; set; }

        public static List<string> DNS;

        public static string Domain;

        /// <summary>
        /// Returns true only when the host part of the text is a dotted IPv4 address. That means
        /// exactly four dot-separated parts, each parsing as an int from 0 to 255. A host name with
        /// two labels fails the count check. Four numeric parts with 256 in any of them fail the
        /// range check. Null, empty or whitespace input returns false before any parsing.
        /// </summary>
        public static bool IsIpApiUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            string host = url.Trim();
            try
            {
                var uri = new Uri(host.Contains("://") ? host : "https://" + host);
                host = uri.Host;
            }
            catch
            {
                // Used when Uri throws. It strips the scheme by hand, then cuts at the first ':'
                // and then the first '/', which leaves the same host-only form as the Uri path.
                host = host.Replace("http://", "").Replace("https://", "").Split(':')[0].Split('/')[0];
            }

            // Only the dotted four-part form passes, so IPv6 hosts and names with any other number
            // of labels return false.
            string[] parts = host.Split('.');
            if (parts.Length != 4)
                return false;
            foreach (string part in parts)
            {
                if (!int.TryParse(part, out int octet) || octet < 0 || octet > 255)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Has the same int type as the MAIN_WIN to LOGIN_WIN identifiers above.
        /// </summary>
        public static int CURRENT_WINDOW { get; set; }

        //Whether this login is test credentials
        public static bool IsTest = false;

        // Config dir
        public static string TempPath
        {
            get
            {
                // Rebuilt on every read from the current working directory, so a change of working
                // directory moves the config folder. The separator is a literal backslash.
                return System.IO.Directory.GetCurrentDirectory() + "\\" + CONF_DIR_NAME;
            }
        }

        /// <summary>
        /// Backing field for ServerLocation. The setter stores whatever it is given, null included.
        /// </summary>
        private static LocationData _ServerLocation = null;

        /// <summary>
        /// RegisterWindow sets isNotCallAPI to true and apiFailedCount to 0 before each register or
        /// login call, so every attempt starts with a fresh count.
        /// </summary>
        public static bool isNotCallAPI = true;
        public static readonly object isNotCallAPILock = new object();
        public static int apiFailedCount = 0;
        public static bool IsAPIFallbackPhase = false;

        // Tracks consecutive heartbeat failures; logout only after repeated failures
        public static int HeartbeatFailCount = 0;

        /// <summary>
        /// Yes/no style flags here and below are held as strings ("no", "yes", "0") rather than
        /// bools.
        /// </summary>
        public static string user_routing_show = "no";

        public static int user_routing_mode = 0;

        public static string rating = "";
        public static string rating_show = "yes";

        public static string rating_num = "4.8";
        public static string rating_link = "https://app.example/rs-ext/pages/rating.php";

        public static string net_test_url = "";

        public static string IMEI { get; set; }

        public static string RECHARGE_URL { get; set; }

        public static string QIANDAO_URL { get; set; }

        public static string ShowInvite = "0";

        public static string SHARE_URL { get; set; }

        public static string SHARE_RAW { get; set; }
        public static string SHARE_TEXT { get; set; }
        public static string SHARE_TITLE { get; set; }
        public static string SHARE_DESC { get; set; }

        public static string RATING_URL { get; set; }
        public static string UPDATE_URL { get; set; }
        public static string AGENT_URL { get; set; }

        public static string IMAGE_URL { get; set; }

        public static string IMAGE_LINK { get; set; }

        public static int LINK_TIME { get; set; }

        public static DateTime EXPIRE_TIME { get; set; }

        public static string NOTICE_TEXT { get; set; }

        public static int LoginStatus { get; set; }

        public static string AuthFailureMessage { get; set; }

        /// <summary>
        /// Starts empty rather than null, as ProductList does, so it can be enumerated before any
        /// server list has loaded.
        /// </summary>
        public static List<LocationData> Locations = new List<LocationData>();

        public static bool IsServerRefresh = false;

        /// <summary>
        /// True while UpdateLocationlist is awaiting its HTTP request.  Timers
        /// that trigger UpdateLocationlist from the UI thread check this flag to
        /// avoid re-firing before the previous callback has written Locations.
        /// </summary>
        public static volatile bool IsServerListLoading = false;

        public static bool IsConnectingInConnectedStatus = false;

        public static string ExpiredDate { get; set; }

        public static string LoggedUserPort { get; set; }

        public static string LoggedUserId { get; set; }

        public static int UserLevel { get; set; }
        public static string VpnUsername { get; set; }
        public static string VpnPassword { get; set; }
        public static string V2rayConfig { get; set; }
        /// <summary>
        /// Starts as an empty string, unlike the neighbouring strings, which start null.
        /// </summary>
        public static string V2rayConfigDeniedNotice { get; set; } = "";
        public static string LoggedUUID { get; set; }

        public static string Notice { get; set; }

        public static string Update { get; set; }

        public static string Update_text { get; set; }

        public static string Update_url { get; set; }

        public static string Update_button_text { get; set; }

        public static List<ProductData> ProductList = new List<ProductData>();

        public static bool LoginWindowStatus { get; set; }

        /// <summary>
        /// Defaults to the V2Ray protocol constant.
        /// </summary>
        public static string VPN_PROTOCOL = Global.PROTOCOL_V2RAY;

        public static bool IsFromSetting = false;

        public static bool IsLogout = false;

        public static bool IsConnect = false;
        public static bool IsConnecting = false;
        
        // Monotonically tracks each connect button press.  Captured by the
        // callbacks on connect/disconnect so that a stale callback from an earlier
        // request cannot overwrite UI state set by a more recent request.
        private static int _connectRequestId = 0;

        /// <summary>
        /// Read-only view of the request counter. Within this class only BeginConnectRequest and
        /// InvalidateConnectRequest change it, and both use Interlocked.Increment.
        /// </summary>
        public static int ConnectRequestId
        {
            get { return _connectRequestId; }
        }

        /// <summary>
        /// Owns the single live connect request, its watcher, and cancellable
        /// backend waits.
        /// </summary>
        internal static readonly Globals.ConnectionCoreScheduler ConnectionCore =
            new Globals.ConnectionCoreScheduler();

        /// <summary>
        /// AUTO entry-region key (e.g. "thailand" / "philippines") threaded
        /// through every AutoServerConnect leg for the user's whole connect, so
        /// a dead incumbent is replaced by another server in the same country
        /// instead of failing over to a remote one. null = header Auto.
        /// </summary>
        public static string AutoConnectRegionKey = null;

        /// <summary>
        /// Servers already tried during the current consecutive-failure chain,
        /// so fallback never re-picks the same just-failed server back-to-back.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<int> AutoConnectTriedServerIds =
            new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Cancels any existing round before replacing it, so the round this class holds is the
        /// only one it leaves uncancelled. The automatic flag and scope are passed to the policy
        /// unchanged.
        /// </summary>
        internal static void StartConnectionRound(bool automatic, string scope)
        {
            ConnectionRound?.Cancel();
            ConnectionRound = new Globals.ConnectionAttemptPolicy(automatic, scope);
        }

        /// <summary>
        /// The setter is private, so only StartConnectionRound replaces the round. It is null until
        /// the first round starts.
        /// </summary>
        internal static Globals.ConnectionAttemptPolicy ConnectionRound { get; private set; }

        /// <summary>
        /// Allocates a new connect-request ID, invalidating any in-flight callbacks
        /// from prior requests.  Returns the new ID to be captured by the caller.
        /// </summary>
        public static int BeginConnectRequest(bool continueRound = false)
        {
            // A fresh manual round (automatic false, scope null) is started unless the caller asks
            // to continue and a round already exists. A first call with continueRound true
            // therefore still creates one.
            if (!continueRound || ConnectionRound == null)
                StartConnectionRound(automatic: false, scope: null);
            // The counter is bumped after the round is settled. Any ID captured earlier stops
            // matching: if callbacks hold 4 and this returns 5, the 4 fails
            // IsCurrentConnectRequest.
            int requestId = System.Threading.Interlocked.Increment(ref _connectRequestId);
            // BeginAttempt receives the new ID and the selected server's Location_Id, or 0 when no
            // server is selected. If it refuses, the round is cancelled and both the window and
            // the list view model are put in the disconnected state. Otherwise the main window
            // watches the attempt.
            if (ConnectionRound.BeginAttempt(requestId, ServerLocation?.Location_Id ?? 0))
                ConnectWindow?.WatchConnectionAttempt(requestId, ConnectionRound);
            else
            {
                ConnectionRound.Cancel();
                ConnectWindow?.ShowDisconnectStatus();
                if (FilteredListviewModel != null)
                    FilteredListviewModel.ConnectionStatus = ConnectionStatus.Disconnected;
            }
            // The new ID is returned whether or not the attempt was accepted.
            return requestId;
        }

        /// <summary>
        /// Invalidates the current connect request without starting a new one.
        /// Used by the Cancel buttons to kill any pending callback from the aborted request.
        /// </summary>
        public static int InvalidateConnectRequest(bool preserveRound = false)
        {
            // With preserveRound the round is left running, so a later
            // BeginConnectRequest(continueRound: true) can go on with it. Earlier callbacks still
            // become stale because the counter moves.
            if (!preserveRound)
                ConnectionRound?.Cancel();
            return System.Threading.Interlocked.Increment(ref _connectRequestId);
        }

        /// <summary>True only while requestId remains the live attempt.</summary>
        internal static bool IsLiveConnectRequest(int requestId)
        {
            // Both conditions are required: the ID must be the latest counter value, and the
            // current round must report it as live. A null round gives false.
            return IsCurrentConnectRequest(requestId)
                && (ConnectionRound?.IsLive(requestId) ?? false);
        }

        public static bool IsCurrentConnectRequest(int requestId)
        {
            // Rejects 0 and negatives. Before any request the counter is 0, so a
            // default-initialised ID never counts as current.
            return requestId > 0 &&
                   requestId == _connectRequestId;
        }

        public static LocationData ServerLocation
        {
            get { return _ServerLocation; }
            set
            {
                _ServerLocation = value;
            }
        }

        public static string LoggedInUser { get; set; }

        public static string LoggedShowInUser { get; set; }

        public static string LocalIPAddress { get; set; }

        public static string Password { get; set; }

        public static bool AuthenticatedGuest { get; set; }

        public static string ConnectUserName { get; set; }
        public static string ConnectPassword { get; set; }
     
        /// <summary>
        /// Walks every running process and calls SetForegroundWindow on each one whose name
        /// compares equal to APP_NAME. CompareTo is a culture-sensitive comparison in which 0 means
        /// equal.
        /// </summary>
        internal static void SetForeground()
        {
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.CompareTo(APP_NAME) == 0)
                {
                    SetForegroundWindow(process.MainWindowHandle);
                }
            }
        }

        [DllImport("User32", EntryPoint = "ShowWindow")]
        private static extern int ShowWindow(int hwnd, int nCmdShow);
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(System.IntPtr handle);

        /// <summary>
        /// The key is opened writable because a "Show" value of 1 is consumed. It is reset to 0
        /// before the main window is shown, so each time the value is set to 1 the window is shown
        /// only once.
        /// </summary>
        internal static void CheckAndSetForeground()
        {
            using RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion", true);
            if (rkey.GetValue("Show") != null)
            {
                int showFlag = (int)rkey.GetValue("Show");
                if (showFlag == 1)
                {
                    rkey.SetValue("Show", 0);
                    ShowMainWindow();
                }
            }
        }

        internal static void ShowMainWindow()
        {
            // Shows whichever window is currently Application.Current.MainWindow. RegisterWindow's
            // constructor sets itself as that window, and then brings the process window forward
            // by name.
            Application.Current.MainWindow.Show();
            SetForeground();
        }

        public static List<RecordData> RecordsData { get; set; }


        public static LocationDB LocationDB { get; set; } = null;
        public static FilteredListViewModel FilteredListviewModel { get; set; }

        public static string SubscriptionType { get; internal set; }
        public static string SubscriptionStatement { get; internal set; }

        public static bool IsSubScriptionCancelled = false;
        public static bool AccountInactive { get; internal set; } = false;

        /// <summary>
        /// Returns the connection name. RegisterWindow uses it as its window title.
        /// </summary>
        public static string GetTitle()
        {
            return VPN_CONNECTION_NAME;
        }

        /// <summary>
        /// These references are set by the windows themselves. RegisterWindow sets RegisterWindow
        /// in its constructor, ConnectWindow and ProfileWindow in GoToMain, LoginWindow when
        /// opening login, and ErrorWindow in goErrorWindow.
        /// </summary>
        public static SplashWindow SplashWindow { get; internal set; } = null;
        public static LoginWindow LoginWindow { get; internal set; } = null;
        public static RegisterWindow RegisterWindow { get; internal set; } = null;
        public static Renmenia.Views.ErrorWindow ErrorWindow { get; internal set; } = null;

        public static MainWindow ConnectWindow { get; internal set; } = null;

        public static ProfileWindow ProfileWindow { get; internal set; } = null;

        public static Renmenia.Views.RecordWindow RecordWindow { get; internal set; } = null;
        public static Renmenia.Views.SubscriptionWindow SubscrWindow { get; internal set; } = null;
        public const int VPN_CONNECT_LIMIT_TIME = 40;
        /// <summary>
        /// TicksPerSecond is 10,000,000, so this is 100,000,000 ticks, which is ten seconds.
        /// </summary>
        public static long IntervalTicks = TimeSpan.TicksPerSecond * 10;
        /// <summary>
        /// 连接 VPN 过程中的轮询间隔（秒）。
        /// </summary>
        public static long VPNConnectCheckIntervalSec = 1;
    }
}
