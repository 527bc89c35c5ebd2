using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Renmenia.Globals;
using Renmenia.ViewModels;
using Renmenia.Views;
using Renmenia.Models;
using System.Windows;
using Newtonsoft.Json;

namespace Renmenia
{
    /// <summary>
    /// Process-wide settings and session state shared by every window. Apart from the
    /// connect-request counter, nothing here is synchronized.
    /// </summary>
    public static class Global
    {
        public const string Version = "20.7.1";
        public const string Version_code = "2071";
        public const string Source_pc = "pc_zalrilio";

        /// <summary>
        /// Result codes compared against LoginStatus. The register window reuses them for sign-up:
        /// ACCOUNT_INCORRECT means the name is taken, and PASSWORD_INCORRECT means a generic
        /// registration error.
        /// </summary>
        public const int LOGIN_SUCCESS = 201;
        public const int LOGIN_ACCOUNT_INCORRECT = 202;
        public const int LOGIN_PASSWORD_INCORRECT = 203;
        public const int LOGIN_EXPIRED = 204;
        public const int LOGIN_NETWORK_ERROR = 205;

        public static System.Windows.Threading.DispatcherTimer ForegroundCheckTimer = null;

        public const string SUPPORT_URL = "https://support.example";
        public const string HELP_URL = "https://support.example/portal/zh/newticket";

        public const string CONF_DIR_NAME = "Temp";
        public const string APP_NAME = "Zalrilio 20.7.1";
        public const string VPN_CONNECTION_NAME = "Zalrilio";

        public const string DEFAULT_API_LIST_ENC = "ik6+HvVI/EiABVOs7fN+5BE1drjpyBHPf68E/RQ9/ipRKVy79loPoRlODg6s+Q1PbOWmdmLHZDwCI5ZWC+XDk0SX87P3V16YxALqerZYilRBRGo60dWZZdakCjxXATwBp6q9aMGx/gMRwJAhLEg/RgMHrpuvSqyzVD4XcOosaRIBUqyBwXqUdSJT2Nb9az52MhUrHs1aoU1jbHD1irfk+KLUN3hVYq15xhAgO2IlrePYJwcJMhqnjIxqM3NIH/JIGvfVwQkzTRZPkJiw5sxt953Qgxfty/b5Yw3YMs0PyBZ7P5KqHVeYYiMpeksrDe21LHqsXAh2p6jF5D000VW6UFIKzfHKxZv+y8WvH3o2thI8yxJDnLvOUKyHW5g4EavKuTltsdGWpsdKN0k4/r/XRHHH1wf/rsaODk1vy6pz1UQim/mdhmX8eGljJ/+B7Lkr3fzRzVyvyD9w+DtJZplLvSxi4RjoimeQXH0HLG5g1/b8rxzwBojb/vcJJ0PG12dUFPrCJb2rrRg3N5gJgzEzEv8ZZHRt7WU/YNAHMTPJtLOxWirIB03SRrdMRgvoKOQg8IGR4cvwImfHXl1JG3se4TgiQz4eDy7pixqQjAlVq3MluY85zPTEiSn8d3OClTBi7bdLbE40M2xq0AsTJV6bBmqxU851m2bwkSZBnE+Hgj68pPk8GOQmoXosGYGFR4GMAa6UX8VhtNcC0D1RzunH2uOm8cFjvoovOXZJ6DquHg/1L0IHJWlsLtEpWlEum3bUyEkb5qwBtOf34W+viOKlVdmeSabSqbdwa1G9IXuM7OY=";
        public const string PROTOCOL_V2RAY = "V2Ray";
        public const string CONF_AUTH_FILE_NAME = "auth.txt";

        public const string DEFAULT_FALLBACK_API_URL = "https://api.example";

        public const string APP_HELP_URL = "https://api.example/t/ask";
        public const string URL_FORGOT_PASSWORD = "https://api.example/t/ask";
        public const string URL_SUPPORT = "https://api.example/t/ask";

        /// <summary>
        /// Window ids stored in CURRENT_WINDOW, which defaults to MAIN_WIN.
        /// </summary>
        public const int MAIN_WIN     = 0;
        public const int SETTING_WIN  = 1;
        public const int SUBSCR_WIN   = 2;
        public const int RECORD_WIN   = 3;
        public const int LOGIN_WIN    = 4;

        public static String IMEI { get; set; }
        public static string RECHARGE_URL { get; set; }
        public static string QIANDAO_URL { get; set; }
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
        public static string ExpiredDate { get; set; }
        public static string LoggedUserPort { get; set; }
        public static string LoggedUserId { get; set; }
        public static int UserLevel { get; set; }
        public static string VpnUsername { get; set; }
        public static string VpnPassword { get; set; }
        public static string V2rayConfig { get; set; }
        public static string LoggedUUID { get; set; }
        public static string Notice { get; set; }
        public static string Update { get; set; }
        public static string Update_text { get; set; }
        public static string Update_url { get; set; }
        public static string V2rayConfigDeniedNotice { get; set; } = "";
        public static bool LoginWindowStatus { get; set; } = false;
        public static string TempPath {
            get
            {
                // Built from the current working directory, not the executable's folder, so it
                // changes if the working directory changes. For example, "C:\App" gives
                // "C:\App\Temp".
                return Directory.GetCurrentDirectory() + "\\" + CONF_DIR_NAME;
            }
        }

        /// <summary>
        /// Starts at 0, so before any request exists no token is current. Begin and Invalidate both
        /// advance it, and each advance makes every earlier token stale.
        /// </summary>
        private static int _connectRequestId = 0;
        public static int ConnectRequestId => _connectRequestId;

        /// <summary>
        /// Atomically allocates a new connect-request token.
        /// </summary>
        public static int BeginConnectRequest()
        {
            // Interlocked gives concurrent callers distinct tokens.
            return System.Threading.Interlocked.Increment(ref _connectRequestId);
        }

        /// <summary>
        /// Invalidates the current connect request by advancing the token.
        /// Returns the new token.
        /// </summary>
        public static int InvalidateConnectRequest()
        {
            // Same increment as BeginConnectRequest, so the token a caller still holds stops
            // matching.
            return System.Threading.Interlocked.Increment(ref _connectRequestId);
        }

        /// <summary>
        /// True when <paramref name="requestId"/> matches the most recently
        /// allocated connect request.
        /// </summary>
        public static bool IsCurrentConnectRequest(int requestId)
        {
            // A default 0 never matches. After int.MaxValue the counter wraps to negative values,
            // which this check also rejects.
            return requestId > 0 && requestId == _connectRequestId;
        }

        public static string APP_API_URL { get; set; }

        // Returns true when the host of the given URL is an IPv4 address.
        public static bool IsIpApiUrl(string url)
        {
            // Null, empty or whitespace input is never an IP.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            string trimmed = url.Trim();
            string host;

            try
            {
                // Wrap in scheme so System.Uri can parse "10.1.1.1:8080"
                Uri u = new Uri(trimmed.Contains("://") ? trimmed : "https://" + trimmed);
                host = u.Host;
            }
            catch
            {
                host = trimmed.Replace("http://", "").Replace("https://", "")
                              .Split(':')[0].Split('/')[0];
            }

            string[] parts = host.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            for (int i = 0; i < 4; i++)
            {
                int n;
                if (!int.TryParse(parts[i], out n) || n < 0 || n > 255)
                {
                    return false;
                }
            }

            return true;
        }

        public static int CURRENT_WINDOW { get; set; } = MAIN_WIN;

        public static string user_routing_show = "no";
        public static int user_routing_mode = 0;

        public static string rating = "";
        public static string rating_show = "yes";
        public static string rating_num = "4.8";
        public static string rating_link = "https://rating.example/rs-ext/pages/rating.php";
        public static string net_test_url = "";
        public static string ShowInvite = "0";
        public static List<LocationData> Locations = new List<LocationData>();
        public static bool IsServerRefresh = false;
        public static volatile bool IsServerListLoading = false;
        public static bool IsConnectingInConnectedStatus = false;
        public static List<ProductData> ProductList = new List<ProductData>();
        public static string VPN_PROTOCOL = "V2Ray";

        public static ArrayList apiURLList = new ArrayList {
            "http://203.0.113.1:3306",
            "http://203.0.113.2:3306",
            "http://203.0.113.3:3306",
            "http://203.0.113.4:3306",
            "http://203.0.113.5:3306",
            "http://203.0.113.6:3306",
            "http://203.0.113.7:3306",
            "http://203.0.113.8:3306",
            "http://203.0.113.9:3306",
        };

        public static ArrayList apiFallbackURLList = new ArrayList {
            "https://api.example",
        };

        public static bool IsTest = false;
        public static FilteredListViewModel FilteredListviewModel { get; set; }

        public static readonly object isNotCallAPILock = new object();
        public static bool isNotCallAPI = true;
        public static int apiFailedCount = 0;
        public static bool IsAPIFallbackPhase = false;

        public static LocationData ServerLocation
        {
            get
            {
                return _ServerLocation;
            }
            set
            {
                _ServerLocation = value;
            }
        }

        private static LocationData _ServerLocation;

        public static List<string> DNS;
        public static string Domain;

        public static string LoggedInUser { get; set; }
        public static string LoggedShowInUser { get; set; }
        public static string LocalIPAddress { get; set; }
        public static string Password { get; set; }

        public static string ConnectUserName { get; set; }
        public static string ConnectPassword { get; set; }

        [DllImport("User32", EntryPoint = "ShowWindow")]
        static extern int ShowWindow(int hwnd, int nCmdShow);

        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr handle);

        internal static void SetForeground()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                // Every running process whose name equals APP_NAME is brought forward, not just
                // this one.
                if (p.ProcessName.CompareTo(Global.APP_NAME) == 0)  //comparer the name
                {
                    IntPtr handle = p.MainWindowHandle;
                    SetForegroundWindow(handle);
                }
            }
        }

        internal static void CheckAndSetForeground()
        {
            RegistryKey HKML = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion", true);
            // The value must be a DWORD, because any other type makes the int cast throw.
            // Resetting it to 0 first means each request shows the window only once.
            if (HKML.GetValue(@"Show") != null && (int)HKML.GetValue(@"Show") == 1)
            {
                HKML.SetValue(@"Show", 0);

                ShowMainWindow();
            }
        }

        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        internal static void ShowMainWindow()
        {
            // Whichever window last set Application.Current.MainWindow is shown. The register
            // window sets itself there.
            Application.Current.MainWindow.Show();
            SetForeground();
        }

        public static List<RecordData> RecordsData { get; set; }

        public static LocationDB LocationDB { get; set; }
        public static string SubscriptionType { get; internal set; }
        public static string SubscriptionStatement { get; internal set; }
        public static bool AccountInactive { get; internal set; }

        public static bool IsLogout = false;
        public static bool IsConnect = false;

        public static bool IsFromSetting = false;
        public static Boolean IsConnecting = false;
        public static Boolean IsSubScriptionCancelled = false;

        public static string AutoConnectRegionKey = null;
        /// <summary>
        /// A HashSet, so a server id added twice is stored once.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<int> AutoConnectTriedServerIds = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// 10,000,000 ticks of 100 ns each is one second.
        /// </summary>
        public static long IntervalTicks = 10000000;

        public static long VPNConnectCheckIntervalSec = 1;
        /// <summary>
        /// Limit is in seconds, not ticks.
        /// </summary>
        public const int VPN_CONNECT_LIMIT_TIME = 40; //seconds
        public static int HeartbeatFailCount = 0;

        public static string GetTitle()
        {
            return Global.APP_NAME;
        }

        /// <summary>
        /// The windows assign these references themselves; the register window does so in its
        /// constructor. Nothing here clears a reference when its window closes.
        /// </summary>
        public static SplashWindow SplashWindow { get; internal set; }
        public static LoginWindow LoginWindow { get; internal set; }
        public static RegisterWindow RegisterWindow { get; internal set; }
        public static ErrorWindow ErrorWindow { get; internal set; }
        public static MainWindow ConnectWindow { get; internal set; }
        public static ProfileWindow ProfileWindow { get; internal set; }
        public static RecordWindow RecordWindow { get; internal set; }
        public static SubscriptionWindow SubscrWindow { get; internal set; }
        public static NotifyIconViewModel NotifyIconViewModel { get; internal set; }
    }
}
