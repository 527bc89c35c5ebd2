/*
 * Talks to the account backend for login, registration, connection setup and the account pages.
 * Most calls append a query to Global.APP_API_URL, send it through CallWebAPI, decrypt the AES-CBC
 * Base64 reply and copy its JSON into Global state and the open windows. On failure,
 * StartAPIRetryRace probes the IP endpoints, then the domain fallbacks, and the first endpoint
 * that answers becomes the base address before the call runs again. Startup runs its own race,
 * gated by a generation counter and one-shot flags. Connection setup hands candidate racing to a
 * pipeline that can reload the endpoint list. Registry helpers cache both lists, and InjectRouting
 * edits the returned V2Ray configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renmenia.Models;
using Renmenia.Views;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace Renmenia.Globals
{
    public partial class Communication
    {
        /// <summary>
        /// Every failure string that CallWebAPI returns starts with this prefix. Callers test for
        /// success with result.Contains on this text rather than by catching exceptions, so a reply
        /// body that happens to include the same text is treated as a failure as well.
        /// </summary>
        public const string _Exception_Prefix = "exception:";
        /// <summary>
        /// Probe suffix used by every GetAPIFrom* retry method and by the connection pipeline to
        /// test a candidate base address. The retry methods only require that the reply lacks the
        /// exception prefix; the connection probe also requires the reply to parse as JSON.
        /// </summary>
        public const string _Get_Url = "/api/user.ashx?do=url&ser=2500&phone=windows";
        /// <summary>
        /// Each suffix that ends in "=" expects the caller to append the value directly after it;
        /// the constant itself applies no escaping.
        /// </summary>
        public const string _Get_QianDao_Url = "/api/user.ashx?do=qiandao&userid=";
        public const string _Get_Record_Url = "/api/user.ashx?do=recharge_record&enc=1&userid=";
        public const string _Get_Verification_Code = "/api/user.ashx?do=vercode&email=";
        public const string _Get_Registration = "/api/user.ashx?do=emailreg&email=";

        /// <summary>
        /// _Get_Login and _Get_Server hold the same text. GetLogin and CheckPayStatus use the
        /// first, GetServerList the second, so all three reach the same "email" method on the
        /// backend.
        /// </summary>
        public const string _Get_Login = "/api/user.ashx?app=pc_renmenia&do=email&ver=20.20.0&ser=2500&source=pc_zalrilio&phone=windows&email=";
        public const string _Get_Server = "/api/user.ashx?app=pc_renmenia&do=email&ver=20.20.0&ser=2500&source=pc_zalrilio&phone=windows&email=";

        /// <summary>
        /// Guest login query. BuildGuestLoginUrl places the caller's identity after "imei=", so for
        /// guests the identity string travels as the device parameter.
        /// </summary>
        public const string _Get_tempLogin = "/api/user.ashx?app=pc_renmenia&do=imei&ver=20.20.0&ser=2500&source=pc_zalrilio&phone=windows&imei=";
        /// <summary>
        /// Used only by the non-email branch of TryRegister, which escapes every value it appends.
        /// </summary>
        public const string _Get_Register = "/api/user.ashx?app=pc_renmenia&do=reg&enc=1&username=";

        public const string _Get_Config = "/api/user.ashx?do=server&id=";

        /// <summary>
        /// get_connect is requested by GetConnectConfig and check_connect by CheckUserHeartbeat;
        /// both send the user id, the device id and the selected server id.
        /// </summary>
        public const string _Get_Connect = "/api/user.ashx?do=get_connect&ser=2500&phone=windows&userid=";
        public const string _Check_Connect = "/api/user.ashx?do=check_connect&ser=2500&id=";

        /// <summary>
        /// In TlsTest this deadline applies to the TCP connect and to the TLS handshake separately.
        /// A probe can therefore run for about twice this long, plus any wait for the shared
        /// semaphore.
        /// </summary>
        private const int StartupApiTimeoutMs = 3000;
        /// <summary>
        /// Upper bound for one get_connect request. GetConnectConfig takes the smaller of this
        /// value and the time left in the current connection round.
        /// </summary>
        private const int ConnectConfigTimeoutMs = 15000;
        private const int ConnectProbeTimeoutMs = 8000;
        private const int ConnectApiMaxRetryRounds = 3;
        /// <summary>
        /// Pause after each retry status message, so that the text stays visible before the next
        /// step starts.
        /// </summary>
        private const int ConnectRetryStatusDelayMs = 200;
        private const bool ConnectApiRetryTestMode = false;
        private const bool ConnectApiRetryForceAllFailedForTest = false;
        /// <summary>
        /// One-shot latch for the startup race: the first usable reply clears it, and later usable
        /// replies in the same race are ignored.
        /// </summary>
        private static bool isFirstCalled = true;
        /// <summary>
        /// Set when the domain fallback phase of startup begins. After that, late failures from IP
        /// probes are not counted.
        /// </summary>
        private static bool isStartupFallbackCalled = false;
        /// <summary>
        /// Once true, GetMainURLs and HandleStartupApiFailure ignore every further startup reply
        /// until ResetStartupApiRace clears it.
        /// </summary>
        private static bool isStartupResolved = false;
        /// <summary>
        /// When set, failure of the whole IP list moves on to the domain fallback race instead of
        /// starting the splash window's emergency recovery.
        /// </summary>
        private static bool isStartupEmergencyListActive = false;
        /// <summary>
        /// Incremented by ResetStartupApiRace. GetMainURLs records it before its network await and
        /// drops the reply if it has changed, so probes left over from an earlier race cannot pick
        /// an endpoint.
        /// </summary>
        private static long startupProbeGeneration;
        /// <summary>
        /// Keys of app-ready reports that succeeded, in the form base|user|imei. Both sets are
        /// guarded by locking appReadyReportedKeys.
        /// </summary>
        private static readonly HashSet<string> appReadyReportedKeys = new HashSet<string>();
        /// <summary>
        /// Keys of reports whose request is still running. This keeps two concurrent calls with the
        /// same key from both sending a request.
        /// </summary>
        private static readonly HashSet<string> appReadyInFlightKeys = new HashSet<string>();
        /// <summary>
        /// Number of consecutive heartbeat failures that forces a disconnect. Any successful
        /// heartbeat sets the count back to zero.
        /// </summary>
        private const int HeartbeatFailThreshold = 60;

        /// <summary>
        /// Shared by PingTest and TlsTest, so at most 50 probes run at the same time; the rest wait
        /// in WaitAsync until a slot is released.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(50);

        /// <summary>
        /// Used instead of the credential URL whenever the password is the literal "temp". Neither
        /// the identity nor the IP is escaped here.
        /// </summary>
        internal static string BuildGuestLoginUrl(string identity, string deviceIp)
        {
            return Global.APP_API_URL + _Get_tempLogin + identity + "&ip=" + deviceIp;
        }

        /// <summary>
        /// Read-only views of the two test constants, so that other code can check them; both
        /// constants are false.
        /// </summary>
        public static bool IsConnectApiRetryTestMode => ConnectApiRetryTestMode;
        public static bool IsConnectApiRetryForceAllFailedForTest => ConnectApiRetryForceAllFailedForTest;

        /// <summary>
        /// Sends one backend request and always returns text, never null: either the reply or the
        /// exception prefix followed by a status code. For listed user.ashx methods it first tries
        /// ClientV2Session and falls back to a plain WebRequest when the session returns null. Only
        /// URI, web, timeout and cancellation exceptions are mapped to status codes; any other
        /// exception reaches the caller.
        /// </summary>
        public static async Task<string> CallWebAPI(string apiUriString, string parameter = "", int timeoutMs = 0,
            CancellationToken cancellation = default)
        {
            string result = null;
            try
            {
            // Cancelling either the caller's token or the timer set below cancels deadline.Token.
            // The linked source is disposed when the request finishes.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // A timeoutMs of zero or less sets no timer, so only the caller's token can stop
                // the request.
                if (timeoutMs > 0)
                    deadline.CancelAfter(timeoutMs);
                // The parameter is concatenated as-is. A result that is not a valid absolute URI
                // throws UriFormatException, which is mapped to the address error code below.
                Uri apiUri = new Uri(apiUriString + parameter);
                // Only requests to this path are offered to the session client. Any other host
                // path goes straight to WebRequest.
                if (apiUri.AbsolutePath.Equals("/api/user.ashx", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, a query of "?do=qiandao&userid=7" yields "qiandao", which is in
                    // the list below.
                    var method = (string)ClientV2Session.ParseQuery(apiUri.Query)["do"];
                    // The lookup is case-sensitive, so a method written in other letter case is
                    // sent by the plain WebRequest path instead.
                    if (Array.IndexOf(new[]
                        {
                            "email", "imei", "get_connect", "check_connect", "recharge_record", "rating",
                            "qiandao", "server", "serverall"
                        }, method) >= 0)
                    {
                        // The session call shares the deadline token, so the same timeout covers
                        // this attempt.
                        var clientReply = await ClientV2Session.Shared.SendLegacyAsync(apiUri, deadline.Token);
                        // A non-null session reply is returned unchanged, without any check for
                        // the prefix. A null reply means the session did not take the call, and
                        // the request is sent again below on the same deadline.
                        if (clientReply != null) return clientReply;
                    }
                }

                WebRequest webRequest = WebRequest.Create(apiUri);
                if (timeoutMs > 0)
                {
                    // Timeout and ReadWriteTimeout are set to the same value as the token
                    // deadline, so that the request's own timeouts match the caller's limit.
                    webRequest.Timeout = timeoutMs;
                    if (webRequest is HttpWebRequest http)
                        http.ReadWriteTimeout = timeoutMs;
                }
                // The reader receives both the timeout and the linked token. A null result from it
                // becomes the generic error code at the end of the method.
                result = await BoundedWebRequest.ReadAsync(webRequest, timeoutMs, deadline.Token);
            }
            }
            catch (UriFormatException ex)
            {
                // The log keeps only the part before "?", so query values such as passwords and
                // device ids are not written to the log.
                result = $"{_Exception_Prefix}{"CONNECTION_STATUS_ADDRESS_ERROR"}";
                FileLogger.Error("API", "CallWebAPI UriFormatException: " + StripQuery(apiUriString), ex);
            }
            catch (WebException ex)
            {
                result = $"{_Exception_Prefix}{"CONNECTION_STATUS_SERVER_ERROR"}";
                FileLogger.Log("API", "CallWebAPI WebException: " + StripQuery(apiUriString) + " (" + ex.Message + ")");
                Console.WriteLine(StripQuery(apiUriString));
            }
            catch (TimeoutException)
            {
                // A timeout, a cancellation and a web failure all produce the same server error
                // code, so callers cannot tell them apart by the returned string.
                result = $"{_Exception_Prefix}CONNECTION_STATUS_SERVER_ERROR";
            }
            catch (OperationCanceledException)
            {
                result = $"{_Exception_Prefix}CONNECTION_STATUS_SERVER_ERROR";
            }

            // Only a null reply from the reader reaches this fallback; every catch branch above
            // has already set a value.
            result = result ?? $"{_Exception_Prefix}{"CONNECTION_STATUS_ERROR"}";
            return result;
        }

        /// <summary>
        /// Cuts a URI at its first "?". For example, "host/api/user.ashx?do=email&amp;psw=x"
        /// becomes "host/api/user.ashx". Null or empty input is returned unchanged.
        /// </summary>
        private static string StripQuery(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return uri;
            int query = uri.IndexOf('?');
            return query >= 0 ? uri.Substring(0, query) : uri;
        }

        /// <summary>
        /// Sends an app_ready report once per base address, user and device, making at most three
        /// attempts. Being async void, each call returns to its caller at the first await, and each
        /// retry is a new call that is not awaited. Retries wait attempt×2 seconds: 2 s after the
        /// first attempt and 4 s after the second, and the third attempt is the last.
        /// </summary>
        public static async void ReportAppReadyIfUsable(string context, int attempt = 1)
        {
            try
            {
                var baseUrl = Global.APP_API_URL ?? "";
                var userId = Global.LoggedUserId ?? "";
                var imei = DeviceIdentity.GetImei() ?? "";
                // Reporting needs a base URL, a logged-in user id, a device id and a loaded server
                // database. Without them the attempt is only logged and retried later, because
                // login may still be filling these values.
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(imei) || Global.LocationDB == null)
                {
                    FileLogger.Log("API", $"AppReady not ready: context={context}, attempt={attempt}, baseEmpty={string.IsNullOrWhiteSpace(baseUrl)}, userEmpty={string.IsNullOrWhiteSpace(userId)}, imeiEmpty={string.IsNullOrWhiteSpace(imei)}, hasLocationDB={Global.LocationDB != null}");
                    if (attempt < 3)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
                        ReportAppReadyIfUsable(context, attempt + 1);
                    }
                    return;
                }

                // The key covers all three values. A new winning base address or another user
                // therefore allows a fresh report, even after an earlier key succeeded.
                var reportKey = $"{baseUrl}|{userId}|{imei}";
                // The check and the in-flight add happen under one lock, so two concurrent calls
                // with the same key cannot both pass this point.
                lock (appReadyReportedKeys)
                {
                    if (appReadyReportedKeys.Contains(reportKey) || appReadyInFlightKeys.Contains(reportKey))
                        return;
                    appReadyInFlightKeys.Add(reportKey);
                }

                // Every value is escaped. The app, source, version and ser values match the
                // constants in the login queries.
                var url = baseUrl + "/api/user.ashx?do=app_ready" +
                          "&userid=" + Uri.EscapeDataString(userId) +
                          "&imei=" + Uri.EscapeDataString(imei) +
                          "&app=pc_renmenia" +
                          "&source=" + Uri.EscapeDataString("pc_zalrilio") +
                          "&ver=" + Uri.EscapeDataString("20.20.0") +
                          "&ser=" + Uri.EscapeDataString("2500") +
                          "&enc=0";

                // CallWebAPI maps network failures to a prefixed string, so a failed send usually
                // arrives here as text rather than as an exception.
                var response = await Task.Run(() => CallWebAPI(url));
                // The in-flight mark is cleared before the reply is judged, so a retry for the
                // same key may start later.
                lock (appReadyReportedKeys)
                {
                    appReadyInFlightKeys.Remove(reportKey);
                }

                // Success is detected by searching the raw reply text for the result field,
                // written with or without a space after the colon. The JSON is not parsed.
                if (!response.Contains(_Exception_Prefix) && (response.Contains("\"result\": \"success\"") || response.Contains("\"result\":\"success\"")))
                {
                    lock (appReadyReportedKeys)
                    {
                        appReadyReportedKeys.Add(reportKey);
                    }
                    FileLogger.Log("API", $"AppReady success: context={context}, attempt={attempt}");
                    return;
                }

                // At most the first 80 characters of the reply are logged.
                FileLogger.Log("API", $"AppReady failed: context={context}, attempt={attempt}, response={response.Substring(0, Math.Min(response.Length, 80))}");
                if (attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
                    ReportAppReadyIfUsable(context, attempt + 1);
                }
            }
            catch (Exception ex)
            {
                // The key is rebuilt from the current global values because the variable set in
                // the try block is out of scope here.
                var reportKey = $"{Global.APP_API_URL ?? ""}|{Global.LoggedUserId ?? ""}|{DeviceIdentity.GetImei() ?? ""}";
                lock (appReadyReportedKeys)
                {
                    appReadyInFlightKeys.Remove(reportKey);
                }
                FileLogger.Error("API", $"AppReady exception: context={context}, attempt={attempt}", ex);
                if (attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
                    ReportAppReadyIfUsable(context, attempt + 1);
                }
            }
        }

        /// <summary>
        /// Probes one startup candidate through ClientProbes.RequestAPI. The first usable reply in
        /// the current race sets the base address and opens the login step on the splash window.
        /// Unusable replies and exceptions are counted by HandleStartupApiFailure. Being async
        /// void, calls for all candidates run concurrently.
        /// </summary>
        public static async void GetMainURLs(string url, bool isFallbackProbe = false)
        {
            // The generation is recorded before the network await, so the reply can be matched
            // against the race it was started for.
            var generation = Interlocked.Read(ref startupProbeGeneration);
            try
            {
                var reply = await ClientProbes.RequestAPI(url);
                // The reply is dropped if another probe has already won or if ResetStartupApiRace
                // ran while this request was in flight.
                if (isStartupResolved || generation != Interlocked.Read(ref startupProbeGeneration)) return;
                if (reply.Usable)
                {
                    // Together with isStartupResolved, this makes the selection one-shot. A second
                    // usable reply in the same race changes nothing.
                    if (isFirstCalled)
                    {
                        isFirstCalled = false;
                        isStartupResolved = true;
                        Global.APP_API_URL = url;
                        // The failure count is cleared, so the connection-time retry race that
                        // shares this counter starts from zero.
                        Global.apiFailedCount = 0;
                        FileLogger.Log("API", "Startup API selected: " + url);
                        Global.SplashWindow.GoToLogin();
                    }
                }
                else
                {
                    // An unusable reply counts as a failure of this candidate in the current
                    // phase.
                    HandleStartupApiFailure(url, isFallbackProbe);
                    Console.WriteLine("{0} Response Time : {1}", url, "Server broken");
                }
            }
            catch (Exception ex)
            {

                Console.WriteLine(ex.Message);
                FileLogger.Error("API", "GetMainURLs failed: " + url, ex);
                // Only the generation is checked here. HandleStartupApiFailure tests
                // isStartupResolved itself.
                if (generation != Interlocked.Read(ref startupProbeGeneration)) return;
                HandleStartupApiFailure(url, isFallbackProbe);
                Console.WriteLine("{0} Response Time : {1}", url, "Server broken");
            }
        }

        /// <summary>
        /// Counts one failed startup probe against the size of its phase list. When every IP
        /// candidate has failed, it either starts the domain race (emergency list active) or hands
        /// over to the splash window's emergency recovery. When every fallback candidate has
        /// failed, it also hands over to that recovery.
        /// </summary>
        private static void HandleStartupApiFailure(string url, bool isFallbackProbe)
        {
            if (isStartupResolved) return;
            // Once the domain race has begun, IP probes that are still outstanding would otherwise
            // add to the counter that the fallback phase has just reset.
            if (isStartupFallbackCalled && !isFallbackProbe)
            {
                FileLogger.Log("API", "Startup API late IP failure ignored after fallback started: " + url);
                return;
            }
            Global.apiFailedCount++;
            // Math.Max makes an empty list need a single failure. For example, with three IP
            // candidates, the first two failures log 1/3 and 2/3 and return; the third reaches 3/3
            // and ends the phase.
            int totalCount = isFallbackProbe ? Math.Max(Global.apiFallbackURLList.Count, 1) : Math.Max(Global.apiURLList.Count, 1);
            FileLogger.Log("API", $"Startup API failed: {url}, progress={Global.apiFailedCount}/{totalCount}, fallback={isFallbackProbe}");
            if (Global.apiFailedCount < totalCount) return;

            if (!isFallbackProbe)
            {
                // The emergency list gets a second chance through the domain fallbacks before
                // recovery starts.
                if (isStartupEmergencyListActive)
                {
                    StartStartupFallbackAPIRace();
                    return;
                }
                Global.SplashWindow.BeginEmergencyApiRecovery(false);
            }
            else
            {
                FileLogger.Log("API", "Fallback API failed; showing network error window");
                Global.SplashWindow.BeginEmergencyApiRecovery(false);
            }
        }

        /// <summary>Resets startup race state and probes all startup candidates.</summary>
        public static void ResetStartupApiRace()
        {
            // The generation is bumped first, so probes from any earlier race are discarded before
            // the flags are cleared for the new one.
            Interlocked.Increment(ref startupProbeGeneration);
            isFirstCalled = true;
            isStartupFallbackCalled = false;
            isStartupResolved = false;
            isStartupEmergencyListActive = false;
            Global.apiFailedCount = 0;
            // The new race probes the IP list and the fallback list together, IP entries first.
            ClientProbes.BeginAPI(Global.apiURLList.Cast<string>().Concat(Global.apiFallbackURLList.Cast<string>()));
        }

        /// <summary>Marks the startup list as an OSS-verified emergency list.</summary>
        public static void MarkStartupEmergencyListActive()
        {
            isStartupEmergencyListActive = true;
        }

        /// <summary>Starts domain fallback probes only after every startup IP candidate fails.</summary>
        public static void StartStartupFallbackAPIRace()
        {
            // One-shot until ResetStartupApiRace clears the flag, so repeated exhaustion of the IP
            // list starts at most one domain race.
            if (isStartupFallbackCalled) return;
            isStartupFallbackCalled = true;
            // The counter restarts at zero because the fallback phase is measured against the
            // fallback list size.
            Global.apiFailedCount = 0;
            // The built-in recovery domain is placed at the end of the list before the count is
            // logged and the probes start.
            EnsureDomainFallbackAPIs();
            FileLogger.Log("API", $"All IP APIs failed; trying domain fallback APIs: {Global.apiFallbackURLList.Count}");
            // GetMainURLs is async void, so every fallback probe starts here without waiting for
            // the previous one.
            for (int i = 0; i < Global.apiFallbackURLList.Count; i++)
            {
                var fallbackUrl = (string)Global.apiFallbackURLList[i];
                GetMainURLs(fallbackUrl, true);
            }
        }

        /// <summary>
        /// isNotCallAPI set to true means that no candidate has won the current race. The first
        /// GetAPIFrom* probe that succeeds clears it and reruns the original call.
        /// </summary>
        private static void ResetAPIRetryRace()
        {
            Global.isNotCallAPI = true;
            Global.apiFailedCount = 0;
            Global.IsAPIFallbackPhase = false;
        }

        /// <summary>
        /// Starts connection-time per-endpoint API retry. IP endpoints are first;
        /// domain endpoints are the fallback phase.
        /// </summary>
        private static void StartAPIRetryRace(Action<string> probe)
        {
            // Each element is passed to the probe callback, usually a GetAPIFrom* method bound to
            // the original call's arguments. The callbacks are async void, so all probes run
            // concurrently.
            ResetAPIRetryRace();
            // With no IP endpoints, the race starts directly in the fallback phase, so
            // RecordAPIRetryFailure measures failures against the fallback list from the first
            // probe.
            if (Global.apiURLList.Count == 0)
            {
                Global.IsAPIFallbackPhase = true;
                EnsureDomainFallbackAPIs();
                FileLogger.Log("API", $"No IP retry APIs; probing domain fallback APIs: {Global.apiFallbackURLList.Count}");
                foreach (string fallbackUrl in Global.apiFallbackURLList)
                    probe(fallbackUrl);
                return;
            }
            FileLogger.Log("API", $"Probing IP retry APIs first: {Global.apiURLList.Count}");
            foreach (string apiurl in Global.apiURLList)
                probe(apiurl);
        }

        /// <summary>
        /// Keeps the built-in recovery domain present exactly once, at the end of the fallback list.
        /// </summary>
        private static void EnsureDomainFallbackAPIs()
        {
            // Every copy is removed before one is appended. For example, [a, R, b, R] becomes [a,
            // b, R], where R is the recovery domain.
            while (Global.apiFallbackURLList.Contains("https://fallback.example"))
                Global.apiFallbackURLList.Remove("https://fallback.example");
            Global.apiFallbackURLList.Add("https://fallback.example");
        }

        /// <summary>
        /// Counts one failed probe in the connection-time race. When the count reaches the size of
        /// the current phase list, the IP phase switches to the fallback phase and probes every
        /// domain; when the fallback phase is exhausted, allFailed runs, typically to open an error
        /// window.
        /// </summary>
        private static void RecordAPIRetryFailure(string url, Action<string> probe, Action allFailed)
        {
            // IP failures that arrive after the switch to the fallback phase are ignored, so only
            // domain probes count toward the fallback total.
            if (Global.IsAPIFallbackPhase && Global.IsIpApiUrl(url)) return;
            Global.apiFailedCount++;
            // For example, with IPs [A, B] and fallbacks [R]: A fails (1/2), B fails (2/2) and the
            // phase switches with the count at zero; R fails (1/1) and allFailed runs.
            int totalCount = Global.IsAPIFallbackPhase ? Math.Max(Global.apiFallbackURLList.Count, 1) : Math.Max(Global.apiURLList.Count, 1);
            FileLogger.Log("API", $"API retry failed: {url}, progress={Global.apiFailedCount}/{totalCount}, fallback={Global.IsAPIFallbackPhase}");
            if (Global.apiFailedCount < totalCount) return;

            if (!Global.IsAPIFallbackPhase)
            {
                Global.IsAPIFallbackPhase = true;
                // The counter is reset before the domain probes start, because they are measured
                // against the fallback list size.
                Global.apiFailedCount = 0;
                EnsureDomainFallbackAPIs();
                FileLogger.Log("API", $"All IP retry APIs failed; probing domain fallback APIs: {Global.apiFallbackURLList.Count}");
                foreach (string fallbackUrl in Global.apiFallbackURLList)
                    probe(fallbackUrl);
                return;
            }
            allFailed?.Invoke();
        }

        /// <summary>
        /// Copies the IP list into a new list, without blank or duplicate entries and keeping the
        /// original order. Later changes to the global list, such as the clear in
        /// RefreshConnectApiListFromOss, do not alter a list already handed to the pipeline.
        /// </summary>
        private static List<string> BuildConnectRetryIpCandidates()
        {
            var result = new List<string>();
            foreach (string url in Global.apiURLList)
            {
                if (!string.IsNullOrWhiteSpace(url) && !result.Contains(url))
                    result.Add(url);
            }
            return result;
        }

        /// <summary>
        /// Works like the IP builder, after moving the recovery domain to the end, so it is tried
        /// last.
        /// </summary>
        private static List<string> BuildConnectRetryFallbackCandidates()
        {
            var result = new List<string>();
            EnsureDomainFallbackAPIs();
            foreach (string url in Global.apiFallbackURLList)
            {
                if (!string.IsNullOrWhiteSpace(url) && !result.Contains(url))
                    result.Add(url);
            }
            return result;
        }

        /// <summary>
        /// Shows a retry message only while the request is live, then waits through the round's
        /// delay, which also receives the request id.
        /// </summary>
        private static async Task ShowConnectRetryStatusAsync(string message, int requestId)
        {
            if (!Global.IsLiveConnectRequest(requestId)) return;
            UpdateConnectRetryStatus(message);
            FileLogger.Log("API", "Connect retry status: " + message);
            await Global.ConnectionRound.DelayAsync(ConnectRetryStatusDelayMs, requestId);
        }

        /// <summary>
        /// Pulls a fresh encrypted OSS list and applies it while the connection round is still live.
        /// </summary>
        private static async Task<bool> RefreshConnectApiListFromOss(ConnectionAttemptPolicy round, int requestId, CancellationToken token)
        {
            // Downloads the encrypted endpoint list, parses it with the decoder and the recovery
            // domain, stores it in the registry and replaces both global lists. Each network or
            // parse step is followed by a check that the same round object is current and the
            // request is live; if not, it returns false without touching the lists. Any exception
            // also ends in false.
            try
            {
                string encrypted;
                // The timeout lies between 1 ms and 5000 ms. For example, 12000 ms left in the
                // round gives 5000 ms, 300 ms gives 300 ms, and 0 or a negative value gives 1 ms.
                using (var http = new HttpClient
                {
                    Timeout = TimeSpan.FromMilliseconds(Math.Max(1,
                        Math.Min(5000, round.RemainingMilliseconds(requestId))))
                })
                {
                    // A response larger than 256 KiB fails to buffer, and the exception handler
                    // turns that into false.
                    http.MaxResponseContentBufferSize = 256 * 1024;
                    using (var response = await http.GetAsync("https://lists.example/api_list.json",
                        token))
                    {
                        if (!response.IsSuccessStatusCode) return false;
                        encrypted = await response.Content.ReadAsStringAsync();
                    }
                }
                token.ThrowIfCancellationRequested();
                // ReferenceEquals means a newer round object invalidates this refresh, even when
                // the request id still matches.
                if (!ReferenceEquals(Global.ConnectionRound, round) || !Global.IsLiveConnectRequest(requestId))
                    return false;
                // TryDecodeApiList decrypts and checks the JSON. Any exception raised while
                // parsing is caught below and the refresh reports false.
                var verified = VerifiedConnectionApiList.Parse(encrypted,
                    new Func<string, string>(TryDecodeApiList), "https://fallback.example");
                token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(Global.ConnectionRound, round) || !Global.IsLiveConnectRequest(requestId))
                    return false;
                // The encrypted text is stored before the lists change. The save step decodes it
                // again and skips the write when the stored value is the same.
                SaveEncApiListToRegistry(verified.Encrypted);
                // Clear followed by AddRange replaces the contents in place, so code that keeps a
                // reference to these list objects sees the new entries.
                Global.apiURLList.Clear();
                Global.apiURLList.AddRange(verified.Ips);
                Global.apiFallbackURLList.Clear();
                Global.apiFallbackURLList.AddRange(verified.Domains);
                FileLogger.Log("API", "Connection OSS list verified; same round will re-race current endpoints");
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception type is logged.
                FileLogger.Log("API", "Connection OSS recovery ended: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Logs in with an email and password, or as a guest when the password is "temp". Guests go
        /// through CallWebAPI; others go through ClientV2Session.LoginLegacyAsync. The decrypted
        /// "sys" entries set LoginStatus and the account globals, and the server and product lists
        /// are rebuilt. A failure string, a JSON error or any other exception starts the retry
        /// race, whose winner calls GetLogin again. A ClientV2Failure goes to
        /// HandleCredentialFailure and is not retried.
        /// </summary>
        public static async void GetLogin(string email, string password, string deviceIp, string deviceSeries, bool manual = false)
        {
            FileLogger.Log("API", $"GetLogin: email={email}, isTemp={password == "temp"}");
            try
            {
                var result = "";

                // Values are appended unescaped. Only the guest branch below sends this string;
                // the credential branch passes the separate values to LoginLegacyAsync.
                string loginAPI = Global.APP_API_URL + _Get_Login + email
                                + "&psw=" + password + "&ip=" + deviceIp + "&imei=" + deviceSeries;
                if (password == "temp")// guest user
                {
                    loginAPI = BuildGuestLoginUrl(email, deviceIp);
                }

                // 添加系统语言参数
                string langCode = System.Globalization.CultureInfo.InstalledUICulture.Name;

                // 提取语言代码
                if (langCode.Length > 2) {
                    // The OS install language is reduced to its language part, for example "zh-CN"
                    // becomes "zh". A two-letter name is kept as it is.
                    langCode = langCode.Split('-')[0];
                }

                loginAPI = loginAPI + "&lang=" + langCode;

                // 添加协议参数
                loginAPI = loginAPI + "&lei=v2ray";

                // 添加时间戳参数
                loginAPI = loginAPI + "&timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The server receives both the local clock reading and the local time zone's
                // display name.
                loginAPI = loginAPI + "&timezone=" + TimeZoneInfo.Local.DisplayName;

                if (password == "temp")
                {
                    result = await CallWebAPI(loginAPI);
                }
                else
                {
                    result = await ClientV2Session.Shared.LoginLegacyAsync(
                        Global.APP_API_URL, email, password, deviceIp, deviceSeries, manual);
                }

                // The prefix is the only failure signal tested here. Any other reply is expected
                // to be Base64 AES text.
                if (!result.Contains(_Exception_Prefix))
                {
                    // A reply that fails to decrypt yields null, and parsing null throws; the
                    // general handler below then starts the retry race.
                    var sysObj = JObject.Parse(AesCbcDecryptBase64(result.ToString()));
                    // Every entry in "sys" is processed in order. The window callback at the end
                    // of the loop runs once per entry, and fields set by a later entry overwrite
                    // earlier ones.
                    var akjdlkjfa = JArray.Parse(sysObj["sys"].ToString());
                    foreach (var item in akjdlkjfa)
                    {
                        var aa = JObject.Parse(item.ToString());
                        // The force-update policy sees each entry before any field is read, so it
                        // can act even when the entry is an error marker.
                        ForceUpdatePolicy.Accept(aa);
                        var username = aa["username"].ToObject<string>();
                        // The reply marks a wrong account with the username "user_erro" and a
                        // wrong password with "erro". Both set only the status, so the window can
                        // show the matching error.
                        if (username == "user_erro")// 账号不正确
                        {
                            FileLogger.Log("API", "GetLogin: account incorrect (user_erro)");
                            Global.LoginStatus = Global.LOGIN_ACCOUNT_INCORRECT;
                        }
                        else if (username == "erro")// 密码输入不正确
                            {
                            FileLogger.Log("API", "GetLogin: password incorrect (erro)");
                            Global.LoginStatus = Global.LOGIN_PASSWORD_INCORRECT;
                        }
                        else
                        {
                            // Status 204 marks an account with no plan or an expired plan, and 201
                            // an active plan. An empty expiration gives 204 and a blank date; an
                            // expiration earlier than the local clock gives 204; a later one gives
                            // 201.
                            if (aa["expiration"].ToObject<string>().Equals(""))
                            {
                                Global.LoginStatus = 204;
                                Global.ExpiredDate = "";
                            }
                            else
                            {
                                var dt = aa["expiration"].ToObject<DateTime>();
                                if (DateTime.Now >= dt)
                                {
                                    Global.LoginStatus = 204;
                                }
                                else
                                {
                                    Global.LoginStatus = 201;
                                }

                                Global.ExpiredDate = dt.ToString();
                            }

                            // The cast yields null only for a missing or JSON-null username; in
                            // that case the typed email is stored.
                            Global.LoggedInUser = (string)aa["username"] ?? email;
                            // Enrolled sessions store the session's auxiliary password instead of
                            // the typed one. For authenticated guests it is replaced again below
                            // with the password from the reply.
                            Global.Password = ClientV2Session.Shared.State.Enrolled
                                ? ClientV2Session.Shared.State.AuxiliaryPassword
                                : password;

                            // ToObject on a missing field throws NullReferenceException. A reply
                            // without port or userid therefore ends in the general handler and the
                            // retry race, even though some globals are already set.
                            Global.LoggedShowInUser = aa["username"].ToObject<string>(); ;
                            Global.LoggedUserPort = aa["port"].ToObject<string>(); ;
                            Global.LoggedUserId = aa["userid"].ToObject<string>(); ;
                            // A missing uuid reaches the cache as an empty string, because
                            // GetStringField returns "" for absent or null fields.
                            ClientProbes.CacheIdentity(Global.LoggedUserId, GetStringField(aa,"uuid"));
                            // A "login" value of "no" marks an authenticated guest, whose password
                            // then comes from the server.
                            Global.AuthenticatedGuest = (string)aa["login"] == "no";
                            if (Global.AuthenticatedGuest)
                                Global.Password = (string)aa["password"] ?? "";
                            AppNoticeCenter.AcceptLogin(
                                (string)aa["notification_session"], Global.LoggedUserId);

                            Global.VPN_PROTOCOL = "V2Ray";
                            Global.RECHARGE_URL = aa["recharge_url"].ToObject<string>(); ;
                            Global.QIANDAO_URL = aa["qiandao_url"].ToObject<string>(); ;
                            Global.RATING_URL = aa["rating_url"].ToObject<string>(); ;
                            Global.UPDATE_URL = aa["update_url_user"].ToObject<string>(); ;
                            Global.Notice = aa["notice"].ToObject<string>(); ;
                            Global.AGENT_URL = aa["agent"].ToObject<string>(); ;
                            // linktime must be a JSON value convertible to int; anything else
                            // throws to the general handler.
                            Global.LINK_TIME = aa["linktime"].ToObject<int>(); ;
                            Global.IMAGE_URL = aa["img_url"].ToObject<string>(); ;
                            Global.IMAGE_LINK = aa["img_link"].ToObject<string>(); ;
                            // share_url is optional; ApplySharePayload treats null as empty and
                            // falls back to default share text.
                            ApplySharePayload(aa["share_url"]?.ToObject<string>());
                            Global.user_routing_show = aa["routing_show"].ToObject<string>(); ;
                            // The routing mode arrives as a string and is parsed with int.Parse,
                            // so "1" gives 1 and a non-numeric value throws to the general
                            // handler. InjectRouting reads this value, and 0 disables its rule
                            // changes.
                            Global.user_routing_mode = int.Parse(aa["routing"].ToObject<string>()); ;
                            FileLogger.Log("API", $"GetLogin routing: routing_show='{Global.user_routing_show}', routing={Global.user_routing_mode}");

                            Console.WriteLine("[routing] 显示: " + Global.user_routing_show + "  数值：" + Global.user_routing_mode.ToString());

                            // rating is optional and defaults to "", while rating_show, rating_num
                            // and rating_link are required fields.
                            Global.rating = aa.ContainsKey("rating") ? aa["rating"].ToObject<string>() : ""; 
                            Global.rating_show = aa["rating_show"].ToObject<string>();
                            Global.rating_num = aa["rating_num"].ToObject<string>();
                            Global.rating_link = aa["rating_link"].ToObject<string>();
                            Console.WriteLine("[rating] rating=" + Global.rating + " 显示： " + Global.rating_num + "  url：" + Global.rating_link);

                            // Both fields are optional, with defaults of "" and "0".
                            Global.net_test_url = aa.ContainsKey("net_test_url") ? aa["net_test_url"].ToObject<string>() : "";
                            Global.ShowInvite = aa.ContainsKey("show_invite") ? aa["show_invite"].ToObject<string>() : "0";

                            //加载API Server 成功以后 save 到注册列表

                            var encApiList = sysObj.Value<string>("api_list");
                            Console.WriteLine("[API_list] encApiList length: " + (encApiList?.Length ?? 0));
                            // The list comes from the top level of the reply, not from the entry.
                            // The save step skips blank or undecodable text and unchanged values,
                            // so calling it once per entry repeats no write.
                            SaveEncApiListToRegistry(encApiList);

                            // Parse server list — handle missing/null server node gracefully
                            var serverList = new List<LocationData>();
                            // Server parsing has its own guard: any failure is logged and leaves
                            // serverList as far as it got, so login still completes and the
                            // existing server database is kept.
                            try
                            {
                                var serverToken = sysObj["server"];
                                if (serverToken == null || serverToken.Type == JTokenType.Null)
                                {
                                    FileLogger.Error("API", "GetLogin: response missing 'server' object", null);
                                }
                                else
                                {
                                    // FromObject converts the "server" token. If it is not a JSON
                                    // object, this throws and the guard above handles it.
                                    var serverListToken = JObject.FromObject(serverToken)["serverList"];
                                    if (serverListToken == null || serverListToken.Type == JTokenType.Null)
                                    {
                                        FileLogger.Error("API", "GetLogin: response missing 'server.serverList'", null);
                                    }
                                    else
                                    {
                                        var serverArray = JArray.Parse(serverListToken.ToString());
                                        foreach (var serverEntry in serverArray)
                                        {
                                            try
                                            {
                                                // A missing id, area, server_name, server_burden,
                                                // ip, ovpn, config, net or tls field throws inside
                                                // this entry, and only this entry is skipped.
                                                var serverdata = JObject.Parse(serverEntry.ToString());
                                                int id = serverdata["id"].ToObject<int>();
                                                string area = serverdata["area"].ToObject<string>();
                                                string name = serverdata["server_name"].ToObject<string>();
                                                string burden = serverdata["server_burden"].ToObject<string>();
                                                string ip = serverdata["ip"].ToObject<string>();
                                                string isOVPN = serverdata["ovpn"].ToObject<string>();
                                                string config = serverdata["config"].ToString();
                                                JObject configObj = JObject.Parse(config);
                                                string net = configObj["net"].ToObject<string>();
                                                string tls = configObj["tls"].ToObject<string>();
                                                int ping = 0;
                                                string statusVisibility = "Hidden";
                                                // Paths are built from area and burden. For example,
                                                // area "us" with burden "40" gives
                                                // "/Image/flag/us_flag.png",
                                                // "/Image/burden_40%25.png", the text "40%" and the
                                                // yellow colour. Ping 0 and a hidden status stand
                                                // until a measurement is made.
                                                LocationData location = new LocationData() {
                                                    Location_Id = id,
                                                    Location = name,
                                                    ConfContent = ip,
                                                    FlagURL = "/Image/flag/" + area + "_flag.png",
                                                    BurdenURL = "/Image/burden_" + burden + "%25.png",
                                                    BurdenColor = GetBurdenColor(burden),
                                                    BurdenText = burden + "%",
                                                    Area = area,
                                                    Net = net,
                                                    Tls = tls,
                                                    Ping = ping,
                                                    StatusVisibility = statusVisibility,
                                                };
                                                serverList.Add(location);
                                            }
                                            catch (Exception entryEx)
                                            {
                                                FileLogger.Error("API", "GetLogin: skipped malformed server entry", entryEx);
                                            }
                                        }
                                        // The cache is written only if at least one entry parsed,
                                        // and it stores the whole raw array, including entries
                                        // that were skipped above.
                                        if (serverList.Count > 0)
                                            SaveServerListToRegistry(serverArray.ToString());
                                    }
                                }
                            }
                            catch (Exception serverParseEx)
                            {
                                FileLogger.Error("API", "GetLogin: server list parse failed", serverParseEx);
                            }

                            FileLogger.Log("API", $"GetLogin: parsed {serverList.Count} server(s)");

                            //Recharge info products
                            var productList = JArray.Parse(JObject.FromObject(sysObj["product"])["productList"].ToString());
                            // Unlike the server list, product parsing has no local guard. A
                            // missing product object or field throws to the general handler and
                            // the retry race. The list is cleared first, so a throw halfway leaves
                            // it partly filled.
                            Global.ProductList.Clear();
                            foreach (var plist in productList)
                            {
                                var product = JObject.Parse(plist.ToString());
                                string title = product["title"].ToObject<string>();
                                string priceMonthUS = product["price_month"].ToObject<string>();
                                string priceMonthCN = product["price_month_alipay"].ToObject<string>();
                                string devices = product["devices"].ToObject<string>();
                                string total = product["total"].ToObject<string>();
                                string totalCN = product["total_alipay"].ToObject<string>();
                                string urlstripecard = product["check_url_stripe_card"].ToObject<string>();
                                string urlpaypal = product["check_url_paypal"].ToObject<string>();
                                string urlalipay = product["check_url_alipay"].ToObject<string>();
                                string urlbitpay = product["check_url_bitpay"].ToObject<string>();

                                string urlkakaopay = product["check_url_kakaopay"].ToObject<string>();
                                string urldanapay = product["check_url_dana"].ToObject<string>();
                                string urlwechatpay = product["check_url_wechatpay"].ToObject<string>();
                                string urlapplepay = product["check_url_applepay"].ToObject<string>();
                                string urlgooglepay = product["check_url_googlepay"].ToObject<string>();
                                string priceDetail = product["price_detail"].ToObject<string>();

                                ProductData productData = new ProductData()
                                {
                                    Title = title,
                                    MonthPriceUS = priceMonthUS,
                                    MonthPriceCN = priceMonthCN,
                                    Devices = devices,
                                    TotalPriceUS = total,
                                    TotalPriceCN = totalCN,
                                    URLCard = urlstripecard,
                                    URLPaypal = urlpaypal,
                                    URLAlipay = urlalipay,
                                    URLBitpay = urlbitpay,
                                    URLKakaopay = urlkakaopay,
                                    URLDanapay = urldanapay,
                                    URLWechatpay = urlwechatpay,
                                    URLApplepay = urlapplepay,
                                    URLGooglepay = urlgooglepay,
                                    PriceDetail = priceDetail
                                };
                                // Each product is appended in reply order, and the purchase views
                                // read them from Global.ProductList.
                                Global.ProductList.Add(productData);
                            }

                            if (serverList.Count == 0)
                            {
                                // The endpoint answered, so a retry race would only re-run this login without
                                // end; as GetServerList does, the existing list is kept and the login goes on.
                                FileLogger.Error("API", "GetLogin: 0 servers parsed, keeping existing list", null);
                            }
                            else
                            {
                                // The database is replaced only when at least one server parsed,
                                // so an empty reply keeps whatever list was shown before.
                                Global.LocationDB = new LocationDB(serverList);
                                FileLogger.Log("API", $"GetLogin: Global.LocationDB set with {serverList.Count} servers");
                                // The view model is updated on the UI dispatcher. The closure
                                // captures serverDb, so it assigns the database built here even if
                                // Global.LocationDB changes before the callback runs.
                                if (Global.FilteredListviewModel != null && Application.Current != null)
                                {
                                    var serverDb = Global.LocationDB;
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        if (Global.FilteredListviewModel != null)
                                            Global.FilteredListviewModel.LocationDataStore = serverDb;
                                    }));
                                }
                            }

                        }
                        // LoginWindowStatus chooses which window reads the outcome. The call runs
                        // for error entries too, so the window shows the status set above.
                        if (Global.LoginWindowStatus)
                            Global.LoginWindow.TryLogin();
                        else
                            Global.RegisterWindow.CheckLogin();
                    }
                }
                else
                {
                    // A failure string starts the retry race. Each candidate is probed by
                    // GetAPIFromLogin with the same arguments, and the winner calls this method
                    // again.
                    StartAPIRetryRace(api => { GetAPIFromLogin(api, email, password, deviceIp, deviceSeries, manual); });
                }
            }
            catch (ClientV2Failure failure)
            {
                // Credential errors skip the retry race, because another endpoint would refuse the
                // same credentials.
                HandleCredentialFailure(failure);
            }
            catch (JsonReaderException jex)
            {
                Console.WriteLine(jex.Message);
                FileLogger.Error("API", "GetLogin JSON parse failed", jex);
                // A reply that is not JSON is treated like an unreachable endpoint, so other
                // candidates are probed.
                StartAPIRetryRace(api => { GetAPIFromLogin(api, email, password, deviceIp, deviceSeries, manual); });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                FileLogger.Error("API", "GetLogin failed", ex);
                StartAPIRetryRace(api => { GetAPIFromLogin(api, email, password, deviceIp, deviceSeries, manual); });
            }
        }

        /// <summary>
        /// Probes one candidate during the login retry race. On success, the first probe to claim
        /// the race under the lock becomes the base address and reruns GetLogin. On failure, the
        /// probe is counted by RecordAPIRetryFailure, which may start the fallback phase or finally
        /// show the error window.
        /// </summary>
        public static async void GetAPIFromLogin(string url, string email, string password, string deviceIp, string deviceSeries, bool manual = false)
        {
            FileLogger.Log("API", "GetAPIFromLogin: fallback url=" + url);
            try
            {
                var result = "";
                // Result waits for CallWebAPI on a pool thread. An exception it raises comes back
                // wrapped in AggregateException and is handled by the catch below as a failed
                // probe.
                await Task.Run(() => result = CallWebAPI(url + _Get_Url).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    bool wasCurrentWinner = false;
                    // The test and the clear happen under one lock, so only one concurrent
                    // successful probe becomes the winner. The others finish without counting a
                    // failure.
                    lock (Global.isNotCallAPILock)
                    {
                        if (Global.isNotCallAPI)
                        {
                            Global.isNotCallAPI = false;
                            wasCurrentWinner = true;
                        }
                    }
                    if (wasCurrentWinner)
                    {
                        Console.WriteLine("Get Login: Selected server: {0}", url);
                        FileLogger.Log("API", "GetAPIFromLogin: winning url=" + url + ", recursing GetLogin");
                        Global.APP_API_URL = url;
                        Global.apiFailedCount = 0;
                        // If this second login also fails, GetLogin starts a new race, resetting
                        // the counter and the phase.
                        GetLogin(email, password, deviceIp, deviceSeries, manual);
                    }
                }
                else
                {
                    // The error callback picks the login or the register window by
                    // LoginWindowStatus, just as GetLogin does when it reports its result.
                    RecordAPIRetryFailure(url, api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries, manual), () =>
                    {
                        if (Global.LoginWindowStatus)
                            Global.LoginWindow.goErrorWindow();
                        else
                            Global.RegisterWindow.goErrorWindow();
                    });
                    Console.WriteLine("Login {0} Response Time : {1}", url, "Server broken");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetAPIFromLogin failed: url=" + url, ex);
                Console.WriteLine(ex.Message);
                RecordAPIRetryFailure(url, api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries, manual), () =>
                {
                    if (Global.LoginWindowStatus)
                        Global.LoginWindow.goErrorWindow();
                    else
                        Global.RegisterWindow.goErrorWindow();
                });
                Console.WriteLine("Login {0} Response Time : {1}", url, "Server broken");
            }
        }


        /// <summary>
        /// Requests the connection configuration for the selected server and launches it. The
        /// request id, server id, automatic flag and round are captured first. The pipeline then
        /// tries endpoints, checks replies and can reload the endpoint list; the first valid row is
        /// accepted or leads to a server-denied notice. Stale replies are dropped at every step,
        /// and each exception type ends the attempt with its own message.
        /// </summary>
        public static async void GetConnectConfig(string userid, string protocol, string imei, int retryRound = 0)
        {
            // While a forced update is pending, no connection request is made at all.
            if (ForceUpdatePolicy.BlockConnection())
                return;
            // These snapshots are compared again after each await. If the user switches server or
            // starts a new attempt meanwhile, this reply is discarded.
            var requestId = Global.ConnectRequestId;
            var requestedServerId = Global.ServerLocation?.Location_Id ?? 0;
            var isAutomatic = Global.ConnectionRound?.Automatic == true;
            FileLogger.Log("API", $"GetConnectConfig: requestId={requestId}, userid={userid}, protocol={protocol}, serverId={requestedServerId}, routing_mode={Global.user_routing_mode}, retryRound={retryRound}");
            var round = Global.ConnectionRound;
            if (!Global.IsLiveConnectRequest(requestId)) return;
            try
            {
                // A missing selected server gives 0 and ends the request before anything is sent.
                if (requestedServerId <= 0)
                {
                    FileLogger.Log("API", "GetConnectConfig skipped: no selected server");
                    return;
                }
                // The query is appended to whichever base address the pipeline tries. retryRound
                // is only written to the log above.
                var connectQuery = _Get_Connect + userid +
                    "&lei=" + protocol + "&imei=" + imei +
                    "&serverid=" + requestedServerId +
                    "&routing=" + Global.user_routing_mode +
                    ConnectionNodeSelection.Query(round, isAutomatic);

                // The arguments, in order: a liveness check, the request (its timeout is the
                // smaller of 15000 ms and the time left, e.g. 9000 ms left gives 9000 ms), a reply
                // validator, a network-error classifier, the IP and fallback candidate builders, a
                // probe, the list reload and the winner commit.
                var result = await ConnectionConfigurationPipeline.RequestAsync(
                    round, requestId, Global.APP_API_URL,
                    () => ReferenceEquals(Global.ConnectionRound, round) && Global.IsLiveConnectRequest(requestId),
                    (api, token) => CallWebAPI(api + connectQuery, "",
                        Math.Min(ConnectConfigTimeoutMs, round.RemainingMilliseconds(requestId)), token),
                    reply =>
                    {
                        // A reply counts as valid only if it decrypts and parses either as an
                        // object or as an array whose items are all objects. For example,
                        // "[{…},{…}]" passes and "[1]" does not.
                        if (string.IsNullOrWhiteSpace(reply) || reply.Contains(_Exception_Prefix)) return false;
                        try
                        {
                            var decoded = JToken.Parse(AesCbcDecryptBase64(reply));
                            return decoded is JObject ||
                                (decoded is JArray array && array.All(row => row is JObject));
                        }
                        catch { return false; }
                    },
                    ex => ex is WebException || ex is HttpRequestException || ClientCredentialRoute.NetworkFailure(ex),
                    BuildConnectRetryIpCandidates,
                    BuildConnectRetryFallbackCandidates,
                    async (api, token) =>
                    {
                        // The probe allows at most 4000 ms or the time left. Unlike the
                        // get_connect reply, it is parsed as plain JSON without decryption.
                        var probeReply = await CallWebAPI(api + _Get_Url, "",
                            Math.Min(4000, round.RemainingMilliseconds(requestId)), token);
                        if (!Global.IsLiveConnectRequest(requestId) || token.IsCancellationRequested ||
                            string.IsNullOrWhiteSpace(probeReply) || probeReply.Contains(_Exception_Prefix))
                            return false;
                        try
                        {
                            var parsed = JToken.Parse(probeReply);
                            return parsed is JObject || parsed is JArray;
                        }
                        catch { return false; }
                    },
                    token => RefreshConnectApiListFromOss(round, requestId, token),
                    winner =>
                    {
                        // Throwing here when the round is stale stops the pipeline. The
                        // OperationCanceledException handler below then reports only if this
                        // request is still current.
                        if (!ReferenceEquals(Global.ConnectionRound, round) || !Global.IsLiveConnectRequest(requestId))
                            throw new OperationCanceledException();
                        // The winner becomes the base address for later calls. isNotCallAPI is
                        // cleared, so any legacy retry probe still in flight does not select a
                        // different endpoint afterwards.
                        Global.APP_API_URL = winner;
                        Global.apiFailedCount = 0;
                        Global.isNotCallAPI = false;
                        FileLogger.Log("API", "Connection API winner committed for active round");
                    });

                // The selected server and the request may have changed while the pipeline awaited.
                if (!IsCurrentConnectRequest(requestedServerId, requestId)) return;
                if (!result.Contains(_Exception_Prefix))
                {
                    // A single object is wrapped into a one-element array, so both reply shapes
                    // take the same path.
                    var connObj = JToken.Parse(AesCbcDecryptBase64(result.ToString()));
                    JArray rows = connObj as JArray;
                    if (rows == null && connObj is JObject singleRow) rows = new JArray(singleRow);
                    if (rows == null)
                        throw new JsonReaderException("get_connect response is not an array or object.");
                    // Every branch inside the loop returns, so only the first row is used. An
                    // empty array falls through to the server-denied notice after the loop.
                    foreach (var item in rows)
                    {
                        var obj = JObject.Parse(item.ToString());
                        FileLogger.Log("API", "GetConnectConfig response keys: [" + string.Join(",", obj.Properties().Select(p => p.Name)) + "]");
                        // GetStringField ignores letter case and returns "" for absent or null
                        // fields, so missing keys lead to the denial branches instead of throwing.
                        string config = GetStringField(obj, "v2ray_config");
                        string traffic_limit = GetStringField(obj, "traffic_limit");
                        // The denial message is looked up in this row now, so it is ready for
                        // whichever denial branch below needs it.
                        string serverNotice = GetServerDeniedMessage(obj);
                        FileLogger.Log("API", $"GetConnectConfig fields: traffic_limit='{traffic_limit}' v2ray_len={config.Length} server_notice='{serverNotice}'");

                        // traffic_limit is compared without regard to letter case; "YES" also
                        // denies.
                        if (traffic_limit.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!IsCurrentConnectRequest(requestedServerId, requestId)) return;
                            FileLogger.Log("Connect", "GetConnectConfig: traffic_limit=yes");
                            ShowServerDeniedAndReset(serverNotice, requestId);
                            return;
                        }
                        // An empty configuration is the backend's way of refusing this server; the
                        // row's message is shown instead.
                        if (string.IsNullOrEmpty(config))
                        {
                            if (!IsCurrentConnectRequest(requestedServerId, requestId)) return;
                            FileLogger.Log("Connect", $"GetConnectConfig: server denied (config empty), msg={serverNotice}");
                            ShowServerDeniedAndReset(serverNotice, requestId);
                            return;
                        }

                        if (!IsCurrentConnectRequest(requestedServerId, requestId))
                            return;
                        // Credentials are stored only after both denial checks, so a refused
                        // request leaves the previous values untouched.
                        Global.LoggedUUID = GetStringField(obj, "uuid");
                        Global.VpnUsername = GetStringField(obj, "username_open");
                        Global.VpnPassword = GetStringField(obj, "password_open");
                        Global.V2rayConfigDeniedNotice = "";
                        int actualServerId;
                        // TryActual finds which server the backend chose, and StartNode records it
                        // in the round. If either one fails, the attempt ends with the denial text
                        // and false as its last argument.
                        if (!ConnectionNodeSelection.TryActual(
                            obj, isAutomatic, requestedServerId, round, out actualServerId) ||
                            !round.StartNode(requestId, actualServerId))
                        {
                            Global.ConnectWindow?.FailConnectionAttempt(
                                requestId, UiText.Get("connect_err_server_denied"), false);
                            return;
                        }
                        // In automatic mode the backend picks the server. The matching database
                        // entry is used, or else a minimal entry built from the id and name in the
                        // reply.
                        if (isAutomatic)
                        {
                            var actual = Global.LocationDB?.RawLocationsList?
                                .FirstOrDefault(location => location.Location_Id == actualServerId);
                            var actualName = GetStringField(obj, "selected_server_name");
                            if (actual == null)
                            {
                                actual = new LocationData { Location_Id = actualServerId, Location = actualName };
                            }
                            Global.ServerLocation = actual;
                            Global.ConnectWindow.UpdateServerButtonText();
                        }
                        // The connection watcher is registered for this request and round before
                        // the configuration is stored and launched.
                        Global.ConnectWindow.WatchConnectionAttempt(requestId, round);

                        // InjectRouting returns the original text on any error, so a routing
                        // failure does not block the launch.
                        Global.V2rayConfig = InjectRouting(config);
                        Global.ConnectWindow.ConnectionLabel.Confirm(
                            requestId, requestedServerId, isAutomatic, obj,
                            id => Global.LocationDB?.RawLocationsList?.FirstOrDefault(s => s.Location_Id == id)?.Location,
                            userid);
                        // The log records whether the server id came from the backend's
                        // selected_serverid or from the explicitly requested id.
                        FileLogger.Log("Connect", "Accepted server identity requested_id=" +
                            requestedServerId + " actual_id=" + (obj["selected_serverid"]?.ToString() ?? requestedServerId.ToString()) +
                            " automatic=" + isAutomatic + " metadata=" + (obj["selected_serverid"] != null ? "backend" : "legacy_explicit_id"));

                        FileLogger.Log("Connect", $"GetConnectConfig: server allowed, config_len={config.Length}, launching dialog");
                        Global.ConnectWindow.v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
                        Global.ConnectWindow.V2rayuse_do();
                        return;
                    }
                    // Reached only when the array has no rows.
                    FileLogger.Log("Connect", "GetConnectConfig: empty response array");
                    ShowServerDeniedAndReset(
                        (string)Application.Current.Resources["connect_err_server_denied"], requestId);
                }
                else
                {
                    // A prefixed failure from the pipeline becomes the API fault message.
                    Global.ConnectWindow?.FailConnectionAttempt(requestId, UiText.Get("fault_api"), false);
                }
            }
            catch (ConnectionApiUnavailable)
            {
                // Exceptions only update the window when the request is still current, so an old
                // attempt cannot close a newer one.
                if (Global.IsCurrentConnectRequest(requestId))
                    Global.ConnectWindow?.FailConnectionAttempt(requestId, UiText.Get("fault_api"), false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and timeout both produce the same message, with true as the last
                // argument, unlike the API fault paths.
                if (Global.IsCurrentConnectRequest(requestId))
                    Global.ConnectWindow?.FailConnectionAttempt(
                        requestId, UiText.Get("connect_err_google_unreachable"), true);
            }
            catch (TimeoutException)
            {
                if (Global.IsCurrentConnectRequest(requestId))
                    Global.ConnectWindow?.FailConnectionAttempt(
                        requestId, UiText.Get("connect_err_google_unreachable"), true);
            }
            catch (ClientV2Failure failure)
            {
                // A ClientV2Failure is split three ways: network failures show the API fault,
                // login-required failures go to the credential handler, and other refusals show
                // the server's own message.
                if (!Global.IsLiveConnectRequest(requestId))
                    return;
                if (ClientCredentialRoute.NetworkFailure(failure))
                    Global.ConnectWindow?.FailConnectionAttempt(requestId, UiText.Get("fault_api"), false);
                else if (failure.RequiresLogin)
                    HandleCredentialFailure(failure);
                else
                    ShowServerDeniedAndReset(failure.UserMessage, requestId);
            }
            catch (JsonReaderException jex)
            {
                Console.WriteLine(jex.Message);
                FileLogger.Error("API", "GetConnectConfig JSON parse failed", jex);
                if (Global.IsCurrentConnectRequest(requestId)) Global.ConnectWindow?.FailConnectionAttempt(requestId, UiText.Get("fault_api"), false);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                FileLogger.Error("API", "GetConnectConfig failed", ex);
                if (Global.IsCurrentConnectRequest(requestId)) Global.ConnectWindow?.FailConnectionAttempt(requestId, UiText.Get("fault_api"), false);
            }
        }

        /// <summary>
        /// True only when the selected server still has the id that was requested and the request
        /// id is still live. For example, a reply for server 12 that arrives after the user picked
        /// server 15 returns false and is logged as stale.
        /// </summary>
        private static bool IsCurrentConnectRequest(int requestedServerId, int requestId)
        {
            int currentServerId = Global.ServerLocation?.Location_Id ?? 0;
            if (requestedServerId == currentServerId && Global.IsLiveConnectRequest(requestId))
                return true;

            FileLogger.Log("API", $"Ignoring stale connect response: requestId={requestId}, currentRequestId={Global.ConnectRequestId}, requestedServerId={requestedServerId}, currentServerId={currentServerId}");
            return false;
        }

        /// <summary>
        /// Checks whether the configuration's first outbound endpoint accepts a TCP connection and
        /// completes a TLS handshake, each within timeoutMs. The address and port come from the
        /// first outbound's first vnext. The TLS name comes from tlsSettings.serverName, then the
        /// websocket Host header, then the address.
        /// </summary>
        private static async Task<bool> IsV2rayEndpointReachableAsync(string v2rayConfigJson, int timeoutMs)
        {
            try
            {
                var config = JObject.Parse(v2rayConfigJson);
                var outbound = config["outbounds"] as JArray;
                var first = outbound?.First as JObject;
                var address = first?["settings"]?["vnext"]?.First?["address"]?.ToString();
                var port = first?["settings"]?["vnext"]?.First?["port"]?.ToObject<int>() ?? 0;
                var streamSettings = first?["streamSettings"] as JObject;
                var serverName = streamSettings?["tlsSettings"]?["serverName"]?.ToString();
                if (string.IsNullOrWhiteSpace(serverName)) serverName = streamSettings?["wsSettings"]?["headers"]?["Host"]?.ToString();
                if (string.IsNullOrWhiteSpace(serverName)) serverName = address;
                // A configuration without an address or port returns true, so it is let through
                // rather than reported as unreachable.
                if (string.IsNullOrWhiteSpace(address) || port <= 0)
                {
                    FileLogger.Log("Connect", "Endpoint preflight skipped: missing address/port");
                    return true;
                }

                // The chosen name is cut to a single bare host, so a Host header with several
                // names or a port still works as the TLS name.
                serverName = ExtractPreflightHost(serverName);
                using (var tcp = new System.Net.Sockets.TcpClient())
                {
                    var connectTask = tcp.ConnectAsync(address, port);
                    // On timeout the connect task is left running and ends when the TcpClient is
                    // disposed by the using block.
                    if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs)) != connectTask)
                    {
                        FileLogger.Log("Connect", $"Endpoint preflight TCP timeout: {address}:{port}");
                        return false;
                    }
                    // Awaiting the finished task rethrows a connect error, which the handler below
                    // turns into false.
                    await connectTask;

                    using (var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false,
                        (sender, cert, chain, errors) => true))
                    {
                        var authTask = ssl.AuthenticateAsClientAsync(serverName);
                        if (await Task.WhenAny(authTask, Task.Delay(timeoutMs)) != authTask)
                        {
                            FileLogger.Log("Connect", $"Endpoint preflight TLS timeout: {address}:{port}, sni={serverName}");
                            return false;
                        }
                        await authTask;
                        FileLogger.Log("Connect", $"Endpoint preflight OK: {address}:{port}, sni={serverName}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log("Connect", "Endpoint preflight failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reduces a host value to one bare name. "a,b" becomes "a" and "edge:8443" becomes "edge".
        /// A value with several colons, such as an IPv6 literal, is left whole, as is "name:abc".
        /// "name:" becomes "name", because All over an empty string is true. A leading ":443" is
        /// kept, since the colon must not be the first character.
        /// </summary>
        private static string ExtractPreflightHost(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            var normalized = value.Trim();
            int comma = normalized.IndexOf(',');
            if (comma >= 0) normalized = normalized.Substring(0, comma).Trim();
            int colon = normalized.LastIndexOf(':');
            if (colon > 0 && normalized.IndexOf(':') == colon &&
                normalized.Substring(colon + 1).All(char.IsDigit))
                normalized = normalized.Substring(0, colon);
            return normalized;
        }

        /// <summary>
        /// Runs on the connect window's dispatcher, re-posting itself when called from another
        /// thread. With no connect window it runs on the current thread and updates only the view
        /// model.
        /// </summary>
        private static void UpdateConnectRetryStatus(string message)
        {
            if (Global.ConnectWindow != null && !Global.ConnectWindow.Dispatcher.CheckAccess())
            {
                Global.ConnectWindow.Dispatcher.BeginInvoke(new Action(() => UpdateConnectRetryStatus(message)));
                return;
            }

            if (Global.FilteredListviewModel != null)
            {
                Global.FilteredListviewModel.CNConnectStatus = UiText.Get("wait_connect");
                Global.FilteredListviewModel.SelectedLocation = message;
            }
            Global.ConnectWindow?.UpdateConnectingStatusMessage(message);
        }

        /// <summary>
        /// Looks up a field without regard to letter case. A missing field, a JSON null, a null
        /// object or an empty name gives "". Other values are converted to text and trimmed; for
        /// example {"UUID":" x "} read as "uuid" gives "x".
        /// </summary>
        private static string GetStringField(JObject obj, string fieldName)
        {
            if (obj == null || string.IsNullOrEmpty(fieldName)) return "";
            return obj.TryGetValue(fieldName, StringComparison.OrdinalIgnoreCase, out var token) && token != null && token.Type != JTokenType.Null ? token.ToString().Trim() : "";
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, trimmed, or "" when none
        /// qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Uses the first message found in the reply, or the localized server-denied text when the
        /// reply has none.
        /// </summary>
        private static string GetServerDeniedMessage(JObject obj)
        {
            var msg = FindServerDeniedMessage(obj, 0);
            if (!string.IsNullOrWhiteSpace(msg)) return msg;
            return (string)Application.Current.Resources["connect_err_server_denied"];
        }

        /// <summary>
        /// Searches up to four levels deep (depth 0 to 3). At each object the listed keys are tried
        /// in order, then child objects and arrays are searched in property order. Array items that
        /// are not objects are skipped. For example, {"data":{"msg":"quota"}} yields "quota" from
        /// depth 1.
        /// </summary>
        private static string FindServerDeniedMessage(JToken token, int depth)
        {
            if (token == null || depth > 3) return "";
            var obj = token as JObject;
            if (obj == null) return "";

            // The order of the keys sets their priority; for example, "note" wins over "msg" when
            // both are present.
            var local = FirstNonEmpty(
                GetStringField(obj, "note"),
                GetStringField(obj, "traffic_limit_text"),
                GetStringField(obj, "server_notice"),
                GetStringField(obj, "server_msg"),
                GetStringField(obj, "server_message"),
                GetStringField(obj, "deny_reason"),
                GetStringField(obj, "denied_reason"),
                GetStringField(obj, "reject_reason"),
                GetStringField(obj, "refuse_reason"),
                GetStringField(obj, "reason"),
                GetStringField(obj, "notice"),
                GetStringField(obj, "msg"),
                GetStringField(obj, "message"),
                GetStringField(obj, "error_msg"),
                GetStringField(obj, "error_message"),
                GetStringField(obj, "error"),
                GetStringField(obj, "text"),
                GetStringField(obj, "remark"),
                GetStringField(obj, "tips"),
                GetStringField(obj, "tip"));
            if (!string.IsNullOrWhiteSpace(local)) return local;

            foreach (var prop in obj.Properties())
            {
                if (prop.Value is JObject childObj)
                {
                    var childMsg = FindServerDeniedMessage(childObj, depth + 1);
                    if (!string.IsNullOrWhiteSpace(childMsg)) return childMsg;
                    continue;
                }
                if (prop.Value is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        var childMsg = FindServerDeniedMessage(item, depth + 1);
                        if (!string.IsNullOrWhiteSpace(childMsg)) return childMsg;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Ends the current connect attempt and shows the denial dialog on the UI thread. A call
        /// from another thread is re-posted to the connect window's dispatcher. A stale request is
        /// ignored. The request is invalidated before the dialog opens, so replies arriving while
        /// it is open are dropped. ShowDialog then blocks until the user closes it.
        /// </summary>
        private static void ShowServerDeniedAndReset(string message, int requestId, Action okAction = null, string actionText = null)
        {
            if (Global.ConnectWindow != null && !Global.ConnectWindow.Dispatcher.CheckAccess())
            {
                Global.ConnectWindow.Dispatcher.BeginInvoke(new Action(() =>
                    ShowServerDeniedAndReset(message, requestId, okAction, actionText)));
                return;
            }
            if (!Global.IsCurrentConnectRequest(requestId))
            {
                FileLogger.Log("Connect", $"Server denied notice ignored for stale requestId={requestId}, current={Global.ConnectRequestId}");
                return;
            }
            Global.InvalidateConnectRequest(false);
            // An empty or whitespace message falls back to the localized server-denied text; any
            // other message is trimmed.
            string msg = string.IsNullOrWhiteSpace(message)
                ? (string)Application.Current.Resources["connect_err_server_denied"]
                : message.Trim();

            // Keep V2Ray JSON clean; reason is shown only on UI.
            Global.V2rayConfigDeniedNotice = msg;
            // Automatic region retry stops first, so the denial is not followed by another
            // automatic attempt.
            Global.FilteredListviewModel?.StopAutoRegionRetry();
            Global.ConnectWindow?.ShowDisconnectStatus();
            if (Global.FilteredListviewModel != null)
            {
                Global.FilteredListviewModel.ConnectionStatus = ConnectionStatus.Disconnected;
            }

            // The dialog is owned by the connect window and receives the optional action and
            // button text.
            var dialog = new ServerNoticeDialog(msg, okAction, actionText)
            {
                Owner = Global.ConnectWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the fixed download page through the shell, so the default browser handles it.
        /// Failures are only logged.
        /// </summary>
        private static void OpenZalrilioDownloadSite()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://download.example")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                FileLogger.Error("Connect", "Open zalrilio download site failed", ex);
            }
        }

        /// <summary>
        /// A requestId of 0 means the current request. GetConnectConfig runs again only while that
        /// request is live, and it reads the base address from Global.APP_API_URL.
        /// </summary>
        public static void GetAPIFromGetConnectConfig(string url, string userid, string protocol, string imei, int retryRound = 1, int requestId = 0)
        {
            if (requestId == 0) requestId = Global.ConnectRequestId;
            if (Global.IsLiveConnectRequest(requestId))
                GetConnectConfig(userid, protocol, imei, retryRound);
        }

        /// <summary>
        /// Sends one heartbeat for the selected server. A valid reply resets the failure count, and
        /// any row with stop_connect "yes" forces a disconnect with the row's notice. Decrypt,
        /// shape and network failures all go to RegisterHeartbeatFailure; isRetry is only logged.
        /// </summary>
        public static async void CheckUserHeartbeat(string userid, bool isRetry = false)
        {
            FileLogger.Log("API", $"CheckUserHeartbeat: userid={userid}, isRetry={isRetry}, failCount={Global.HeartbeatFailCount}");
            try
            {
                // Without a selected server nothing is sent and no failure is counted.
                if (Global.ServerLocation == null)
                {
                    FileLogger.Log("API", "CheckUserHeartbeat skipped: no selected server");
                    return;
                }

                var result = "";
                string checkConnectUrl = Global.APP_API_URL + _Check_Connect + userid
                                  + "&imei=" + Global.IMEI + "&serverid=" + Global.ServerLocation.Location_Id;
                Console.WriteLine("API URL: " + checkConnectUrl);
                await Task.Run(() => result = CallWebAPI(checkConnectUrl).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    string decrypted = AesCbcDecryptBase64(result.ToString());
                    // A reply that fails to decrypt counts as one failure instead of throwing on
                    // the parse below.
                    if (string.IsNullOrWhiteSpace(decrypted))
                    {
                        RegisterHeartbeatFailure("decrypt/empty response");
                        return;
                    }

                    var parsed = JToken.Parse(decrypted);
                    var rows = parsed as JArray;
                    // A single object is wrapped, so both reply shapes take the same loop.
                    if (rows == null && parsed is JObject)
                    {
                        rows = new JArray(parsed);
                    }
                    if (rows == null)
                    {
                        RegisterHeartbeatFailure("response is not array/object");
                        return;
                    }

                    // The reset comes before the rows are read, so the threshold counts only
                    // consecutive failures.
                    Global.HeartbeatFailCount = 0;
                    foreach (var item in rows)
                    {
                        var row = JObject.Parse(item.ToString());
                        string stop_connect = GetStringField(row, "stop_connect");
                        string notice = GetStringField(row, "notice");
                        Console.WriteLine("Use all data amount: " + stop_connect);
                        // The comparison is exact and case-sensitive, unlike the traffic_limit
                        // check in GetConnectConfig.
                        if (stop_connect == "yes")
                        {
                            FileLogger.Log("API", "CheckUserHeartbeat: server requires disconnect, notice=" + notice);
                            // The disconnect runs on the connect window's dispatcher; with no
                            // window nothing happens.
                            Global.ConnectWindow?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                Global.ConnectWindow.ForceDisconnect(stop_connect, notice);
                            }));
                        }
                    }

                }
                else
                {
                    RegisterHeartbeatFailure(result);
                }
            }
            catch (ClientV2Failure failure)
            {
                HandleCredentialFailure(failure);
            }
            catch (JsonReaderException jex)
            {
                RegisterHeartbeatFailure("JSON parse failed", jex);
            }
            catch (Exception ex)
            {
                RegisterHeartbeatFailure("exception", ex);
            }
        }

        /// <summary>
        /// Counts consecutive heartbeat failures. For example, the 59th failure only logs 59/60;
        /// the 60th resets the count to 0 and queues a forced disconnect on the UI thread, so the
        /// next cycle counts from 1.
        /// </summary>
        private static void RegisterHeartbeatFailure(string reason, Exception ex = null)
        {
            if (ex != null)
                FileLogger.Error("API", "CheckUserHeartbeat failed: " + reason, ex);

            Global.HeartbeatFailCount++;
            FileLogger.Log("API", $"CheckUserHeartbeat failed ({Global.HeartbeatFailCount}/{HeartbeatFailThreshold}): {reason}");
            Console.WriteLine($"CheckUserHeartbeat failed ({Global.HeartbeatFailCount}/{HeartbeatFailThreshold}) — waiting for next cycle");
            if (Global.HeartbeatFailCount >= HeartbeatFailThreshold)
            {
                // The count is reset before the disconnect is dispatched, so later failures cannot
                // queue further disconnects for the same run.
                Global.HeartbeatFailCount = 0;
                FileLogger.Log("API", "CheckUserHeartbeat: consecutive failures reached threshold — forcing disconnect");
                Global.ConnectWindow?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.ConnectWindow.PerformForceDisconnect(null, false);
                }));
            }
        }

        /// <summary>
        /// Probes one candidate for the heartbeat. On success, while no winner exists, it becomes
        /// the base address and sends the heartbeat again. Failures are only written to the console
        /// and are not counted.
        /// </summary>
        public static async void GetAPIFromCheckStatus(string url, string userid)
        {
            FileLogger.Log("API", "GetAPIFromCheckStatus: fallback url=" + url);
            try
            {
                var result = "";
                await Task.Run(() => result = CallWebAPI(url + _Get_Url).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    if (Global.isNotCallAPI)
                    {
                        Console.WriteLine("Check Status: Selected server: {0}", url);
                        Global.isNotCallAPI = false;
                        Global.APP_API_URL = url;
                        Global.apiFailedCount = 0;
                        CheckUserHeartbeat(userid, true);
                    }
                }
                else
                {
                    Console.WriteLine("Check Status {0} : {1}", url, "Server broken");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetAPIFromCheckStatus failed: url=" + url, ex);
                Console.WriteLine(ex.Message);
                Console.WriteLine("Check Status {0} : {1}", url, "Server broken");
            }
        }

        /// <summary>
        /// Registers an account in one of two ways. Email mode calls ClientV2Session.RegisterAsync
        /// and reads the plain JSON reply; its failures are shown directly, with no retry race. The
        /// other mode sends an escaped query, decrypts the reply and, on any failure, starts the
        /// retry race through GetAPIFromRegister.
        /// </summary>
        public static async void TryRegister(string username, string password, string email, string mobile, string code, string deviceSeries, string deviceIp = "", string registrationMode = "")
        {
            if (registrationMode == "email")
            {
                try
                {
                    var response = await ClientV2Session.Shared.RegisterAsync(
                        Global.APP_API_URL, email.Trim(), password, code, deviceSeries, deviceIp);
                    // The email reply is parsed without decryption, and only the first "sys"
                    // entry's username is read.
                    var sign = (string)JObject.Parse(response)["sys"][0]["username"];
                    // "bad" maps to account incorrect, "erro" to password incorrect, and any other
                    // value to success.
                    Global.LoginStatus = sign == "bad" ? Global.LOGIN_ACCOUNT_INCORRECT : sign == "erro" ? Global.LOGIN_PASSWORD_INCORRECT : Global.LOGIN_SUCCESS;
                    Global.RegisterWindow.ShowStatus(email.Trim(), password);
                }
                catch (ClientV2Failure failure)
                {
                    Global.RegisterWindow.ShowRegistrationFailure(
                        ClientAuthText.Message(failure.Code));
                }
                catch
                {
                    // Any other failure in email mode shows a generic unavailability message.
                    Global.RegisterWindow.ShowRegistrationFailure(UiText.Get("auth_unavailable"));
                }
                return;
            }
            FileLogger.Log("API", "TryRegister: username=" + username + ", email=" + email);
            try
            {
                var result = "";
                // Every value is escaped, unlike in the login URLs.
                string registerUrl = Global.APP_API_URL + _Get_Register + Uri.EscapeDataString(username) + "&psw=" + Uri.EscapeDataString(password)
                                  + "&email=" + Uri.EscapeDataString(email) + "&mobile=" + Uri.EscapeDataString(mobile)
                                  + "&code=" + Uri.EscapeDataString(code)
                                  + "&imei=" + Uri.EscapeDataString(deviceSeries)
                                  + "&ip=" + Uri.EscapeDataString(deviceIp);
                if (registrationMode == "email") registerUrl += "&registration_mode=email";
                await Task.Run(() => result = CallWebAPI(registerUrl).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    // Decrypted with the default key. A null result makes the parse throw, and the
                    // handler then starts the retry race.
                    var sysObj = JObject.Parse(AesCbcDecryptBase64(result.ToString()));
                    var accounts = JArray.Parse(sysObj["sys"].ToString());
                    foreach (var item in accounts)
                    {
                        var username_reg = item["username"].ToObject<string>();

                        if (username_reg == "bad")
                        {
                            FileLogger.Log("API", "TryRegister: account bad");
                            Global.LoginStatus = Global.LOGIN_ACCOUNT_INCORRECT;
                        }
                        else if (username_reg == "erro")
                        {
                            FileLogger.Log("API", "TryRegister: password error");
                            Global.LoginStatus = Global.LOGIN_PASSWORD_INCORRECT;
                        }
                        else
                        {
                            FileLogger.Log("API", "TryRegister: success");
                            Global.LoginStatus = Global.LOGIN_SUCCESS;
                        }
                        // The register window is told once per entry and reads LoginStatus, which
                        // was just set.
                        Global.RegisterWindow.ShowStatus(username, password);
                    }
                }
                else
                {
                    Console.WriteLine(result);
                    // The retry race reruns registration with the same values through
                    // GetAPIFromRegister.
                    StartAPIRetryRace(api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp, registrationMode));
                }
            }
            catch (JsonReaderException jex)
            {
                FileLogger.Error("API", "TryRegister JSON parse failed", jex);
                Console.WriteLine(jex.Message);
                StartAPIRetryRace(api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp, registrationMode));
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "TryRegister failed", ex);
                Console.WriteLine(ex.Message);
                StartAPIRetryRace(api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp, registrationMode));
            }
        }

        /// <summary>
        /// Probes one candidate for registration. The first success while no winner exists becomes
        /// the base address and reruns TryRegister. A failure is counted by RecordAPIRetryFailure,
        /// which may move on to fallbacks or open the register window's error view.
        /// </summary>
        public static async void GetAPIFromRegister(string url, string username, string password, string email, string mobile, string code, string deviceSeries, string deviceIp = "", string registrationMode = "")
        {
            try
            {
                var result = "";
                await Task.Run(() => result = CallWebAPI(url + _Get_Url).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    if (Global.isNotCallAPI)
                    {
                        Console.WriteLine("Register: Selected server: {0}", url);
                        Global.isNotCallAPI = false;
                        Global.APP_API_URL = url;
                        Global.apiFailedCount = 0;
                        TryRegister(username, password, email, mobile, code, deviceSeries, deviceIp, registrationMode);
                    }
                }
                else
                {
                    RecordAPIRetryFailure(url, api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp, registrationMode), () =>
                    {
                        Global.RegisterWindow.goErrorWindow();
                    });
                    Console.WriteLine("Register {0} : {1}", url, "Server broken");


                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetAPIFromRegister failed: url=" + url, ex);
                Console.WriteLine(ex.Message);
                RecordAPIRetryFailure(url, api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp, registrationMode), () =>
                {
                    Global.RegisterWindow.goErrorWindow();
                });
                Console.WriteLine("Register {0} : {1}", url, "Server broken");
            }
        }
        /// <summary>
        /// Reloads the account after the purchase page, using the stored user, password and IP
        /// together with the given device id. It updates the plan status and account globals,
        /// rebuilds a reduced server list and then opens the record view. Failures start the retry
        /// race through GetAPIFromCheckPay.
        /// </summary>
        public static async void CheckPayStatus(string macAddr)    // check purchase page
        {
            FileLogger.Log("API", "CheckPayStatus: user=" + Global.LoggedInUser);
            try
            {
                var result = "";

                // Unlike GetLogin, this query carries no language or time zone.
                string loginAPI = Global.APP_API_URL + _Get_Login + Global.LoggedInUser
                                                     + "&psw=" + Global.Password + "&ip=" +
                                                     Global.LocalIPAddress + "&imei=" + macAddr;
                // A stored password of "temp" switches to the guest URL, as in GetLogin.
                if (Global.Password == "temp")// guest user
                {
                    loginAPI = BuildGuestLoginUrl(Global.LoggedInUser, Global.LocalIPAddress);
                }
                //添加协议参数
                loginAPI = loginAPI + "&lei=v2ray";
                //添加时间戳参数
                loginAPI = loginAPI + "&timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                await Task.Run(() => result = CallWebAPI(loginAPI).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    var sysObj = JObject.Parse(AesCbcDecryptBase64(result.ToString()));
                    var akjdlkjfa = JArray.Parse(sysObj["sys"].ToString());
                    foreach (var item in akjdlkjfa)
                    {
                        var aa = JObject.Parse(item.ToString());
                        ForceUpdatePolicy.Accept(aa);
                        var username = aa["username"].ToObject<string>();
                        if (username == "user_erro")// 账号不正确
                        {
                            FileLogger.Log("API", "CheckPayStatus: account incorrect");
                            // 202 and 203 are the numeric statuses for a wrong account and a wrong
                            // password; GetLogin sets these through named constants.
                            Global.LoginStatus = 202;
                        }
                        else if (username == "erro")// 密码输入不正确
                        {
                            FileLogger.Log("API", "CheckPayStatus: password incorrect");
                            Global.LoginStatus = 203;
                        }
                        else
                        {
                            // An account that never had a plan has an empty expiration, as in GetLogin.
                            var noPlan = aa["expiration"].ToObject<string>().Equals("");
                            // DateTime.MinValue makes an account with no plan compare as expired,
                            // so it gets status 204, and its date is stored as "".
                            var dt = noPlan ? DateTime.MinValue : aa["expiration"].ToObject<DateTime>();
                            if (DateTime.Now >= dt)
                            {
                                Global.LoginStatus = 204;
                            }
                            else
                            {
                                Global.LoginStatus = 201;
                            }
                            Global.LoggedInUser = aa["username"].ToObject<string>();
                            // The stored password is replaced by the value in the reply.
                            Global.Password = aa["password"].ToObject<string>(); ;
                            Global.ExpiredDate = noPlan ? "" : dt.ToString();
                            Global.LoggedShowInUser = aa["username"].ToObject<string>(); ;
                            Global.LoggedUserPort = aa["port"].ToObject<string>(); ;
                            Global.LoggedUserId = aa["userid"].ToObject<string>(); ;
                            ClientProbes.CacheIdentity(Global.LoggedUserId, GetStringField(aa,"uuid"));
                            Global.AuthenticatedGuest = (string)aa["login"] == "no";
                            if (Global.AuthenticatedGuest)
                                Global.Password = (string)aa["password"] ?? "";
                            AppNoticeCenter.AcceptLogin(
                                (string)aa["notification_session"], Global.LoggedUserId);

                            Global.RECHARGE_URL = aa["recharge_url"].ToObject<string>(); ;
                            Global.QIANDAO_URL = aa["qiandao_url"].ToObject<string>(); ;
                            Global.RATING_URL = aa["rating_url"].ToObject<string>(); ;
                            Global.UPDATE_URL = aa["update_url_user"].ToObject<string>(); ;
                            Global.Notice = aa["notice"].ToObject<string>(); ;
                            ApplySharePayload(aa["share_url"]?.ToObject<string>());
                            // The server list is read without a guard here: a missing "server" or
                            // "serverList" throws to the handler below and starts the retry race.
                            var serverList = JArray.Parse(JObject.FromObject(sysObj["server"])["serverList"].ToString());
                            List<LocationData> locations = new List<LocationData>();

                            foreach (var list in serverList)
                            {
                                var serverdata = JObject.Parse(list.ToString());
                                int id = serverdata["id"].ToObject<int>(); ;
                                string area = serverdata["area"].ToObject<string>();
                                string name = serverdata["server_name"].ToObject<string>();

                                string ip = serverdata["ip"].ToObject<string>();
                                LocationData item1 = new LocationData()
                                {
                                    Location_Id = id,
                                    Location = name,
                                    ConfContent = ip,
                                    FlagURL = "/Image/flag/" + area + "_flag.png",
                                    Area = area,
                                };
                                locations.Add(item1);
                            }
                            // The database is replaced with whatever this loop built, entries
                            // having only id, name, address, flag and area.
                            Global.LocationDB = new LocationDB(locations);
                            Global.ConnectWindow.RefreshListView();
                        }
                        // Runs once per "sys" entry, including error entries, and moves the
                        // subscription window to its record view.
                        Global.SubscrWindow.GoToRecord();
                    }
                }
                else
                {
                    Console.WriteLine(result);
                    // The retry race reruns this check through GetAPIFromCheckPay.
                    StartAPIRetryRace(api => GetAPIFromCheckPay(api, macAddr));
                }

            }
            catch (JsonReaderException jex)
            {
                FileLogger.Error("API", "CheckPayStatus JSON parse failed", jex);
                Console.WriteLine(jex.Message);
                StartAPIRetryRace(api => GetAPIFromCheckPay(api, macAddr));
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "CheckPayStatus failed", ex);
                Console.WriteLine(ex.Message);
                StartAPIRetryRace(api => GetAPIFromCheckPay(api, macAddr));
            }
        }

        /// <summary>
        /// Probes one candidate for the purchase check. The first success while no winner exists
        /// becomes the base address and reruns CheckPayStatus. A failure is counted and may finally
        /// open the subscription window's error view.
        /// </summary>
        public static async void GetAPIFromCheckPay(string url, string macaddr)
        {
            FileLogger.Log("API", "GetAPIFromCheckPay: fallback url=" + url);
            try
            {
                var result = "";
                await Task.Run(() => result = CallWebAPI(url + _Get_Url).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    if (Global.isNotCallAPI)
                    {
                        Console.WriteLine("Check Pay: Selected server: {0}", url);
                        Global.isNotCallAPI = false;
                        Global.APP_API_URL = url;
                        Global.apiFailedCount = 0;
                        CheckPayStatus(macaddr);
                    }
                }
                else
                {
                    RecordAPIRetryFailure(url, api => GetAPIFromCheckPay(api, macaddr), () =>
                    {
                        Global.SubscrWindow.goErrorWindow();
                    });
                    Console.WriteLine("Check Pay {0} : {1}", url, "Server broken");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetAPIFromCheckPay failed: url=" + url, ex);
                Console.WriteLine(ex.Message);
                RecordAPIRetryFailure(url, api => GetAPIFromCheckPay(api, macaddr), () =>
                {
                    Global.SubscrWindow.goErrorWindow();
                });
                Console.WriteLine("Check Pay {0} : {1}", url, "Server broken");
            }
        }

        // 签到
        public static async void GetQianDao(string port)
        {
            // Performs the daily check-in for the given user id. The reply is parsed as a plain
            // JSON array without decryption; each entry sets the notice text and the expiration
            // and refreshes the profile window. Failures start the retry race through
            // GetAPIFromGetQianDao.
            FileLogger.Log("API", "GetQiandao: port=" + port);
            try
            {
                var result = "";
                // The argument is appended as the userid parameter.
                await Task.Run(() => result = CallWebAPI(Global.APP_API_URL + _Get_QianDao_Url + port).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    // No decryption here, unlike login, records and connection replies.
                    var akjdlkjfa = JArray.Parse(result);
                    foreach (var item in akjdlkjfa)
                    {
                        var aa = JObject.Parse(item.ToString());
                        ForceUpdatePolicy.Accept(aa);
                        Global.NOTICE_TEXT = aa["text"].ToObject<string>();
                        Global.ExpiredDate = aa["expiration"].ToObject<string>(); ;

                        Global.ProfileWindow.ShowQianDao();
                    }
                }
                else
                {
                    Console.WriteLine(result);
                    StartAPIRetryRace(api => GetAPIFromGetQianDao(api, port));
                }
            }
            catch (ClientV2Failure failure)
            {
                HandleCredentialFailure(failure);
            }
            catch (JsonReaderException jex)
            {
                FileLogger.Error("API", "GetQiandao JSON parse failed", jex);
                Console.WriteLine(jex.Message);
                StartAPIRetryRace(api => GetAPIFromGetQianDao(api, port));
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetQiandao failed", ex);
                Console.WriteLine(ex.Message);
                StartAPIRetryRace(api => GetAPIFromGetQianDao(api, port));
            }
        }

        /// <summary>
        /// Probes one candidate for check-in. The first success while no winner exists becomes the
        /// base address and reruns GetQianDao. A failure is counted and may finally open the
        /// profile window's error view.
        /// </summary>
        public static async void GetAPIFromGetQianDao(string url, string port)
        {
            FileLogger.Log("API", "GetAPIFromGetQianDao: fallback url=" + url);
            try
            {
                var result = "";
                await Task.Run(() => result = CallWebAPI(url + _Get_Url).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    if (Global.isNotCallAPI)
                    {
                        Console.WriteLine("Get QianDao: Selected server: {0}", url);
                        Global.isNotCallAPI = false;
                        Global.APP_API_URL = url;
                        Global.apiFailedCount = 0;
                        GetQianDao(port);
                    }
                }
                else
                {
                    RecordAPIRetryFailure(url, api => GetAPIFromGetQianDao(api, port), () =>
                    {
                        Global.ProfileWindow.goErrorWindow();
                    });
                    Console.WriteLine("Get QianDao {0} : {1}", url, "Server broken");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetAPIFromGetQianDao failed: url=" + url, ex);
                Console.WriteLine(ex.Message);
                RecordAPIRetryFailure(url, api => GetAPIFromGetQianDao(api, port), () =>
                {
                    Global.ProfileWindow.goErrorWindow();
                });
                Console.WriteLine("Get QianDao {0} : {1}", url, "Server broken");
            }
        }
        // recharge records
        public static async void GetRecords(string userid)  //userid , page
        {
            // Loads the first page of recharge records. The decrypted array replaces
            // Global.RecordsData with a new list, filled with name, trade number and start time,
            // and the record window is then refreshed. Failures start the retry race through
            // GetAPIFromGetRecords.
            FileLogger.Log("API", "GetRecords: userid=" + userid);
            try
            {
                var result = "";

                // Only page 1 is requested.
                await Task.Run(() => result = CallWebAPI(Global.APP_API_URL + _Get_Record_Url + userid + "&page=1").Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    var rows = JArray.Parse(AesCbcDecryptBase64(result));
                    // A new list is assigned before the loop, so a parse failure partway leaves
                    // only the records read so far.
                    Global.RecordsData = new List<RecordData>();
                    foreach (var item in rows)
                    {
                        var row = JObject.Parse(item.ToString());
                        ForceUpdatePolicy.Accept(row);
                        string title = row["name"].ToObject<string>();
                        string content = row["trade_no"].ToObject<string>();

                        string time_start = row["time_start"].ToObject<string>();
                        RecordData record = new RecordData()
                        {
                            title = title,
                            content = content,
                            time = time_start,
                        };
                        Global.RecordsData.Add(record);
                    }
                    Global.RecordWindow.ShowRecords();
                }
                else
                {
                    Console.WriteLine(result);
                    StartAPIRetryRace(api => GetAPIFromGetRecords(api, userid));
                }
            }
            catch (ClientV2Failure failure)
            {
                HandleCredentialFailure(failure);
            }
            catch (JsonReaderException jex)
            {
                FileLogger.Error("API", "GetRecords JSON parse failed", jex);
                Console.WriteLine(jex.Message);
                StartAPIRetryRace(api => GetAPIFromGetRecords(api, userid));
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetRecords failed", ex);
                Console.WriteLine(ex.Message);
                StartAPIRetryRace(api => GetAPIFromGetRecords(api, userid));
            }
        }

        /// <summary>
        /// Probes one candidate for the record list. The first success while no winner exists
        /// becomes the base address and reruns GetRecords. A failure is counted and may finally
        /// open the record window's error view.
        /// </summary>
        public static async void GetAPIFromGetRecords(string url, string userid)
        {
            FileLogger.Log("API", "GetAPIFromGetRecords: fallback url=" + url);
            try
            {
                var result = "";
                await Task.Run(() => result = CallWebAPI(url + _Get_Url).Result);
                if (!result.Contains(_Exception_Prefix))
                {
                    if (Global.isNotCallAPI)
                    {
                        Console.WriteLine("Get Records: Selected server: {0}", url);
                        Global.isNotCallAPI = false;
                        Global.APP_API_URL = url;
                        Global.apiFailedCount = 0;
                        GetRecords(userid);
                    }
                }
                else
                {
                    RecordAPIRetryFailure(url, api => GetAPIFromGetRecords(api, userid), () =>
                    {
                        Global.RecordWindow.goErrorWindow();
                    });
                    Console.WriteLine("Get Records {0} : {1}", url, "Server broken");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetAPIFromGetRecords failed: url=" + url, ex);
                Console.WriteLine(ex.Message);
                RecordAPIRetryFailure(url, api => GetAPIFromGetRecords(api, userid), () =>
                {
                    Global.RecordWindow.goErrorWindow();
                });
                Console.WriteLine("Get Records {0} : {1}", url, "Server broken");

            }
        }

        /// <summary>
        /// Refreshes the server list and measures each server's TLS reachability. It repeats the
        /// login request, builds entries with address, port and host, caches the raw list and runs
        /// one TLS test per server. Only passing servers are kept; if none passes, all are tested
        /// once more. The finally block always clears the loading flags and shows a failure banner
        /// unless the refresh reached its end.
        /// </summary>
        public static async void GetServerList(string email, string password, string deviceIp, string deviceSeries)
        {
            // A call made while a refresh is running is dropped, not queued.
            if (Global.IsServerListLoading)
            {
                FileLogger.Log("API", "GetServerList: already loading, skipping duplicate call");
                return;
            }
            Global.IsServerListLoading = true;
            // Set only after the database has been replaced. The finally block uses it to decide
            // whether to show the failure banner.
            bool refreshCompleted = false;

            FileLogger.Log("API", $"GetServerList: email={email}, isTemp={password == "temp"}");
            try
            {
                Global.ConnectWindow.Spinner.Visibility = Visibility.Visible;
                var result = "";

                // Values are unescaped. The credential branch passes the separate values to
                // LoginLegacyAsync instead of sending this string.
                string loginAPI = Global.APP_API_URL + _Get_Server + email
                                                     + "&psw=" + password + "&ip=" + deviceIp + "&imei=" + deviceSeries;
                if (password == "temp")// guest user
                {
                    loginAPI = BuildGuestLoginUrl(email, deviceIp);
                }

                string langCode = System.Globalization.CultureInfo.InstalledUICulture.Name;
                if (langCode.Length > 2) langCode = langCode.Split('-')[0];
                loginAPI = loginAPI + "&lang=" + langCode + "&lei=v2ray" +
                           "&timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                           "&timezone=" + TimeZoneInfo.Local.DisplayName;

                // Guests go through CallWebAPI; other accounts go through the session client, with
                // the manual flag always false.
                if (password == "temp")
                {
                    result = await CallWebAPI(loginAPI);
                }
                else
                {
                    result = await ClientV2Session.Shared.LoginLegacyAsync(
                        Global.APP_API_URL, email, password, deviceIp, deviceSeries, false);
                }

                if (!result.Contains(_Exception_Prefix))
                {
                    // AccountPayload.Parse turns the reply into the account object that GetLogin
                    // builds with AesCbcDecryptBase64.
                    var sysObj = AccountPayload.Parse(result);
                    var accounts = JArray.Parse(sysObj["sys"].ToString());
                    foreach (var item in accounts)
                    {
                        var account = JObject.Parse(item.ToString());
                        ForceUpdatePolicy.Accept(account);
                        var username = account["username"].ToObject<string>();
                        // Error entries only set the status and are skipped. Only the
                        // account-incorrect case is logged.
                        if (username == "user_erro")
                        {
                            FileLogger.Log("API", "GetServerList: account incorrect");
                            Global.LoginStatus = Global.LOGIN_ACCOUNT_INCORRECT;
                            continue;
                        }
                        if (username == "erro")
                        {
                            Global.LoginStatus = Global.LOGIN_PASSWORD_INCORRECT;
                            continue;
                        }

                        // The server array comes from the top level of the reply. There is no
                        // per-entry guard, so a missing field in any entry stops the whole refresh
                        // through the handler below.
                        var serverList = JArray.Parse(JObject.FromObject(sysObj["server"])["serverList"].ToString());
                        var locationList = new List<LocationData>();
                        foreach (var serverEntry in serverList)
                        {
                            var serverdata = JObject.Parse(serverEntry.ToString());
                            int id = serverdata["id"].ToObject<int>();
                            string area = serverdata["area"].ToObject<string>();
                            // addr, port and host are required here and feed the TLS probes;
                            // LoadServerListFromRegistry treats them as optional.
                            string addr = serverdata["addr"].ToObject<string>();
                            int port = serverdata["port"].ToObject<int>();
                            string host = serverdata["host"].ToObject<string>();
                            string name = serverdata["server_name"].ToObject<string>();
                            string burden = serverdata["server_burden"].ToObject<string>();
                            string ip = serverdata["ip"].ToObject<string>();
                            string isOVPN = serverdata["ovpn"].ToObject<string>();
                            string config = serverdata["config"].ToString();
                            JObject configObj = JObject.Parse(config);
                            string net = configObj["net"].ToObject<string>();
                            string tls = configObj["tls"].ToObject<string>();
                            int ping = 0;
                            string statusVisibility = "Hidden";
                            string availableVisibility = "Visible";
                            LocationData location = new LocationData()
                            {
                                Location_Id = id,
                                Addr = addr,
                                Port = port,
                                Host = host,
                                Location = name,
                                ConfContent = ip,
                                FlagURL = "/Image/flag/" + area + "_flag.png",
                                BurdenURL = "/Image/burden_" + burden + "%25.png",
                                BurdenColor = GetBurdenColor(burden),
                                BurdenText = burden + "%",
                                Area = area,
                                Net = net,
                                Tls = tls,
                                Ping = ping,
                                StatusVisibility = statusVisibility,
                                AvailableVisibility = availableVisibility,
                            };
                            locationList.Add(location);
                        }
                        // The raw array is cached before the TLS tests, so it is kept even if
                        // every test fails.
                        if (locationList.Count > 0)
                            SaveServerListToRegistry(serverList.ToString());
                        // Never replace populated/cached servers with zero results.
                        if (locationList.Count == 0)
                        {
                            // This return still runs the finally block, where refreshCompleted
                            // being false shows the failure banner.
                            FileLogger.Log("API", "GetServerList: 0 servers parsed, keeping existing list");
                            Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
                            return;
                        }
                        // The probe report receives the id, address, port and SNI host of every
                        // server. The returned id links each TlsTest result and the final seal to
                        // this refresh.
                        string probeReport = ClientProbes.BeginServers(new JArray(locationList.Select(loc => new JObject {
                            ["server_id"] = loc.Location_Id.ToString(), ["addr"] = loc.Addr,
                            ["port"] = loc.Port, ["sni"] = loc.Host })));
                        // All tests start together, and the shared semaphore lets at most 50 run
                        // at once. Each one changes its LocationData in place, and WhenAll returns
                        // the results in the original order.
                        var testedList = (await Task.WhenAll(locationList.Select(async loc =>
                        {
                            bool tls = await TlsTest(loc.Addr, loc.Port, loc.Host, probeReport,
                                loc.Location_Id.ToString());
                            // 100 and 10000 are fixed ping values for pass and fail, not measured
                            // times. The "-1ms" status marks a failure, and the filters below test
                            // for it.
                            int tlsPing = tls ? 100 : 10000;
                            string tlsStatusVisibility = "Visible";
                            string tlsPingStatus = tls ? "Available" : "-1ms";
                            string tlsPingStatusStyle = tls ? "Green" : "Red";
                            string tlsAvailableVisibility = tls ? "Visible" : "Hidden";
                            loc.Ping = tlsPing;
                            loc.StatusVisibility = tlsStatusVisibility;
                            loc.PingStatus = tlsPingStatus;
                            loc.PingStatusStyle = tlsPingStatusStyle;
                            loc.AvailableVisibility = tlsAvailableVisibility;
                            return loc;
                        }))).ToList();

                        int tlsOkCount = testedList.Count(l => l.PingStatus != "-1ms");
                        FileLogger.Log("API", $"GetServerList: {testedList.Count} tested, {tlsOkCount} passed TLS");

                        // Failed servers are removed instead of being shown as unavailable.
                        var firstPass = testedList.Where(l => l.PingStatus != "-1ms").ToList();
                        List<LocationData> finalList;
                        if (firstPass.Count > 0)
                        {
                            finalList = firstPass;
                            if (Global.FilteredListviewModel != null)
                            {
                                Global.FilteredListviewModel.ServerTestStatusVisibility = "Collapsed";
                                Global.FilteredListviewModel.ServerTestStatus = "";
                            }
                        }
                        else
                        {
                            // The second pass tests every server again as attempt 2, which the
                            // probe report records separately.
                            FileLogger.Log("API", "GetServerList: all TLS tests failed, retrying once...");
                            var secondPass = (await Task.WhenAll(testedList.Select(async loc =>
                            {
                                bool tls = await TlsTest(loc.Addr, loc.Port, loc.Host, probeReport,
                                    loc.Location_Id.ToString(), 2);
                                loc.Ping = tls ? 100 : 10000;
                                loc.StatusVisibility = "Visible";
                                loc.PingStatus = tls ? "Available" : "-1ms";
                                loc.PingStatusStyle = tls ? "Green" : "Red";
                                loc.AvailableVisibility = tls ? "Visible" : "Hidden";
                                return loc;
                            }))).Where(l => l.PingStatus != "-1ms").ToList();
                            if (secondPass.Count > 0)
                            {
                                FileLogger.Log("API", $"GetServerList: retry ok, {secondPass.Count} servers available");
                                finalList = secondPass;
                                if (Global.FilteredListviewModel != null)
                                {
                                    Global.FilteredListviewModel.ServerTestStatusVisibility = "Collapsed";
                                    Global.FilteredListviewModel.ServerTestStatus = "";
                                }
                            }
                            else
                            {
                                // With no server passing either pass, an empty list is shown
                                // instead of cached entries that were never measured.
                                FileLogger.Log("API", "All TLS attempts failed; no unmeasured cached nodes shown as available");
                                finalList = new List<LocationData>();
                                if (Global.FilteredListviewModel != null)
                                {
                                    Global.FilteredListviewModel.ServerTestStatus =
                                        UiText.Get("server_test_failed");
                                    Global.FilteredListviewModel.ServerTestStatusVisibility = "Visible";
                                }
                            }
                        }

                        // The report is sealed after both passes, so it includes second-attempt
                        // results.
                        ClientProbes.SealServers(probeReport);
                        // The tested list replaces the database and the view model's store, and
                        // the list view is then redrawn.
                        Global.LocationDB = new LocationDB(finalList);
                        Global.FilteredListviewModel.LocationDataStore = Global.LocationDB;
                        Global.IsServerRefresh = false;
                        Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
                        Global.ConnectWindow.RefreshListView();
                        FileLogger.Log("API", $"GetServerList: done, showing {finalList.Count} servers");
                        refreshCompleted = true;
                    }
                }
            }
            catch (ClientV2Failure failure)
            {
                HandleCredentialFailure(failure);
            }
            catch (JsonReaderException jex)
            {
                FileLogger.Error("API", "GetServerList JSON parse failed", jex);
                Console.WriteLine(jex.Message);
                Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "GetServerList failed", ex);
                Console.WriteLine(ex.Message);
                Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
            }
            finally
            {
                // This also runs after the early return and after credential failures, so the
                // loading flag cannot stay set.
                Global.IsServerListLoading = false;
                Global.IsServerRefresh = false;
                if (Global.ConnectWindow != null)
                {
                    Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
                }
                // The failure banner is shown on every path that did not reach the end of a
                // successful refresh.
                if (!refreshCompleted && Global.FilteredListviewModel != null)
                {
                    Global.FilteredListviewModel.ServerTestStatus = UiText.Get("server_test_failed");
                    Global.FilteredListviewModel.ServerTestStatusVisibility = "Visible";
                }
            }
        }

        /// <summary>
        /// Sends one ICMP echo with a 1000 ms timeout while holding a shared semaphore slot. It
        /// returns true only for a successful reply; any exception gives false, and the slot is
        /// released in every case.
        /// </summary>
        public static async Task<bool> PingTest(string url)
        {
            await semaphore.WaitAsync();
            try
            {
                using (Ping pingSender = new Ping())
                {
                    int timeOut = 1000;
                    PingReply reply = await pingSender.SendPingAsync(url, timeOut);
                    DateTime curTime = DateTime.Now;

                    Console.WriteLine("server url: " + url + " time:" + curTime.ToString());
                    if (reply.Status == IPStatus.Success)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (PingException)
            {
                return false;
            }
            catch (Exception)
            {

                return false;
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Opens a TCP connection and then a TLS 1.2 handshake with host as the server name, giving
        /// each stage 3000 ms. Given a reportId, it registers the attempt with ClientProbes first
        /// and records the outcome, timings, status and error in the finally block, including for
        /// timeouts and exceptions.
        /// </summary>
        public static async Task<bool> TlsTest(string addr, int port, string host,
            string reportId = null, string serverId = null, int attempt = 1)
        {
            await semaphore.WaitAsync();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            double? tcp = null, tls = null;
            string status = "connect_error", error = "";
            // A key is created only when a report id is given; without one, nothing is recorded.
            string key = reportId == null ? null :
                ClientProbes.BeginTLS(reportId, serverId, addr, port, host, attempt);
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var connect = client.ConnectAsync(addr, port);
                    if (await Task.WhenAny(connect, Task.Delay(StartupApiTimeoutMs)) != connect)
                    {
                        status = "timeout";
                        error = "tcp_deadline";
                        // The abandoned connect task's exception is observed, so it does not
                        // surface later as an unobserved task exception.
                        connect.ContinueWith(t => { var _ = t.Exception; },
                            TaskContinuationOptions.OnlyOnFaulted);
                        return false;
                    }
                    await connect;
                    // For example, a connection at 40 ms and a handshake done at 130 ms record tcp
                    // 40 and tls 90.
                    tcp = watch.Elapsed.TotalMilliseconds;
                    using (var ssl = new System.Net.Security.SslStream(
                        client.GetStream(),
                        false,
                        (sender, cert, chain, errors) => true
                    ))
                    {
                        // Only TLS 1.2 is offered. Host is used as the server name in the
                        // handshake.
                        var auth = ssl.AuthenticateAsClientAsync(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                        if (await Task.WhenAny(auth, Task.Delay(StartupApiTimeoutMs)) != auth)
                        {
                            status = "timeout";
                            error = "tls_deadline";
                            auth.ContinueWith(t => { var _ = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                            // Closing the client before returning ends the pending handshake; its
                            // exception is observed by the continuation above.
                            client.Close();
                            return false;
                        }
                        await auth;
                        tls = watch.Elapsed.TotalMilliseconds - tcp.Value;
                        status = "success";
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                // Authentication failures are reported as tls_error; every other exception,
                // including a refused connection, as connect_error.
                status = exception is System.Security.Authentication.AuthenticationException ? "tls_error" : "connect_error";
                error = exception.GetType().Name;
                return false;
            }
            finally
            {
                watch.Stop();
                // The recorded total time covers both stages and any timeout wait. The semaphore
                // slot is released last.
                if (reportId != null)
                    ClientProbes.RecordTLS(reportId, key, status == "success", watch.Elapsed.TotalMilliseconds,
                        tcp, tls, status, error);
                semaphore.Release();
            }
        }

        /// <summary>
        /// Sends a blocking GET and reads the whole body, then discards it. The result is true when
        /// a response arrives and is read, and false for any exception, including the WebException
        /// raised for non-success status codes.
        /// </summary>
        public static bool requestGet(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = "text/html;charset=UTF-8";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // The usings close the response, and the reader with its stream, on a failed read too.
                using (response)
                {
                    Stream stream = response.GetResponseStream();
                    StreamReader stream_reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
                    using (stream_reader)
                    {
                        stream_reader.ReadToEnd();
                        // End the stream reader operation for this request.
                        stream_reader.Close();
                        stream.Close();
                        response.Close();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "requestGet failed: url=" + url, ex);
                return false;
            }
        }

        /// <summary>
        /// Resets every share field, then fills them from the raw share value. Empty input gives
        /// only the default title as the text. Input enclosed in braces is tried as JSON with
        /// title, desc, url and text. Anything else, including braces that fail to parse, is read
        /// as plain text with its first link taken as the URL.
        /// </summary>
        private static void ApplySharePayload(string rawShare)
        {
            const string defaultTitle = "Zalrilio VPN";
            // Null becomes an empty string, so the checks below only deal with text.
            var raw = (rawShare ?? string.Empty).Trim();
            Global.SHARE_RAW = raw;
            Global.SHARE_TITLE = defaultTitle;
            Global.SHARE_DESC = string.Empty;
            Global.SHARE_URL = string.Empty;
            Global.SHARE_TEXT = string.Empty;

            if (string.IsNullOrEmpty(raw))
            {
                Global.SHARE_TEXT = defaultTitle;
                return;
            }

            // Only values that both start with "{" and end with "}" are tried as JSON.
            if (raw.StartsWith("{") && raw.EndsWith("}"))
            {
                try
                {
                    var shareObj = JObject.Parse(raw);
                    var title = (shareObj["title"]?.ToObject<string>() ?? string.Empty).Trim();
                    var desc = (shareObj["desc"]?.ToObject<string>() ?? string.Empty).Trim();
                    var url = (shareObj["url"]?.ToObject<string>() ?? string.Empty).Trim();
                    var text = (shareObj["text"]?.ToObject<string>() ?? string.Empty).Trim();

                    Global.SHARE_TITLE = string.IsNullOrEmpty(title) ? defaultTitle : title;
                    Global.SHARE_DESC = desc;
                    Global.SHARE_URL = url;
                    // An explicit text field wins. Otherwise the text is composed from the
                    // description and URL, falling back to the raw value.
                    Global.SHARE_TEXT = string.IsNullOrEmpty(text)
                        ? ComposeShareText(desc, url, raw)
                        : text;
                    return;
                }
                catch
                {
                    // Keep compatibility when the API returns legacy plain text.
                }
            }

            // The match runs until whitespace, so punctuation right after a link becomes part of
            // the URL.
            var urlMatch = System.Text.RegularExpressions.Regex.Match(raw, @"https?://\S+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var extractedUrl = urlMatch.Success ? urlMatch.Value : string.Empty;
            // Every link is removed from the description, not only the first one. For text "Get it
            // here: " followed by a link and " now", the description becomes "Get it here: now".
            var description = System.Text.RegularExpressions.Regex.Replace(raw, @"https?://\S+", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            description = System.Text.RegularExpressions.Regex.Replace(description, @"\s+", " ").Trim();

            Global.SHARE_URL = extractedUrl;
            Global.SHARE_DESC = description;
            Global.SHARE_TEXT = ComposeShareText(description, extractedUrl, raw);
        }

        /// <summary>
        /// Joins the description and URL on two lines when both are present, uses whichever one
        /// exists otherwise, and returns the fallback when both are empty.
        /// </summary>
        private static string ComposeShareText(string desc, string url, string fallback)
        {
            if (!string.IsNullOrEmpty(desc) && !string.IsNullOrEmpty(url))
                return desc + Environment.NewLine + url;
            if (!string.IsNullOrEmpty(desc)) return desc;
            if (!string.IsNullOrEmpty(url)) return url;
            return fallback;
        }



        #region Utile function 

        /// <summary>
        /// Decodes Base64 with the given encoding. Invalid Base64 throws FormatException to the
        /// caller, because the conversion is outside the try; only an error while decoding the text
        /// returns the input unchanged.
        /// </summary>
        public static string DecodeBase64_code(Encoding encode, string result)
        {
            string decode = "";
            byte[] bytes = Convert.FromBase64String(result);
            try
            {
                decode = encode.GetString(bytes);
            }
            catch
            {
                decode = result;
            }

            return decode;
        }
        /// <summary>
        /// Same as DecodeBase64_code with UTF-8 fixed: invalid Base64 still throws to the caller.
        /// </summary>
        public static string DecodeBase64(string result)
        {
            string decode = "";
            byte[] bytes = Convert.FromBase64String(result);
            try
            {
                decode = Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                decode = result;
            }
            return decode;
        }


        // AES 解密
        public static string AesCbcDecryptBase64(string cipherTextBase64, string key = "YOUR_AES_KEY_16B", string iv = "YOUR_AES_IV_16BY")
        {
            // Decrypts Base64 AES-CBC text with PKCS7 padding into UTF-8 text. Null input, invalid
            // Base64, a key or IV that is not 16 bytes, and any decryption error all return null.
            // Callers that parse the result as JSON therefore throw on every one of these cases.
            if (cipherTextBase64 == null) return null;
            byte[] cipherTextBytes;
            try
            {
                cipherTextBytes = Convert.FromBase64String(cipherTextBase64);
            }
            catch
            {
                Console.WriteLine("[AES] invalid base64 input");
                return null;
            }

            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] ivBytes = Encoding.UTF8.GetBytes(iv);

            // The length is counted in UTF-8 bytes, not characters, so a key containing non-ASCII
            // characters can fail this check even when it has 16 characters.
            if (keyBytes.Length != 16 || ivBytes.Length != 16)
            {
                Console.WriteLine("[AES] invalid key/iv length");
                return null;
            }

            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    aesAlg.Key = keyBytes;
                    aesAlg.IV = ivBytes;
                    using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                    {
                        // The whole buffer is decrypted in one call and the padding is removed. A
                        // ciphertext whose length is not a multiple of 16, or whose padding is
                        // wrong, raises CryptographicException and returns null.
                        byte[] plainBytes = decryptor.TransformFinalBlock(cipherTextBytes, 0, cipherTextBytes.Length);
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }
            }
            catch (CryptographicException ex)
            {
                FileLogger.Error("API", "[AES] decrypt error", ex);
                Console.WriteLine("[AES] decrypt error: " + ex.Message);
                return null; // 返回 null 方便上层判断失败
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "[AES] unexpected error", ex);
                Console.WriteLine("[AES] unexpected error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 可供多个API地址测试时复用：尝试把返回的 base64 AES 串解出来并确认是有效 JSON。
        /// 返回解出的明文（可用于存储），失败返回 null。
        /// </summary>
        public static string TryDecodeApiList(string raw)
        {
            // Any JSON token counts as valid, so a decrypted bare number or quoted string also
            // passes and is returned.
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                var plain = AesCbcDecryptBase64(raw); // 默认采用现有的 key/iv
                if (string.IsNullOrEmpty(plain)) return null;

                // 验证是否为合法 JSON（Newtonsoft）
                JToken.Parse(plain);
                return plain;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 将服务端纯数据列表（JArray 字符串）存到注册表，供离线/超时情况下回退使用。
        /// </summary>
        public static void SaveServerListToRegistry(string serverListJson)
        {
            // Blank input is skipped. Otherwise the value overwrites the cache without comparing
            // it with the stored one, and failures are only logged.
            try
            {
                if (string.IsNullOrWhiteSpace(serverListJson))
                    return;
                // LoadServerListFromRegistry reads the same key. GetLogin and GetServerList both
                // write it, each with its own reply's raw array.
                RegistryTools.SaveSetting("Zalrilio 20.20.0", "ServerListCache", serverListJson);
                FileLogger.Log("API", $"SaveServerListToRegistry: saved ({serverListJson.Length} chars)");
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "SaveServerListToRegistry failed", ex);
            }
        }

        /// <summary>
        /// 从注册表加载缓存的服务器列表，返回 LocationData 列表；无缓存或解析失败返回 null。
        /// </summary>
        private static List<Models.LocationData> LoadServerListFromRegistry()
        {
            // Rebuilds entries from the cached array and marks every one as available with ping
            // 100, the same values GetServerList gives to servers that passed. Malformed entries
            // are skipped without logging. An empty result or any failure returns null, so callers
            // only need to check for null.
            try
            {
                var val = RegistryTools.GetSetting("Zalrilio 20.20.0", "ServerListCache", null) as string;
                if (string.IsNullOrWhiteSpace(val)) { FileLogger.Log("API", "LoadServerListFromRegistry: no cache found"); return null; }
                var arr = JArray.Parse(val);
                var list = new List<Models.LocationData>();
                foreach (var item in arr)
                {
                    try
                    {
                        var obj = JObject.Parse(item.ToString());
                        int id = obj["id"].ToObject<int>();
                        string area = obj["area"].ToObject<string>();
                        // addr, port and host are optional because arrays cached by GetLogin may
                        // lack them, while GetServerList requires them.
                        string addr = obj.ContainsKey("addr") ? obj["addr"].ToObject<string>() : "";
                        int port = obj.ContainsKey("port") ? obj["port"].ToObject<int>() : 0;
                        string host = obj.ContainsKey("host") ? obj["host"].ToObject<string>() : "";
                        string name = obj["server_name"].ToObject<string>();
                        string burden = obj["server_burden"].ToObject<string>();
                        string ip = obj["ip"].ToObject<string>();
                        var config = JObject.Parse(obj["config"].ToString());
                        string net = config["net"].ToObject<string>();
                        string tls = config["tls"].ToObject<string>();
                        list.Add(new Models.LocationData()
                        {
                            Location_Id = id, Addr = addr, Port = port, Host = host, Location = name, ConfContent = ip,
                            FlagURL = "/Image/flag/" + area + "_flag.png",
                            BurdenURL = "/Image/burden_" + burden + "%25.png",
                            BurdenColor = GetBurdenColor(burden), BurdenText = burden + "%",
                            Area = area, Net = net, Tls = tls,
                            Ping = 100, StatusVisibility = "Visible", PingStatus = "Available",
                            PingStatusStyle = "Green", AvailableVisibility = "Visible"
                        });
                    }
                    catch { }
                }
                FileLogger.Log("API", $"LoadServerListFromRegistry: loaded {list.Count} servers");
                return list.Count > 0 ? list : null;
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "LoadServerListFromRegistry failed", ex);
                return null;
            }
        }

        /// <summary>
        /// 将加密的 api_list 保存到注册表。
        /// 写入注册表之前会先尝试解密以确保传入的是可用的加密字符串。
        /// </summary>
        public static void SaveEncApiListToRegistry(string encApiList)
        {
            try
            {
                // Blank input is skipped before any decoding is tried.
                if (string.IsNullOrWhiteSpace(encApiList))
                {
                    FileLogger.Log("API", "SaveEncApiListToRegistry: empty value, skip write");
                    return;
                }

                // 先尝试解密（使用默认 key/iv）—— 如果传入的不是可解析的加密数据则跳过保存
                var decodeCheck = TryDecodeApiList(encApiList);
                // Text that does not decrypt to JSON is not written, so a bad reply cannot replace
                // a working stored list.
                if (decodeCheck == null)
                {
                    FileLogger.Log("API", $"SaveEncApiListToRegistry: cannot decode as JSON (len={encApiList.Length}), skip write");
                    return;
                }

                // 读取旧值并比较，减少无意义写入（可选优化）
                var oldVal = RegistryTools.GetSetting("Zalrilio 20.20.0", "ApiList", null) as string;
                // Identical text is not written again; the check compares the encrypted strings
                // directly.
                if (oldVal != null && oldVal == encApiList)
                {
                    Console.WriteLine("[API] encApiList unchanged, skip registry update.");
                    return;
                }

                RegistryTools.SaveSetting("Zalrilio 20.20.0", "ApiList", encApiList);
                FileLogger.Log("API", $"SaveEncApiListToRegistry: saved (len={encApiList.Length})");
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "SaveEncApiListToRegistry failed", ex);
                Console.WriteLine("[API] registry save error: " + ex.Message);
            }
        }

        /// <summary>
        /// 如果注册表没有 ApiList，则用内置的默认加密字符串写入一次。
        /// </summary>
        public static void EnsureApiListInitialized()
        {
            try
            {
                // The built-in list is checked first. If it does not decode, nothing is written,
                // even when the registry holds no list.
                const string DefaultEncApiList = Global.DEFAULT_API_LIST_ENC;

                if (TryDecodeApiList(DefaultEncApiList) == null)
                {
                    FileLogger.Log("API", "EnsureApiListInitialized: built-in api_list invalid, skip overwrite.");
                    Console.WriteLine("[API] built-in ApiList invalid, skip registry overwrite.");
                    return;
                }

                var existing = RegistryTools.GetSetting("Zalrilio 20.20.0", "ApiList", null) as string;
                // A stored list is kept only if it still decodes. A stored value that no longer
                // decodes is replaced by the built-in one below.
                if (!string.IsNullOrWhiteSpace(existing) && TryDecodeApiList(existing) != null)
                {
                    FileLogger.Log("API", "EnsureApiListInitialized: existing registry api_list valid, keep it.");
                    Console.WriteLine("[API] EnsureApiListInitialized: existing registry api_list kept.");
                    return;
                }

                RegistryTools.SaveSetting("Zalrilio 20.20.0", "ApiList", DefaultEncApiList);
                FileLogger.Log("API", "EnsureApiListInitialized: seeded built-in api_list to registry.");
                Console.WriteLine("[API] EnsureApiListInitialized: built-in api_list seeded.");
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "EnsureApiListInitialized failed", ex);
                Console.WriteLine("[API] init error: " + ex.Message);
            }
        }

        /// <summary>
        /// 从注册表读取之前存储的加密 api_list（如果有）
        /// </summary>
        /// <returns>如果有则返回加密的 Base64 字符串，否则 null。</returns>
        public static string LoadEncApiListFromRegistry()
        {
            try
            {
                // The stored text is returned without decoding; a missing, empty or whitespace
                // value gives null.
                var val = RegistryTools.GetSetting("Zalrilio 20.20.0", "ApiList", null) as string;
                if (string.IsNullOrWhiteSpace(val))
                {
                    Console.WriteLine("[API] ApiList not found in registry.");
                    return null;
                }

                Console.WriteLine("[API] encApiList loaded from registry, length=" + val.Length);
                return val;
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "LoadEncApiListFromRegistry failed", ex);
                Console.WriteLine("[API] registry load error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// AES-CBC encrypt plainText -> Base64 string (uses same key/iv defaults)
        /// </summary>
        public static string AesCbcEncryptBase64(string plainText, string key = "YOUR_AES_KEY_16B", string iv = "YOUR_AES_IV_16BY")
        {
            // Encrypts UTF-8 text with AES-CBC and PKCS7 padding and returns it as Base64. Null
            // input gives null. Unlike decryption, key and IV lengths are not checked in advance:
            // an invalid length throws when it is assigned and is caught below, also returning
            // null.
            if (plainText == null) return null;

            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] ivBytes = Encoding.UTF8.GetBytes(iv);

            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    aesAlg.Key = keyBytes;
                    aesAlg.IV = ivBytes;

                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                        return Convert.ToBase64String(cipherBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "[AES] encrypt error", ex);
                Console.WriteLine("[AES] encrypt error: " + ex.Message);
                return null;
            }
        }
        #endregion

        #region Use New API

        /// <summary>
        /// Handles a refused credential. Login-required failures clear the unread ticket count. The
        /// failure code is mapped to a login status and stored, and the login or register window is
        /// told. When login is required and the main window exists, the session is torn down on the
        /// UI thread: the connection is forced down, the remember flag is cleared, notices are
        /// retired, the password is erased and a new login window opens.
        /// </summary>
        internal static void HandleCredentialFailure(ClientV2Failure failure)
        {
            FileLogger.Log("Auth", "Credential action refused: " + failure.Code);
            if (failure.RequiresLogin)
                TicketUnreadState.Set(0);
            // A login window opened from the main window (sign-in, logout) still awaits its reply.
            if (Global.ConnectWindow != null && !failure.RequiresLogin && Global.CURRENT_WINDOW != Global.LOGIN_WIN)
                return;
            // ACCOUNT_NOT_FOUND and PASSWORD_INCORRECT map to their own statuses; every other code
            // maps to the auth-required status.
            Global.LoginStatus = failure.Code == "ACCOUNT_NOT_FOUND" ? Global.LOGIN_ACCOUNT_INCORRECT :
                failure.Code == "PASSWORD_INCORRECT" ? Global.LOGIN_PASSWORD_INCORRECT : Global.LOGIN_AUTH_REQUIRED;
            Global.AuthFailureMessage = failure.Code;
            if (Global.LoginWindowStatus)
                Global.LoginWindow?.Dispatcher.BeginInvoke(new Action(() => Global.LoginWindow.TryLogin()));
            else
                Global.RegisterWindow?.CheckLogin();
            // Only failures that require a new login tear down the running session; other failures
            // stop after the window has been told.
            if (failure.RequiresLogin && Global.ConnectWindow != null)
            {
                Global.ConnectWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.ConnectWindow.ForceDisconnect("yes", failure.UserMessage);
                    RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
                    AppNoticeCenter.Retire();
                    Global.Password = "";
                    Global.LoginWindow = new LoginWindow(null, true);
                    Global.LoginWindow.Show();
                    Global.ConnectWindow.Hide();
                    Global.ProfileWindow?.Hide();
                }));
            }
        }

        /// <summary>
        /// The device id is refreshed before login. manual defaults to true here, while GetLogin's
        /// own default is false.
        /// </summary>
        public static void LoginWithAccount(string userName, string pwd, string deviceIp, string deviceSeries, bool manual = true) {
            Global.IMEI = DeviceIdentity.GetImei();
            GetLogin(userName, pwd, deviceIp, deviceSeries, manual);

        }

        /// <summary>
        /// Forwards all values to TryRegister in the same order.
        /// </summary>
        public static void RegisterUserAccount(string username, string pwd, string email, string mobile, string code, string deviceSeries, string deviceIp, string registrationMode = "") {
            TryRegister(username, pwd, email, mobile, code, deviceSeries,deviceIp, registrationMode);
        }

        public static void FetchRechargeRecords(string userid) {
            GetRecords(userid);
        }

        /// <summary>
        /// Result of the email status call. Absent fields default to false, 0 and "".
        /// </summary>
        public class EmailStatusResult
        {
            public bool HasEmail { get; set; }
            public int EmailCheck { get; set; }
            public string Email { get; set; }
            public bool NeedReverify { get; set; }
        }

        /// <summary>
        /// 检查邮箱绑定状态。
        /// 返回 null = 未绑定或请求失败（静默）。
        /// </summary>
        public static async Task<EmailStatusResult> CheckEmailStatusAsync(string userId)
        {
            // Sends the encrypted user id as the form field "data" and decrypts the reply. It
            // makes two attempts, at once and after 5000 ms. An exception in the first attempt
            // leads to the second, while an undecodable reply or a non-zero code returns null at
            // once, without retrying. Every failure ends in null, as the summary says.
            FileLogger.Log("API", "CheckEmailStatusAsync: userId=" + userId);
            try
            {
                // The id is inserted as a raw JSON number, so "42" gives {"user_id":42}.
                // BindEmailAsync instead serializes the id as a string.
                var plain = "{\"user_id\":" + userId + "}";
                var encrypted = AesCbcEncryptBase64(plain);
                if (encrypted == null) return null;

                var url = "https://api.example/api/email_status.php";
                var retryDelays = new[] { 0, 5000 };
                int attempt = 0;

                while (attempt < retryDelays.Length)
                {
                    if (retryDelays[attempt] > 0)
                        await Task.Delay(retryDelays[attempt]).ConfigureAwait(false);

                    try
                    {
                        using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                        {
                            var content = new FormUrlEncodedContent(new[]
                            {
                                new KeyValuePair<string, string>("data", encrypted)
                            });

                            var resp = await client.PostAsync(url, content).ConfigureAwait(false);
                            var responseBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var raw = (responseBody ?? "").Trim();

                            var json = AesCbcDecryptBase64(raw);
                            if (string.IsNullOrEmpty(json)) return null;

                            var obj = JObject.Parse(json);
                            // A missing code gives -1, which counts as failure like any non-zero
                            // code.
                            var code = obj["code"]?.ToObject<int>() ?? -1;
                            if (code != 0) return null;

                            return new EmailStatusResult
                            {
                                HasEmail = obj["has_email"]?.ToObject<bool>() ?? false,
                                EmailCheck = obj["email_check"]?.ToObject<int>() ?? 0,
                                Email = obj["email"]?.ToObject<string>() ?? string.Empty,
                                NeedReverify = obj["need_reverify"]?.ToObject<bool>() ?? false
                            };
                        }
                    }
                    catch (Exception) when (attempt < retryDelays.Length - 1)
                    {
                    }
                    // The exception filter lets only the first attempt's exception through to this
                    // point. An exception on the last attempt skips the filter and reaches the
                    // outer handler, which logs it and returns null.
                    attempt++;
                }
                return null;
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "CheckEmailStatusAsync failed", ex);
                Console.WriteLine("[EmailBind] status error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 请求绑定邮箱。code: 0=已发送验证邮件, 1=已绑定, 2=邮箱格式错误, 4=内部错误
        /// </summary>
        public static async Task<int> BindEmailAsync(string userId, string email, string lang, string appVersion)
        {
            // Makes one attempt with a 15 s timeout. It returns the server's code, or -1 for an
            // encryption failure, an undecodable reply, a missing code or any exception.
            FileLogger.Log("API", "BindEmailAsync: userId=" + userId + ", email=" + email);
            try
            {
                // The serializer quotes and escapes every value, so an email with special
                // characters still produces valid JSON.
                var plain = JsonConvert.SerializeObject(new
                {
                    user_id = userId,
                    email = email,
                    lang = lang,
                    app_version = appVersion
                }, Formatting.None);
                var encrypted = AesCbcEncryptBase64(plain);
                if (encrypted == null) return -1;

                var url = "https://api.example/api/email_bind.php";
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("data", encrypted)
                    });

                    var resp = await client.PostAsync(url, content).ConfigureAwait(false);
                    var raw = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();

                    var json = AesCbcDecryptBase64(raw);
                    if (string.IsNullOrEmpty(json)) return -1;

                    var obj = JObject.Parse(json);
                    return obj["code"]?.ToObject<int>() ?? -1;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("API", "BindEmailAsync failed", ex);
                Console.WriteLine("[EmailBind] bind error: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// 获取管理员 token 链接，失败返回 null。
        /// </summary>
        public static async Task<string> GetAdminTokenAsync(string userId, string password)
        {
            try
            {
                // Returns the absolute link from the token reply. A null Url gives null, and any
                // exception, including a null reply object, is swallowed and also gives null.
                return (await InviteTokenClient.FetchAsync(
                    userId, password, System.Threading.CancellationToken.None).ConfigureAwait(false))
                    .Url?.AbsoluteUri;
            }
            catch (Exception) { }
            return null;
        }
        #endregion

        /// <summary>
        /// 添加路由配置到V2Ray配置
        /// </summary>
        public static string InjectRouting(string v2rayConfigJson)
        {
            // With routing mode 0, the configuration is returned unchanged. Any other value, not
            // only 1, replaces the DNS server list when a dns object exists, then builds or
            // extends the routing rules. Any parse or edit failure returns the original text, so a
            // routing problem never stops the connection.
            try
            {
                FileLogger.Log("Routing", "========== InjectRouting START ==========");
                FileLogger.Log("Routing", $"Routing Mode: {Global.user_routing_mode}");

                // 根据路由模式决定是否注入路由规则
                if (Global.user_routing_mode == 0)
                {
                    // ──── 路由模式 0: 不使用路由 ────
                    FileLogger.Log("Routing", "⊘ Routing mode DISABLED — returning original config unchanged");
                    FileLogger.Log("Routing", "========== InjectRouting END (SKIPPED) ==========\n");
                    return v2rayConfigJson;
                }

                // ──── 路由模式 1: 启用路由规则 ────
                FileLogger.Log("Routing", "✓ Routing mode ENABLED — enhancing routing rules in memory");

                var config = JObject.Parse(v2rayConfigJson);

                // Temporarily use a plain IP DNS server.
                if (config["dns"] is JObject dnsNode)
                {
                    // The DNS server list is replaced only if the configuration already has a dns
                    // object; none is added otherwise.
                    dnsNode["servers"] = new JArray("1.1.1.1");
                    FileLogger.Log("Routing", "✓ DNS servers set to [1.1.1.1] (temporary AliDNS exclusion)");
                }

                // ======= 主注入逻辑 =======
                // 如果没有 routing 节点，完整构建一份标准路由
                if (config["routing"] == null)
                {
                    FileLogger.Log("Routing", "⊕ No routing object found — building complete routing from scratch");
                    // A missing routing object gets the complete default set, including its domain
                    // matcher and strategy.
                    config["routing"] = BuildCompleteRouting();
                }
                else
                {
                    FileLogger.Log("Routing", "↻ Enhancing existing routing object");
                    // An existing routing object keeps its own settings and rules, and the default
                    // rules are appended to it.
                    EnhanceExistingRouting(config);
                }

                var result = config.ToString();
                FileLogger.Log("Routing", $"✓ Routing injection complete ({result.Length} chars)");
                FileLogger.Log("Routing", "========== InjectRouting END (SUCCESS) ==========\n");

                return result;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Routing", "✗ Injection failed: " + ex.Message, ex);
                FileLogger.Log("Routing", "→ Returning original config unchanged");
                FileLogger.Log("Routing", "========== InjectRouting END (ERROR) ==========\n");
                return v2rayConfigJson; // 失败时返回原始配置
            }
        }

        /// <summary>
        /// 增强已有的 routing 节点（更可靠的规则拼接方式，避免依赖服务端顺序）
        /// </summary>
        private static void EnhanceExistingRouting(JObject config)
        {
            // A routing value that is not a JSON object, including an explicit null, makes this
            // cast give null, and the configuration is left as it was.
            var routing = config["routing"] as JObject;
            if (routing == null) return;

            // ===== 第一步：确保必需的路由规则存在 =====
            if (routing["rules"] == null)
                routing["rules"] = new JArray();

            // A rules value that is not an array throws here, and InjectRouting returns the
            // original configuration.
            var rules = (JArray)routing["rules"];

            // ===== 第二步：规范化规则中的 protocol 字段 =====
            // 类型校验：Protocol 需为数组，字符串类型需转换
            foreach (var item in rules.OfType<JObject>())
            {
                // A single string protocol becomes a one-element array; for example "x" becomes
                // ["x"]. Values that are already arrays are left alone.
                var protoVal = item["protocol"] as JValue;
                if (protoVal != null)
                {
                    item["protocol"] = new JArray(protoVal.ToString());
                }
            }

            // 删除老的兜底规则（如果存在）
            // 兜底规则特征：有 type 和 outboundTag，但没有匹配条件（ip/domain/port/protocol 等）
            for (int i = rules.Count - 1; i >= 0; i--)
            {
                var rule = rules[i] as JObject;
                if (rule != null)
                {
                    // A rule counts as a catch-all when it has none of these matcher fields and
                    // sends traffic to "proxy".
                    bool hasMatchers = rule["domain"] != null ||
                                       rule["ip"] != null ||
                                       rule["port"] != null ||
                                       rule["protocol"] != null ||
                                       rule["inboundTag"] != null ||
                                       rule["user"] != null;
                    
                    if (!hasMatchers && rule.Value<string>("outboundTag") == "proxy")
                    {
                        // 这是默认兜底规则
                        FileLogger.Log("Routing", $"  Removed default proxy rule at index {i}");
                        rules.RemoveAt(i);
                        // Scanning from the end, only the last such rule is removed; earlier ones
                        // remain.
                        break; // 只删一个
                    }
                }
            }

            // ===== 第三步：添加 block 规则 =====
            // 阻止广告域名
            if (!HasRule(rules, "domain", "geosite:category-ads-all"))
            {
                // Rules are appended after the server's own rules. HasRule accepts a match under
                // any outbound tag, so an existing rule with this value under another tag prevents
                // the addition.
                rules.Add(new JObject
                {
                    ["domain"] = new JArray("geosite:category-ads-all"),
                    ["outboundTag"] = "block",
                    ["type"] = "field"
                });
                FileLogger.Log("Routing", "  + Added geosite:category-ads-all → block");
            }

            // ===== 第四步：添加直连规则 =====
            // 国内域名直连
            if (!HasRule(rules, "domain", "geosite:cn"))
            {
                rules.Add(new JObject
                {
                    ["domain"] = new JArray("geosite:cn"),
                    ["outboundTag"] = "direct",
                    ["type"] = "field"
                });
                FileLogger.Log("Routing", "  + Added geosite:cn → direct");
            }

            // 国内 IP 直连
            bool hasCnIp = HasRule(rules, "ip", "geoip:cn");
            // Each IP group is checked separately, so only what is missing gets added.
            bool hasPrivateIp = HasRule(rules, "ip", "geoip:private");

            if (!hasCnIp || !hasPrivateIp)
            {
                // With both missing, one combined rule is added, matching the default layout;
                // otherwise separate rules cover only the missing group.
                if (!hasCnIp && !hasPrivateIp)
                {
                    rules.Add(new JObject
                    {
                        ["ip"] = new JArray("geoip:private", "geoip:cn"),
                        ["outboundTag"] = "direct",
                        ["type"] = "field"
                    });
                    FileLogger.Log("Routing", "  + Added geoip:private + geoip:cn → direct");
                }
                else
                {
                    if (!hasCnIp)
                    {
                        rules.Add(new JObject
                        {
                            ["ip"] = new JArray("geoip:cn"),
                            ["outboundTag"] = "direct",
                            ["type"] = "field"
                        });
                        FileLogger.Log("Routing", "  + Added geoip:cn → direct");
                    }
                    if (!hasPrivateIp)
                    {
                        rules.Add(new JObject
                        {
                            ["ip"] = new JArray("geoip:private"),
                            ["outboundTag"] = "direct",
                            ["type"] = "field"
                        });
                        FileLogger.Log("Routing", "  + Added geoip:private → direct");
                    }
                }
            }

            // ===== 最后：添加默认代理规则（在最后） =====
            // 所有其他特定规则处理后，最后是默认走代理
            rules.Add(new JObject
            {
                ["ip"] = new JArray("0.0.0.0/0", "::/0"),
                ["outboundTag"] = "proxy",
                ["type"] = "field"
            });
            // The catch-all rule is appended last in every case, after all rules added above. Its
            // two ranges cover every IPv4 and IPv6 address.
            FileLogger.Log("Routing", $"  + Re-added default proxy rule at end ({rules.Count} rules total)");
        }

        /// <summary>
        /// 规则存在检查
        /// </summary>
        private static bool HasRule(JArray rules, string fieldType, string value)
        {
            // Only array-valued fields are searched, so a field that holds a single string is not
            // recognised and the rule is added again.
            return rules.OfType<JObject>().Any(rule =>
            {
                // 假设规则字段类型为 JArray
                var arr = rule[fieldType] as JArray;
                if (arr != null)
                {
                    // The comparison is exact and case-sensitive on the text of each element.
                    return arr.Any(t => t.ToString() == value);
                }
                return false;
            });
        }

        /// <summary>
        /// 构建完整的默认路由配置（当服务器没有提供时）
        /// </summary>
        private static JObject BuildCompleteRouting()
        {
            // The rule order is: ad domains blocked, CN domains direct, private and CN addresses
            // direct, everything else proxied. EnhanceExistingRouting adds the same four rules in
            // the same order to an empty rules array, but without domainMatcher and
            // domainStrategy.
            return new JObject
            {
                ["domainMatcher"] = "mph",
                ["domainStrategy"] = "IPIfNonMatch",
                ["rules"] = new JArray
                {
                    new JObject
                    {
                        ["domain"] = new JArray("geosite:category-ads-all"),
                        ["outboundTag"] = "block",
                        ["type"] = "field"
                    },
                    new JObject
                    {
                        ["domain"] = new JArray("geosite:cn"),
                        ["outboundTag"] = "direct",
                        ["type"] = "field"
                    },
                    new JObject
                    {
                        ["ip"] = new JArray("geoip:private", "geoip:cn"),
                        ["outboundTag"] = "direct",
                        ["type"] = "field"
                    },
                    new JObject
                    {
                        ["ip"] = new JArray("0.0.0.0/0", "::/0"),
                        ["outboundTag"] = "proxy",
                        ["type"] = "field"
                    }
                }
            };
        }

        /// <summary>
        /// 根据梯度值返回颜色代码
        /// </summary>
        private static string GetBurdenColor(string burden)
        {
            // Maps a burden string to a colour. For example, "20" gives green and "60" orange,
            // while "50", null or any value not listed gives red.
            switch (burden)
            {
                case "0":
                case "20":
                    return "#22C55E"; // 绿色（优秀）
                case "40":
                    return "#EAB308"; // 黄色（良好）
                case "60":
                    return "#F97316"; // 橙色（警告）
                case "80":
                case "100":
                default:
                    return "#EF4444"; // 红色（过载）
            }
        }
    }

}
