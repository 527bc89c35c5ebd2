/*
 * Runs the startup splash: the constructor clears the system proxy and starts a public-IP warm-up,
 * then the Loaded handler queues a single API discovery pass. Discovery reads the stored encrypted
 * API list on a worker thread with a five-second limit, splits its entries into IP-style race URLs
 * and domain fallback URLs in the shared Global lists, and races every IP URL through
 * Globals.Communication. When no IP URL exists, a one-time emergency recovery downloads a
 * checksummed list, saves it, rebuilds the lists and races again, falling back to the domain race
 * or a final failure message. Status text is localised from the installed OS language, and
 * GoToLogin or goErrorWindow hand control to the next window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renmenia.Views;
using Zalrilio.proxy;
using System.IO;

using System.Runtime.CompilerServices;
using FontAwesome.WPF;
using System.Security.Cryptography;

using System.Windows.Interop;


using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Markup;


namespace Renmenia
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// In-memory remember-me flag, set by Click_Check and cleared by Click_Uncheck.
        /// </summary>
        private bool IsRemember = false;
        /// <summary>
        /// Order matters: the proxy is removed and the IP warm-up started before Loaded is hooked,
        /// so both come before any API request that discovery makes.
        /// </summary>
        public SplashWindow()
        {
            Globals.FileLogger.Log("Startup", "SP00 SplashWindow ctor entered");
            InitializeComponent();
            Globals.FileLogger.Log("Startup", "SP01 SplashWindow InitializeComponent completed");
            // Making the splash the application's MainWindow and storing it in Global.SplashWindow
            // lets other code reach this instance, for example to call GoToLogin or
            // BeginEmergencyApiRecovery.
            Application.Current.MainWindow = this;
            Global.SplashWindow = this;
            Globals.FileLogger.Log("Startup", "SP02 SplashWindow globals assigned");
            SysProxy resetProxy = new SysProxy();
            Globals.FileLogger.Log("Startup", "SP03 SplashWindow RemoveProxy begin");
            resetProxy.RemoveProxy();
            Globals.FileLogger.Log("Startup", "SP04 SplashWindow RemoveProxy end");

            tbVersion.Text = "Version 20.7.1";

            Title = Global.GetTitle();
            Globals.FileLogger.Log("Startup", "SP05 SplashWindow title/version set");

            Globals.FileLogger.Log("Startup", "SP06 IPHelper.WarmUpPublicIP begin");
            // Called synchronously in the constructor; the window is not shown until this returns.
            Globals.IPHelper.WarmUpPublicIP();
            Globals.FileLogger.Log("Startup", "SP07 IPHelper.WarmUpPublicIP returned");

            // Discovery starts from Loaded rather than the constructor so the window exists before
            // any status text is written to it.
            Loaded += SplashWindow_Loaded;
            Globals.FileLogger.Log("Startup", "SP08 SplashWindow ctor finished");
        }

        /// <summary>
        /// Guards the Loaded handler, since a WPF Loaded event can fire more than once for the same
        /// window.
        /// </summary>
        private bool hasStartedApiDiscovery = false;
        /// <summary>
        /// Allows one emergency download per window; a second call to BeginEmergencyApiRecovery
        /// goes straight to the final failure message.
        /// </summary>
        private bool hasTriedEmergencyApiList = false;
        private const string EmergencyApiListUrl = "https://emergency-list.example/api_list.json";
        private const string EmergencySupportEmail = "support@app-help.example";
        private const bool EmergencyApiBlindTest = false;

        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Globals.FileLogger.Log("Startup", "SP09 SplashWindow Loaded entered, hasStartedApiDiscovery=" + hasStartedApiDiscovery);
            if (hasStartedApiDiscovery)
            {
                return;
            }

            hasStartedApiDiscovery = true;
            // Background priority lets the splash render before discovery begins; the method is
            // queued, not called inline.
            Dispatcher.BeginInvoke((Action)StartApiDiscoveryAsync, System.Windows.Threading.DispatcherPriority.Background);
            Globals.FileLogger.Log("Startup", "SP10 StartApiDiscoveryAsync queued");
        }

        /// <summary>
        /// async void, so the catch below is what keeps a failure from escaping unhandled; either
        /// path ends in StartStartupApiRace, which uses whatever Global lists hold at that point.
        /// </summary>
        private async void StartApiDiscoveryAsync()
        {
            Globals.FileLogger.Log("App", "SplashWindow: starting API discovery");
            Globals.FileLogger.Log("Startup", "SP11 StartApiDiscoveryAsync entered");
            try
            {
                string text = await LoadApiListWithTimeoutAsync();
                Globals.FileLogger.Log("Startup", "SP12 LoadApiListWithTimeoutAsync returned len=" + (text == null ? -1 : text.Length));
                // A null result from a timeout or a failed read makes BuildApiUrlList return early
                // and leaves the Global lists unchanged.
                BuildApiUrlList(text);
                Globals.FileLogger.Log("Startup", "SP13 BuildApiUrlList completed ip=" + Global.apiURLList.Count + ", fallback=" + Global.apiFallbackURLList.Count);
                StartStartupApiRace();
                Globals.FileLogger.Log("Startup", "SP14 StartStartupApiRace returned");
            }
            catch (Exception ex)
            {
                Globals.FileLogger.Error("App", "SplashWindow API discovery failed", ex);
                StartStartupApiRace();
            }
        }

        /// <summary>
        /// Returns the decoded list JSON, or null when the worker has not finished within five
        /// seconds; an exception thrown by the worker is rethrown by the final await.
        /// </summary>
        private async Task<string> LoadApiListWithTimeoutAsync()
        {
            Globals.FileLogger.Log("Startup", "SP20 LoadApiListWithTimeoutAsync begin");
            // The read runs on a thread-pool thread so a slow registry or decode step cannot block
            // the UI thread.
            Task<string> loadTask = Task.Run(delegate
            {
                Globals.FileLogger.Log("API", "Startup api_list load: begin");
                Globals.Communication.EnsureApiListInitialized();
                Globals.FileLogger.Log("API", "Startup api_list load: ensured registry value");
                string result = ReadApiListAndDecrypt();
                Globals.FileLogger.Log("API", "Startup api_list load: read/decrypt finished");
                return result;
            });
            // On timeout the load task keeps running and its result is simply dropped; nothing
            // cancels it.
            Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(5.0));
            Task firstCompleted = await Task.WhenAny(loadTask, timeoutTask);
            if (firstCompleted != loadTask)
            {
                Globals.FileLogger.Log("API", "Startup api_list load timed out; using built-in static API list.");
                Globals.FileLogger.Log("Startup", "SP21 LoadApiListWithTimeoutAsync timeout");
                return null;
            }

            Globals.FileLogger.Log("Startup", "SP22 LoadApiListWithTimeoutAsync completed before timeout");
            // The task has already completed here, so this await returns without waiting.
            return await loadTask;
        }

        /// <summary>
        /// Starts one GetMainURLs request per IP-style URL, in list order; the second argument is
        /// passed as false for each.
        /// </summary>
        private void StartStartupApiRace()
        {
            Globals.FileLogger.Log("Startup", "SP30 StartStartupApiRace begin ip=" + Global.apiURLList.Count + ", fallback=" + Global.apiFallbackURLList.Count);
            // An empty IP list is handed to emergency recovery instead of being raced.
            if (Global.apiURLList.Count == 0)
            {
                Globals.FileLogger.Log("API", "No IP API endpoints available; entering emergency API recovery before final fallback.");
                BeginEmergencyApiRecovery();
                return;
            }

            Globals.FileLogger.Log("API", "Starting IP API race: ip=" + Global.apiURLList.Count + ", domainFallback=" + Global.apiFallbackURLList.Count);
            for (int i = 0; i < Global.apiURLList.Count; i++)
            {
                Globals.Communication.GetMainURLs((string)Global.apiURLList[i], false);
            }
        }


        /// <summary>
        /// Shows a new ErrorWindow, stores it in Global.ErrorWindow, then closes the splash.
        /// </summary>
        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            Global.ErrorWindow.Show();
            Close();
        }

        /// <summary>
        /// Flow: status "downloading", up to three downloads of the emergency list with a checksum
        /// check, then either a fresh IP race or the domain fallback race; exceptions after the
        /// download loop end in the final failure message.
        /// </summary>
        public async void BeginEmergencyApiRecovery(bool blindTestMode = false)
        {
            if (hasTriedEmergencyApiList)
            {
                ShowFinalEmergencyFailure();
                return;
            }

            // Set before the first await so a re-entrant call during the download sees it and
            // shows the failure message instead of starting a second download.
            hasTriedEmergencyApiList = true;
            SetStartupStatus(blindTestMode ? "blind_test" : "api_failed");

            // Blind-test mode only adds a three-second pause so its status text stays visible.
            if (blindTestMode)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
            }

            try
            {
                bool installed = false;
                // Retries wait 1 s after attempt 1 and 2 s after attempt 2, with no wait after the
                // third, so at most 3 s of delay in total.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        SetStartupStatus("downloading");
                        string text;
                        using (var wc = new WebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            // Any download, JSON or checksum exception is caught below and counted
                            // as a failed attempt, not as a failed recovery.
                            text = await wc.DownloadStringTaskAsync(EmergencyApiListUrl);
                        }

                        SetStartupStatus("verifying");
                        // A false result is retried just like an exception.
                        installed = InstallEmergencyApiListPayload(text);
                        if (installed)
                        {
                            break;
                        }
                    }
                    catch (Exception attemptEx)
                    {
                        Globals.FileLogger.Error("API", "Emergency API recovery attempt " + attempt + " failed", attemptEx);
                    }

                    if (attempt < 3)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(attempt));
                    }
                }

                // With all three attempts failed, startup goes on with the domain fallback race
                // rather than stopping.
                if (!installed)
                {
                    Globals.Communication.StartStartupFallbackAPIRace();
                    return;
                }

                // The race state is reset and the emergency list marked active before the new IP
                // URLs are raced.
                SetStartupStatus("testing");
                Globals.Communication.ResetStartupApiRace();
                Globals.Communication.MarkStartupEmergencyListActive();
                // The payload may hold only domain entries, so the IP list is checked again here.
                if (Global.apiURLList.Count == 0)
                {
                    Globals.Communication.StartStartupFallbackAPIRace();
                    return;
                }

                for (int i = 0; i < Global.apiURLList.Count; i++)
                {
                    Globals.Communication.GetMainURLs((string)Global.apiURLList[i], false);
                }
            }
            catch (Exception ex)
            {
                Globals.FileLogger.Error("API", "Emergency API recovery failed", ex);
                ShowFinalEmergencyFailure();
            }
        }

        /// <summary>
        /// Validates and installs a downloaded payload of the form {"api_list": encoded,
        /// "checksum": hex}; a missing or non-matching checksum returns false before anything is
        /// decoded or saved.
        /// </summary>
        private bool InstallEmergencyApiListPayload(string text)
        {
            JObject payload = JObject.Parse(text);
            string encoded = payload.Value<string>("api_list");
            // Accepts the checksum with or without a "sha256:" prefix and in any case; a missing
            // field becomes an empty string, which never equals a 64-character digest.
            string expected = ((payload.Value<string>("checksum") ?? "").Replace("sha256:", "")).ToLowerInvariant();
            // The hash is taken over the encoded text exactly as received, not over the decoded
            // list.
            if (string.IsNullOrWhiteSpace(encoded) || Sha256Hex(encoded) != expected)
            {
                Globals.FileLogger.Log("API", "Emergency api_list checksum mismatch or empty");
                return false;
            }

            string decoded = Globals.Communication.TryDecodeApiList(encoded);
            if (string.IsNullOrWhiteSpace(decoded))
            {
                return false;
            }

            // Saved only after checksum and decode both pass, so an invalid download never
            // replaces the stored list.
            Globals.Communication.SaveEncApiListToRegistry(encoded);
            BuildApiUrlList(decoded);
            // BuildApiUrlList appends the final fallback URL after any successful parse, so a
            // parsable list returns true even when it holds no IP entries.
            return Global.apiURLList.Count > 0 || Global.apiFallbackURLList.Count > 0;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and turns BitConverter output such as "AB-CD-..." into lowercase
        /// hex without dashes, 64 characters for SHA-256.
        /// </summary>
        private string Sha256Hex(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Shows a status line and hides the support address; Dispatcher.Invoke makes it usable
        /// from any thread.
        /// </summary>
        private void SetStartupStatus(string key)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                tbNotice.Text = EmergencyStartupMessage(key);
                tbNotice.Visibility = Visibility.Visible;
                tbSupportEmail.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// The final failure state: the spinner is hidden and both the failure text and the support
        /// address are shown.
        /// </summary>
        private void ShowFinalEmergencyFailure()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                Spinner.Visibility = Visibility.Hidden;
                tbNotice.Text = EmergencyStartupMessage("failed");
                tbNotice.Visibility = Visibility.Visible;
                tbSupportEmail.Visibility = Visibility.Visible;
            }));
        }

        /// <summary>
        /// Picks one of ten message tables by the two-letter code of the installed OS UI culture,
        /// not the current user culture; for example an installed zh-CN gives "zh" and the Chinese
        /// table, while es-ES has no table and gets English.
        /// </summary>
        private string EmergencyStartupMessage(string key)
        {
            string language = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            var en = new Dictionary<string, string>
            {
                { "api_failed", "Access points unavailable. Entering emergency mode..." },
                { "blind_test", "Emergency blind test: skipping built-in access points..." },
                { "downloading", "Downloading emergency access points..." },
                { "verifying", "Verifying emergency access points..." },
                { "testing", "Selecting API access point..." },
                { "failed", "Unable to open the app. Contact" }
            };
            var zh = new Dictionary<string, string>
            {
                { "api_failed", "接入点不可用，进入应急模式..." },
                { "blind_test", "应急盲测模式：正在跳过内置接入点..." },
                { "downloading", "正在拉取应急接入点..." },
                { "verifying", "正在校验应急接入点..." },
                { "testing", "正在选择 API 接入点..." },
                { "failed", "APP 打开失败，请联系" }
            };
            var ru = new Dictionary<string, string>
            {
                { "api_failed", "Точки доступа недоступны. Аварийный режим..." },
                { "blind_test", "Аварийный тест: пропуск встроенных точек доступа..." },
                { "downloading", "Загрузка аварийных точек доступа..." },
                { "verifying", "Проверка аварийных точек доступа..." },
                { "testing", "Выбор точки доступа API..." },
                { "failed", "Не удалось открыть приложение. Напишите нам" }
            };
            var fa = new Dictionary<string, string>
            {
                { "api_failed", "نقاط دسترسی در دسترس نیستند. ورود به حالت اضطراری..." },
                { "blind_test", "آزمایش اضطراری: عبور از نقاط دسترسی داخلی..." },
                { "downloading", "در حال دریافت نقاط دسترسی اضطراری..." },
                { "verifying", "در حال بررسی نقاط دسترسی اضطراری..." },
                { "testing", "در حال انتخاب نقطه دسترسی API..." },
                { "failed", "برنامه باز نشد. با ما تماس بگیرید" }
            };
            var ja = new Dictionary<string, string>
            {
                { "api_failed", "接続先を利用できません。緊急モードに入ります..." },
                { "blind_test", "緊急ブラインドテスト: 内蔵接続先をスキップしています..." },
                { "downloading", "緊急接続先を取得しています..." },
                { "verifying", "緊急接続先を検証しています..." },
                { "testing", "API 接続先を選択しています..." },
                { "failed", "アプリを起動できません。お問い合わせください" }
            };
            var ko = new Dictionary<string, string>
            {
                { "api_failed", "접속 지점을 사용할 수 없습니다. 긴급 모드로 전환합니다..." },
                { "blind_test", "긴급 블라인드 테스트: 내장 접속 지점을 건너뜁니다..." },
                { "downloading", "긴급 접속 지점을 가져오는 중..." },
                { "verifying", "긴급 접속 지점을 확인하는 중..." },
                { "testing", "API 접속 지점을 선택하는 중..." },
                { "failed", "앱을 시작할 수 없습니다. 문의하세요" }
            };
            var fr = new Dictionary<string, string>
            {
                { "api_failed", "Points d'accès indisponibles. Mode d'urgence..." },
                { "blind_test", "Test d'urgence: points intégrés ignorés..." },
                { "downloading", "Téléchargement des points d'accès d'urgence..." },
                { "verifying", "Vérification des points d'accès d'urgence..." },
                { "testing", "Sélection du point d'accès API..." },
                { "failed", "Impossible d'ouvrir l'app. Contactez-nous" }
            };
            var de = new Dictionary<string, string>
            {
                { "api_failed", "Zugangspunkte nicht verfügbar. Notfallmodus..." },
                { "blind_test", "Notfalltest: integrierte Zugangspunkte werden übersprungen..." },
                { "downloading", "Notfall-Zugangspunkte werden geladen..." },
                { "verifying", "Notfall-Zugangspunkte werden geprüft..." },
                { "testing", "API-Zugangspunkt wird ausgewählt..." },
                { "failed", "App konnte nicht starten. Kontakt" }
            };
            var it = new Dictionary<string, string>
            {
                { "api_failed", "Punti di accesso non disponibili. Modalità emergenza..." },
                { "blind_test", "Test di emergenza: punti integrati saltati..." },
                { "downloading", "Download punti di accesso di emergenza..." },
                { "verifying", "Verifica punti di accesso di emergenza..." },
                { "testing", "Selezione punto di accesso API..." },
                { "failed", "Impossibile aprire l'app. Contattaci" }
            };
            var tk = new Dictionary<string, string>
            {
                { "api_failed", "Giris nokatlary elýeterli däl. Gyssagly tertip..." },
                { "blind_test", "Gyssagly synag: içerki nokatlar geçirilýär..." },
                { "downloading", "Gyssagly giris nokatlary alynýar..." },
                { "verifying", "Gyssagly giris nokatlary barlanýar..." },
                { "testing", "API giris nokady saýlanýar..." },
                { "failed", "Programma açylmady. Biz bilen habarlaşyň" }
            };
            // Any language without a table of its own falls through the chain to en.
            var selected = language == "zh" ? zh : (language == "ja" ? ja : (language == "ko" ? ko : (language == "fr" ? fr : (language == "de" ? de : (language == "it" ? it : (language == "ru" ? ru : (language == "fa" ? fa : (language == "tk" ? tk : en))))))));
            // Every table has the same six keys, so the English lookup is only a fallback for a
            // key missing from a translated table.
            return selected.ContainsKey(key) ? selected[key] : en[key];
        }


        /// <summary>
        /// Makes BtnTransparent visible and reads the machine UUID; the value is kept only in a
        /// local.
        /// </summary>
        private void LoginAsGuest(object sender, RoutedEventArgs e)
        {
            BtnTransparent.Visibility = Visibility.Visible;
            string bb = GetUUIDCommand();
        }


        /// <summary>
        /// Returns the UUID property of the first Win32_ComputerSystemProduct instance, or an empty
        /// string when WMI returns no instance.
        /// </summary>
        internal static string GetUUIDCommand()
        {
            string uuid = string.Empty;
            ManagementClass mcProduct = new ManagementClass("Win32_ComputerSystemProduct");
            ManagementObjectCollection moc = mcProduct.GetInstances();

            // The class, the collection and the object read hold WMI handles, so each is disposed.
            using (mcProduct)
            using (moc)
            foreach (ManagementObject mo in moc)
            {
                // Only the first instance is read; the break below ends the loop after it.
                uuid = mo.Properties["UUID"].Value.ToString();
                mo.Dispose();

                break;
            }
            return uuid;
        }

        /// <summary>
        /// Returns the physical address of the interface with the highest reported speed whose
        /// address text is at least 12 characters, which skips interfaces with no address such as
        /// loopback.
        /// </summary>
        private string GetMacAddress()
        {
            string macAddresses = string.Empty;
            long maxSpeed = -1;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                string tempMac = nic.GetPhysicalAddress().ToString();
                // The strict > keeps the first interface on a speed tie; an empty string is
                // returned when none qualifies.
                if (nic.Speed > maxSpeed && !string.IsNullOrEmpty(tempMac) && tempMac.Length >= 12)
                {
                    maxSpeed = nic.Speed;
                    macAddresses = tempMac;
                }
            }
            return macAddresses;
        }

  
        /// <summary>
        /// Shows the incorrect-password label for about three seconds.
        /// </summary>
        private void DisplayIncorrect()
        {
            IncorrectPasswordLabel.Visibility = Visibility.Visible;

            // The sleep runs on a pool thread so the UI stays responsive, and the hide goes back
            // through the Dispatcher because the label belongs to the UI thread.
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(3000);

                this.Dispatcher.Invoke(() =>
                {
                    IncorrectPasswordLabel.Visibility = Visibility.Hidden;
                });
            });
        }

        /// <summary>
        /// Opens the link's URI through the shell's default handler; Handled stops the event from
        /// travelling further.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));

            e.Handled = true;
        }

        /// <summary>
        /// Cancels the close and hides the window instead, so the instance stays alive when this
        /// handler runs.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Hides the window rather than closing it.
        /// </summary>
        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            this.Hide();

        }

        /// <summary>
        /// Dragging the window by any area; DragMove only works while the left button is down,
        /// hence the check.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Queued through BeginInvoke so the drag starts after the current mouse event
                // finishes.
                Dispatcher.BeginInvoke(new Action(() => {
                    this.DragMove();
                }));

            }
        }

        /// <summary>
        /// Unchecking writes "No" to the registry as well as clearing the flag.
        /// </summary>
        private void Click_Uncheck(object sender, RoutedEventArgs e)
        {
            RegistryTools.SaveSetting("Zalrilio 20.7.1", "IsRemember", "No");
            IsRemember = false;
        }

        /// <summary>
        /// Checking changes only the in-memory flag; nothing is written to the registry here.
        /// </summary>
        private void Click_Check(object sender, RoutedEventArgs e)
        {
            IsRemember = true;
        }

        /// <summary>
        /// Expects Global.APP_API_URL to be set already; creates and shows the login window, stores
        /// it in Global.LoginWindow, then closes the splash.
        /// </summary>
        public void GoToLogin()
        {
            Globals.FileLogger.Log("App", "SplashWindow GoToLogin: selected API=" + Global.APP_API_URL);
            Globals.FileLogger.Log("Startup", "SP40 GoToLogin begin");
            System.Console.WriteLine("Selected Server: {0}", Global.APP_API_URL);
            Globals.FileLogger.Log("Startup", "SP41 LoginWindow ctor begin");
            Global.LoginWindow = new LoginWindow();
            Globals.FileLogger.Log("Startup", "SP42 LoginWindow ctor end; Show begin");
            Global.LoginWindow.Show();
            Globals.FileLogger.Log("Startup", "SP43 LoginWindow Show returned; closing SplashWindow");
            Close();
            Globals.FileLogger.Log("Startup", "SP44 SplashWindow Close returned");
        }

        /// <summary>
        /// Runs on the worker thread from LoadApiListWithTimeoutAsync; a missing stored value, an
        /// empty decode or any exception all return null.
        /// </summary>
        private string ReadApiListAndDecrypt()
        {
            try
            {
                string hex = Globals.Communication.LoadEncApiListFromRegistry();
                if (string.IsNullOrEmpty(hex))
                {
                    return null;
                }
                string json = Globals.Communication.TryDecodeApiList(hex);
                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }
                return json;
            }
            catch (Exception ex)
            {
                Globals.FileLogger.Log("App", "ReadApiListAndDecrypt: failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds both Global lists from JSON that is either an array of URLs or an object whose
        /// keys are hosts; null or empty input leaves the lists as they are.
        /// </summary>
        private void BuildApiUrlList(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            try
            {
                var token = JToken.Parse(json);
                // The lists are cleared only after parsing succeeds, so invalid JSON keeps the
                // previous lists; valid JSON of another shape such as a string clears them and
                // leaves only the final fallback.
                Global.apiURLList.Clear();
                Global.apiFallbackURLList.Clear();
                // only keep ip-style api entries for race; domain style goes to a fallback list
                if (token is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        // Array entries are used as complete URLs, with no scheme or port added.
                        string v = item.ToString();
                        AddRaceApiUrl(v, "A");
                    }
                }
                else if (token is JObject obj)
                {
                    foreach (var kv in obj)
                    {
                        string key = kv.Key;
                        string url;
                        if (IsIpAddress(key))
                        {
                            url = "http://" + key + ":3306";
                        }
                        else
                        {
                            url = "https://" + key;
                        }
                        AddRaceApiUrl(url, "B");
                    }
                }
                EnsureFinalFallbackUrl();
            }
            catch (Exception)
            {
                // ignore parse errors; caller may fall back
            }
        }

        /// <summary>
        /// Sorts one URL into the IP race list or the domain fallback list, adding it only if not
        /// already present.
        /// </summary>
        private void AddRaceApiUrl(string url, string format)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            url = url.Trim().TrimEnd('/');
            // Global.IsIpApiUrl alone decides which list a URL goes to.
            if (Global.IsIpApiUrl(url))
            {
                if (!Global.apiURLList.Contains(url))
                {
                    Global.apiURLList.Add(url);
                }
                return;
            }

            if (!Global.apiFallbackURLList.Contains(url))
            {
                Global.apiFallbackURLList.Add(url);
                Globals.FileLogger.Log("API", "Domain API reserved for fallback: " + url);
            }
        }

        /// <summary>
        /// Ensures the final fallback URL is present exactly once and always last; for example [x,
        /// F, y] becomes [x, y, F].
        /// </summary>
        private void EnsureFinalFallbackUrl()
        {
            while (Global.apiFallbackURLList.Contains("https://fallback-api.example"))
            {
                Global.apiFallbackURLList.Remove("https://fallback-api.example");
            }
            Global.apiFallbackURLList.Add("https://fallback-api.example");
        }

        private static bool IsIpAddress(string input)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(input, @"^\d{1,3}(\.\d{1,3}){3}$");
        }
    }
}
