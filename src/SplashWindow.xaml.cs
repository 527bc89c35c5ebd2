/*
 * Runs the startup splash window: it finds a working API server, optionally shows first-run
 * onboarding, and then hands off to the login window or shows a fault screen. On load it reads the
 * encoded api_list from the registry (capped at five seconds) and splits the decoded entries into
 * shared Global lists of IP endpoints and domain fallbacks. It then starts a request to every IP
 * endpoint through Communication. With no IP endpoints, it downloads a checksummed emergency list
 * once, with up to three tries, before falling back to the domain race or the fault screen.
 * GoToLogin and FinishOnboarding share flags so the login window opens only after both onboarding
 * and API selection are done.
 */
using FontAwesome.WPF;
using Newtonsoft.Json;
using Renmenia.Globals;
using Renmenia.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Management;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Media;
using System.IO;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace Renmenia
{
    /// <summary>
    /// SplashWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Holds the onboarding control while it is on screen; null means no onboarding or already
        /// finished, which GoToLogin reads as permission to continue.
        /// </summary>
        private Views.FirstRunOnboarding onboarding;
        /// <summary>
        /// Set when GoToLogin is called while onboarding is still showing, so FinishOnboarding can
        /// make the deferred transition.
        /// </summary>
        private bool onboardingAPIReady;
        /// <summary>
        /// Set once the login window has been opened; it blocks a second transition and stops
        /// Window_Closing from shutting the application down.
        /// </summary>
        private bool transitioned;
        private bool IsRemember = false;
        private const string EmergencyApiListUrl = "https://downloads.example/api_list.json";
        private const string EmergencySupportEmail = "info@support.example";
        private const bool EmergencyApiBlindTest = false;
        /// <summary>
        /// Limits emergency recovery to one download round; a later call goes straight to the fault
        /// screen.
        /// </summary>
        private bool hasTriedEmergencyApiList;
        /// <summary>
        /// Guards against Loaded firing more than once, so discovery and onboarding start only a
        /// single time.
        /// </summary>
        private bool hasStartedApiDiscovery;

        public SplashWindow()
        {
            FileLogger.Log("Startup", "SP00 SplashWindow ctor entered");
            InitializeComponent();
            // Re-clips the grid to a rounded rectangle with 15-pixel corners on every resize,
            // because a fixed clip would go stale when the size changes.
            this.LoginGrid.SizeChanged += (s, e) =>
            {
                LoginGrid.Clip = new RectangleGeometry(
                    new Rect(0, 0, LoginGrid.ActualWidth, LoginGrid.ActualHeight),
                    15, 15);
            };
            FileLogger.Log("Startup", "SP01 SplashWindow InitializeComponent completed");
            // Registers this window as the application's main window and in Global, so other code
            // can reach it, for example to call GoToLogin or goErrorWindow.
            Application.Current.MainWindow = this;
            Global.SplashWindow = this;
            FileLogger.Log("Startup", "SP02 SplashWindow globals assigned");
            SysProxy MyProxy = new SysProxy();
            FileLogger.Log("Startup", "SP03 SplashWindow RemoveProxy begin");
            // The system proxy is removed before any network activity below, so the IP warm-up and
            // API discovery run without it.
            MyProxy.RemoveProxy();
            FileLogger.Log("Startup", "SP04 SplashWindow RemoveProxy end");
            this.tbVersion.Text = UiText.Format("version_label", UiText.Ltr("20.20.0"));
            FaultStartupTitle.Text = UiText.Get("fault_startup_action");
            FaultFormButton.Content = UiText.Get("fault_form_button");
            EmailFeedbackButton.Content = UiText.Get("fault_email_button");
            Title = Global.GetTitle();
            FileLogger.Log("Startup", "SP05 SplashWindow title/version set");
            // Pre-fetch IP info on a background thread so it's ready by the time
            // the user clicks Login.
            FileLogger.Log("Startup", "SP06 IPHelper.WarmUpPublicIP begin");
            IPHelper.WarmUpPublicIP();
            FileLogger.Log("Startup", "SP07 IPHelper.WarmUpPublicIP returned");

            // Discovery waits for Loaded, so the window is created before status text or the fault
            // layout is changed.
            this.Loaded += SplashWindow_Loaded;
            FileLogger.Log("Startup", "SP08 SplashWindow ctor finished");
        }

        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            FileLogger.Log("Startup", $"SP09 SplashWindow Loaded entered, hasStartedApiDiscovery={hasStartedApiDiscovery}");
            if (hasStartedApiDiscovery)
            {
                return;
            }

            hasStartedApiDiscovery = true;
            if (DesktopOnboardingPolicy.ShouldShow)
            {
                // The presentation is recorded before the control is shown; FinishOnboarding is
                // passed as the callback that removes it.
                DesktopOnboardingPolicy.RecordPresentation();
                onboarding = new FirstRunOnboarding(FinishOnboarding);
                LoginGrid.Children.Add(onboarding);
            }

            // Queuing at Background priority lets layout and rendering of the splash and
            // onboarding happen before discovery starts.
            Dispatcher.BeginInvoke(new Action(StartApiDiscoveryAsync),
                System.Windows.Threading.DispatcherPriority.Background);
            FileLogger.Log("Startup", "SP10 StartApiDiscoveryAsync queued");
        }

        /// <summary>
        /// Declared async void as a dispatcher entry point, so every exception is caught here; the
        /// race still starts on failure, using whatever the URL lists already hold.
        /// </summary>
        private async void StartApiDiscoveryAsync()
        {
            FileLogger.Log("App", "SplashWindow: starting API discovery");
            FileLogger.Log("Startup", "SP11 StartApiDiscoveryAsync entered");

            try
            {
                string text = await LoadApiListWithTimeoutAsync();
                FileLogger.Log("Startup", $"SP12 LoadApiListWithTimeoutAsync returned len={text?.Length ?? -1}");
                // A null result from a timeout or a failed read returns early in BuildApiUrlList,
                // leaving the existing Global lists untouched.
                BuildApiUrlList(text);
                FileLogger.Log("Startup", $"SP13 BuildApiUrlList completed ip={Global.apiURLList.Count}, fallback={Global.apiFallbackURLList.Count}");
                StartStartupApiRace();
                FileLogger.Log("Startup", "SP14 StartStartupApiRace returned");
            }
            catch (Exception ex)
            {
                FileLogger.Error("App", "SplashWindow API discovery failed", ex);
                StartStartupApiRace();
            }
        }

        /// <summary>
        /// Returns the decoded api_list text, or null if loading takes longer than five seconds or
        /// fails; reading and decoding run on the thread pool.
        /// </summary>
        private async Task<string> LoadApiListWithTimeoutAsync()
        {
            FileLogger.Log("Startup", "SP20 LoadApiListWithTimeoutAsync begin");
            Task<string> loadTask = Task.Run(() =>
            {
                FileLogger.Log("API", "Startup api_list load: begin");
                Communication.EnsureApiListInitialized();
                FileLogger.Log("API", "Startup api_list load: ensured registry value");
                string result = ReadApiListAndDecrypt();
                FileLogger.Log("API", "Startup api_list load: read/decrypt finished");
                return result;
            });
            // Task.WhenAny races the load against a five-second delay; on timeout the load task is
            // not cancelled and keeps running in the background, with its result ignored.
            if (await Task.WhenAny(loadTask, Task.Delay(TimeSpan.FromSeconds(5))) != loadTask)
            {
                FileLogger.Log("API", "Startup api_list load timed out; using built-in static API list.");
                FileLogger.Log("Startup", "SP21 LoadApiListWithTimeoutAsync timeout");
                return null;
            }

            FileLogger.Log("Startup", "SP22 LoadApiListWithTimeoutAsync completed before timeout");
            return await loadTask;
        }

        /// <summary>
        /// Starts one request per IP endpoint through Communication.GetMainURLs; domain entries in
        /// the fallback list are not started here.
        /// </summary>
        private void StartStartupApiRace()
        {
            FileLogger.Log("Startup", $"SP30 StartStartupApiRace begin ip={Global.apiURLList.Count}, fallback={Global.apiFallbackURLList.Count}");
            if (Global.apiURLList.Count == 0)
            {
                FileLogger.Log("API", "No IP API endpoints available; entering emergency API recovery before final fallback.");
                BeginEmergencyApiRecovery();
                return;
            }

            FileLogger.Log("API",
                $"Starting IP API race: ip={Global.apiURLList.Count}, domainFallback={Global.apiFallbackURLList.Count}");
            for (int i = 0; i < Global.apiURLList.Count; i++)
            {
                string apiURL = (string)Global.apiURLList[i];
                Communication.GetMainURLs(apiURL, false);
            }
        }

        public void goErrorWindow()
        {
            ShowFinalEmergencyFailure();
        }

        /// <summary>
        /// Tries once to recover by downloading an emergency api_list; blind-test mode only shows a
        /// different status and adds a three-second pause.
        /// </summary>
        public async void BeginEmergencyApiRecovery(bool blindTestMode = EmergencyApiBlindTest)
        {
            if (hasTriedEmergencyApiList)
            {
                ShowFinalEmergencyFailure();
                return;
            }

            hasTriedEmergencyApiList = true;
            SetStartupStatus(blindTestMode ? "blind_test" : "api_failed");
            if (blindTestMode)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
            try
            {
                bool installed = false;
                // Up to three downloads, with waits of 1 s after the first failure and 2 s after
                // the second, and no wait after the third; an exception or failed check counts as
                // a failed attempt.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        SetStartupStatus("downloading");
                        string raw;
                        using (WebClient wc = new WebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            raw = await wc.DownloadStringTaskAsync(EmergencyApiListUrl);
                        }

                        SetStartupStatus("verifying");
                        installed = InstallEmergencyApiListPayload(raw);
                        if (installed) break;
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Error("API", $"Emergency API recovery attempt {attempt} failed", ex);
                    }

                    if (attempt < 3)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(attempt));
                    }
                }

                // With no valid payload after three tries, control passes to the domain fallback
                // race instead of the fault screen.
                if (!installed)
                {
                    Communication.StartStartupFallbackAPIRace();
                    return;
                }

                SetStartupStatus("testing");
                // The race state is reset and the emergency list marked active before the new IP
                // endpoints are started, so results are judged against the new list.
                Communication.ResetStartupApiRace();
                Communication.MarkStartupEmergencyListActive();
                if (Global.apiURLList.Count == 0)
                {
                    Communication.StartStartupFallbackAPIRace();
                    return;
                }

                for (int i = 0; i < Global.apiURLList.Count; i++)
                {
                    Communication.GetMainURLs((string)Global.apiURLList[i], false);
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "Emergency API recovery failed", ex);
                ShowFinalEmergencyFailure();
            }
        }

        /// <summary>
        /// Returns true only when the payload's checksum matches and the list decodes;
        /// JObject.Parse throws on text that is not a JSON object, and the caller's retry loop
        /// catches it.
        /// </summary>
        private bool InstallEmergencyApiListPayload(string text)
        {
            JObject payload = JObject.Parse(text);
            string apiList = payload.Value<string>("api_list");
            // The checksum is normalised by dropping a sha256: prefix and lowercasing; a missing
            // checksum becomes an empty string, which never equals a 64-character hash, so the
            // payload is rejected.
            string checksum = (payload.Value<string>("checksum") ?? "").Replace("sha256:", "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(apiList) || Sha256Hex(apiList) != checksum)
            {
                FileLogger.Log("API", "Emergency api_list checksum mismatch or empty");
                return false;
            }

            string decoded = Communication.TryDecodeApiList(apiList);
            if (string.IsNullOrWhiteSpace(decoded)) return false;
            // Install only after payload integrity and decode checks pass.
            Communication.SaveEncApiListToRegistry(apiList);
            BuildApiUrlList(decoded);
            // After any successful parse, EnsureFinalFallbackUrl leaves at least the final host
            // in the fallback list, so this is true whenever the decoded text parses as JSON.
            return Global.apiURLList.Count > 0 || Global.apiFallbackURLList.Count > 0;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and formats them as lowercase hex without separators, for example
        /// AB-CD to abcd, giving 64 characters for SHA-256.
        /// </summary>
        private string Sha256Hex(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Safe to call from any thread because the update is marshalled through Dispatcher.Invoke;
        /// the key is looked up as startup_ plus the key, such as startup_downloading.
        /// </summary>
        private void SetStartupStatus(string key)
        {
            Dispatcher.Invoke(() =>
            {
                tbNotice.Text = EmergencyStartupMessage(key);
                tbNotice.Visibility = Visibility.Visible;
                tbSupportEmail.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Switches the splash to the fault layout: the spinner and notices are removed, and only
        /// the title, version and fault-form button are left on a coloured background.
        /// </summary>
        private void ShowFinalEmergencyFailure()
        {
            Dispatcher.Invoke(() =>
            {
                Spinner.Visibility = Visibility.Collapsed;
                BtnTransparent.Visibility = Visibility.Hidden;
                FaultStartupTitle.Visibility = Visibility.Visible;
                tbNotice.Text = "";
                tbNotice.Foreground = Brushes.White;
                FaultStartupTitle.Foreground = Brushes.White;
                tbSupportEmail.Foreground = Brushes.White;
                tbVersion.Foreground = Brushes.White;
                LoginGrid.Background = new SolidColorBrush(Color.FromRgb(246, 89, 61));
                EmailFeedbackButton.Visibility = Visibility.Collapsed;
                FaultFormButton.Visibility = Visibility.Visible;
                tbNotice.Visibility = Visibility.Collapsed;
                tbSupportEmail.Visibility = Visibility.Collapsed;
            });
        }

        private void FaultForm_Click(object sender, RoutedEventArgs e)
        {
            FailureReport.ShowForm(true);
        }

        private void EmailFeedback_Click(object sender, RoutedEventArgs e)
        {
            FailureReport.Compose(true, null);
        }

        private string EmergencyStartupMessage(string key)
        {
            return UiText.Get("startup_" + key);
        }

        #region Login
        private void LoginAsGuest(object sender, RoutedEventArgs e)
        {
            BtnTransparent.Visibility = Visibility.Visible;
            GetUUIDCommand();
        }

        internal static string GetUUIDCommand() => DeviceIdentity.GetImei();

        /// <summary>
        /// Picks the adapter with the highest reported Speed whose address string is at least 12
        /// characters; on equal speeds the first is kept, and the result is empty if none qualify.
        /// </summary>
        string GetMacAddress()
        {
            string MacString = string.Empty;
            long maxSpeed = -1;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                string tempMac = nic.GetPhysicalAddress().ToString();
                if (nic.Speed > maxSpeed && !string.IsNullOrEmpty(tempMac) && tempMac.Length >= 12)
                {
                    maxSpeed = nic.Speed;
                    MacString = tempMac;
                }
            }
            return MacString;
        }

        /// <summary>
        /// Shows the label, and a pool thread sleeps three seconds and then hides it through the
        /// dispatcher, so the UI thread is not blocked.
        /// </summary>
        void DisplayIncorrect()
        {
            IncorrectPasswordLabel.Visibility = Visibility.Visible;
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                this.Dispatcher.Invoke(() =>
                {
                    IncorrectPasswordLabel.Visibility = Visibility.Hidden;
                });
            });
        }

        #endregion

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Closing before the transition, for example with the title bar, ends the whole
        /// application; after GoToLogin the login window keeps it running.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!transitioned)
            {
                Application.Current.Shutdown();
            }
        }

        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            // Hide does not raise Closing, so this leaves the application running with the window
            // invisible.
            this.Hide();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            //鼠标拖动 Frame点的位置 
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove is deferred through the dispatcher and runs only while the left button
                // is pressed.
                Dispatcher.BeginInvoke(new Action(() => { this.DragMove(); }));
            }
        }

        private void Click_Uncheck(object sender, RoutedEventArgs e)
        {
            // Unchecking writes No to the registry right away, while checking only sets the
            // in-memory field.
            RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
            IsRemember = false;

        }

        private void Click_Check(object sender, RoutedEventArgs e)
        {
            IsRemember = true;
        }

        /// <summary>
        /// Removes the onboarding control; if the API was ready while it was showing, the postponed
        /// transition happens now.
        /// </summary>
        private void FinishOnboarding()
        {
            if (onboarding == null) return;
            LoginGrid.Children.Remove(onboarding);
            onboarding = null;
            if (onboardingAPIReady) GoToLogin();
        }

        /// <summary>
        /// Called when an API has been selected; while onboarding is visible it only records
        /// readiness and returns, and FinishOnboarding calls it again later.
        /// </summary>
        public void GoToLogin()
        {
            if (onboarding != null)
            {
                onboardingAPIReady = true;
                return;
            }
            if (transitioned) return;
            // The flag is set before Close so that Window_Closing sees the transition and does not
            // shut down the application.
            transitioned = true;

            FileLogger.Log("App", "SplashWindow GoToLogin: selected API=" + Global.APP_API_URL);
            FileLogger.Log("Startup", "SP40 GoToLogin begin");

            Console.WriteLine("Selected Server: {0}", Global.APP_API_URL);
            FileLogger.Log("Startup", "SP41 LoginWindow ctor begin");
            Global.LoginWindow = new LoginWindow(null, true);
            FileLogger.Log("Startup", "SP42 LoginWindow ctor end; Show begin");
            Global.LoginWindow.Show();
            FileLogger.Log("Startup", "SP43 LoginWindow Show returned; closing SplashWindow");
            this.Close();
            FileLogger.Log("Startup", "SP44 SplashWindow Close returned");
        }


        // Reads the encoded api_list from the registry and returns the decoded text.
        private string ReadApiListAndDecrypt()
        {
            try
            {
                string enc = Communication.LoadEncApiListFromRegistry();
                if (string.IsNullOrEmpty(enc)) return null;

                string raw = Communication.TryDecodeApiList(enc);
                if (string.IsNullOrEmpty(raw)) return null;

                return raw;
            }
            catch (Exception ex)
            {
                FileLogger.Log("App", "ReadApiListAndDecrypt: failed: " + ex.Message);
                return null;
            }
        }

        // Parses JSON text into the current IP/domain API URL lists.
        private void BuildApiUrlList(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            try
            {
                JToken root = JToken.Parse(json);
                Global.apiURLList.Clear();
                Global.apiFallbackURLList.Clear();

                // Format A: ["http://ip:3306", "https://host", ...]
                if (root is JArray arr)
                {
                    foreach (JToken item in arr)
                    {
                        string url = item.ToString();
                        AddRaceApiUrl(url, "A");
                    }
                }
                // Format B: an object whose keys are IP addresses or domains.
                else if (root is JObject obj)
                {
                    foreach (KeyValuePair<string, JToken> kv in obj)
                    {
                        string key = kv.Key;
                        string url;
                        if (IsIpAddress(key))
                        {
                            // Only IP literals are treated as direct API addresses; all domains go through the fallback list.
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
            }
        }

        private void AddRaceApiUrl(string url, string format)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            url = url.Trim().TrimEnd('/');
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
                FileLogger.Log("API", "Domain API reserved for fallback: " + url);
            }
        }

        // Keep the final fallback host as the last entry and avoid duplicates
        private void EnsureFinalFallbackUrl()
        {
            // Every copy is removed before one is appended, so a list [a, F, b] becomes [a, b, F].
            while (Global.apiFallbackURLList.Contains("https://fallback.example"))
            {
                Global.apiFallbackURLList.Remove("https://fallback.example");
            }
            Global.apiFallbackURLList.Add("https://fallback.example");
        }

        /// <summary>
        /// Checks only the dotted four-group shape of one to three digits each; it does not check
        /// the range of each group.
        /// </summary>
        private static bool IsIpAddress(string input)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(input,
                @"^\d{1,3}(\.\d{1,3}){3}$");
        }
    }
}
