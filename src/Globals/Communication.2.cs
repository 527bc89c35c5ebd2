using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renmenia.Common;
using Renmenia.Models;
using Renmenia.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Path = System.IO.Path;

namespace Renmenia.Globals
{
   public class Communication
   {
      static bool isFirstCalled = true;
      static bool isStartupFallbackCalled = false;
      static bool isStartupResolved = false;
      static bool isStartupEmergencyListActive = false;
      static readonly HashSet<string> appReadyReportedKeys = new HashSet<string>();
      static readonly HashSet<string> appReadyInFlightKeys = new HashSet<string>();

      public const string _Exception_Prefix = "exception:";
      public const string _Get_Url = "/api/user.ashx?do=url&ser=2071&phone=windows";
      public const string _Get_QianDao_Url = "/api/user.ashx?do=qiandao&userid=";
      public const string _Get_Record_Url = "/api/user.ashx?do=recharge_record&enc=1&userid=";
      public const string _Get_Verification_Code = "/api/user.ashx?do=vercode&email=";
      public const string _Get_Registration = "/api/user.ashx?do=emailreg&email=";
      public const string _Get_Login = "/api/user.ashx?app=pc_renmenia&do=email&ver=20.7.1&ser=2071&source=pc_zalrilio&phone=windows&email=";
      public const string _Get_Server = "/api/user.ashx?app=pc_renmenia&do=email&ver=20.7.1&ser=2071&source=pc_zalrilio&phone=windows&email=";
      public const string _Get_tempLogin = "/api/user.ashx?do=imei&ver=20.7.1&ser=2071&phone=windows&imei=";
      public const string _Get_Register = "/api/user.ashx?app=pc_renmenia&do=reg&enc=1&username=";
      public const string _Get_Config = "/api/user.ashx?do=server&id=";
      public const string _Get_Account = "/api/user.ashx?do=get_connect&ser=2071&phone=windows&userid=";
      public const string _Check_Connect = "/api/user.ashx?do=check_connect&ser=2071&id=";

      private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(50);
      private const int StartupApiTimeoutMs = 3000;
      private const int ConnectApiTimeoutMs = 2000;
      private const int ConnectApiMaxRetryRounds = 3;
      private const int ConnectRetryStatusDelayMs = 200;
      private const bool ConnectApiRetryTestMode = false;
      private const bool ConnectApiRetryForceAllFailedForTest = false;
      private const int HeartbeatFailThreshold = 60;
      public static bool IsConnectApiRetryTestMode => ConnectApiRetryTestMode;
      public static bool IsConnectApiRetryForceAllFailedForTest => ConnectApiRetryForceAllFailedForTest;

        public class EmailStatusResult
        {
            public bool HasEmail { get; set; }
            public int EmailCheck { get; set; }
            public string Email { get; set; }
            public bool NeedReverify { get; set; }
        }

      public static async Task<string> CallWebAPI(string apiUriString, string parameter = "", int timeoutMs = 0)
      {
         string responseFromServer = null;
         try
         {
            // Create a request for the URL.
            WebRequest request = WebRequest.Create(new Uri(apiUriString + parameter));
            if (timeoutMs > 0)
            {
               request.Timeout = timeoutMs;
               if (request is HttpWebRequest httpRequest)
               {
                  httpRequest.ReadWriteTimeout = timeoutMs;
               }
            }

            // Get the response.
            using (WebResponse response = await request.GetResponseAsync())
            using (Stream dataStream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(dataStream))
            {
               // Read the content.
               responseFromServer = reader.ReadToEnd();
            }
         }
         catch (UriFormatException ex)
         {
            responseFromServer = string.Format("{0}{1}", _Exception_Prefix, "CONNECTION_STATUS_ADDRESS_ERROR");
            FileLogger.Error("API", "CallWebAPI UriFormatException: " + apiUriString, ex);
         }
         catch (WebException wex)
         {
            responseFromServer = string.Format("{0}{1}", _Exception_Prefix, "CONNECTION_STATUS_SERVER_ERROR");
            FileLogger.Log("API", "CallWebAPI WebException: " + apiUriString + " (" + wex.Message + ")");
            Console.WriteLine(apiUriString + "    " + parameter);
         }

         if (responseFromServer == null)
            responseFromServer = string.Format("{0}{1}", _Exception_Prefix, "CONNECTION_STATUS_ERROR");
         return responseFromServer;
      }

      async public static void ReportAppReadyIfUsable(string context, int attempt = 1)
      {
         try
         {
            string baseUrl = Global.APP_API_URL ?? "";
            string userId = Global.LoggedUserId ?? "";
            string imei = DeviceIdentity.GetImei() ?? "";
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(imei) || Global.LocationDB == null)
            {
               FileLogger.Log("API", string.Format("AppReady not ready: context={0}, attempt={1}, baseEmpty={2}, userEmpty={3}, imeiEmpty={4}, hasLocationDB={5}", context, attempt, string.IsNullOrWhiteSpace(baseUrl), string.IsNullOrWhiteSpace(userId), string.IsNullOrWhiteSpace(imei), Global.LocationDB != null));
               if (attempt < 3)
               {
                  await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
                  ReportAppReadyIfUsable(context, attempt + 1);
               }
               return;
            }

            string key = baseUrl + "|" + userId + "|" + imei;
            lock (appReadyReportedKeys)
            {
               if (appReadyReportedKeys.Contains(key) || appReadyInFlightKeys.Contains(key))
               {
                  return;
               }
               appReadyInFlightKeys.Add(key);
            }

            string url = baseUrl + "/api/user.ashx?do=app_ready&userid=" + Uri.EscapeDataString(userId) + "&imei=" + Uri.EscapeDataString(imei) + "&app=pc_renmenia&source=" + Uri.EscapeDataString("pc_zalrilio") + "&ver=" + Uri.EscapeDataString("20.7.1") + "&ser=" + Uri.EscapeDataString("2071") + "&enc=0";
            string responseFromServer = null;
            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url);
            }))
               responseFromServer = await task;

            lock (appReadyReportedKeys)
            {
               appReadyInFlightKeys.Remove(key);
            }

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               if (responseFromServer.Contains("\"result\": \"success\"") || responseFromServer.Contains("\"result\":\"success\""))
               {
                  lock (appReadyReportedKeys)
                  {
                     appReadyReportedKeys.Add(key);
                  }
                  FileLogger.Log("API", string.Format("AppReady success: context={0}, attempt={1}", context, attempt));
                  return;
               }
            }

            FileLogger.Log("API", string.Format("AppReady failed: context={0}, attempt={1}, response={2}", context, attempt, responseFromServer.Substring(0, Math.Min(responseFromServer.Length, 80))));
            if (attempt < 3)
            {
               await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
               ReportAppReadyIfUsable(context, attempt + 1);
            }
         }
         catch (Exception ex)
         {
            string key = (Global.APP_API_URL ?? "") + "|" + (Global.LoggedUserId ?? "") + "|" + (DeviceIdentity.GetImei() ?? "");
            lock (appReadyReportedKeys)
            {
               appReadyInFlightKeys.Remove(key);
            }
            FileLogger.Error("API", string.Format("AppReady exception: context={0}, attempt={1}", context, attempt), ex);
            if (attempt < 3)
            {
               await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
               ReportAppReadyIfUsable(context, attempt + 1);
            }
         }
      }

      // Client에서 사용 가능한 API 서버를 받아오기 위해 서버스에 요청하는 함수
      async public static void GetMainURLs(string url, bool isFallbackProbe = false)
      {
         try
         {
            if (isStartupResolved)
            {
               return;
            }

            FileLogger.Log("API", string.Format("Startup API probe begin: {0}, fallbackProbe={1}", url, isFallbackProbe));
            Task<string> apiTask = Task.Run(() => CallWebAPI(url + _Get_Url, "", StartupApiTimeoutMs));
            var completedTask = await Task.WhenAny(apiTask, Task.Delay(StartupApiTimeoutMs + 500));
            if (completedTask != apiTask)
            {
               FileLogger.Log("API", string.Format("Startup API timeout: {0}, timeoutMs={1}, fallbackProbe={2}", url, StartupApiTimeoutMs, isFallbackProbe));
               HandleStartupApiFailure(url, isFallbackProbe);
               return;
            }

            // Wait for the task to finish.
            string response = await apiTask;
            if (response.Contains(_Exception_Prefix) == false)
            {
               if (isFirstCalled)
               {
                  isFirstCalled = false;
                  isStartupResolved = true;

                  Global.APP_API_URL = url;
                  Global.apiFailedCount = 0;
                  FileLogger.Log("API", "Startup API selected: " + url);

                  // 랜딩 페이지로 이동
                  Global.SplashWindow.GoToLogin();
               }
            }
            else
            {
               HandleStartupApiFailure(url, isFallbackProbe);
               Console.WriteLine("{0} Response Time : {1}", url, "Server broken");
            }
         }
         catch (Exception ex)
         {
            Console.WriteLine(ex.Message);
            FileLogger.Error("API", "GetMainURLs failed: " + url, ex);
            HandleStartupApiFailure(url, isFallbackProbe);
            Console.WriteLine("{0} Response Time : {1}", url, "Server broken");
         }
      }

      private static void HandleStartupApiFailure(string url, bool isFallbackProbe)
      {
         if (isStartupResolved)
         {
            return;
         }

         if (isStartupFallbackCalled && !isFallbackProbe)
         {
            FileLogger.Log("API", "Startup API late IP failure ignored after fallback started: " + url);
            return;
         }

         Global.apiFailedCount++;
         int listCount = isFallbackProbe ? Math.Max(Global.apiFallbackURLList.Count, 1) : Math.Max(Global.apiURLList.Count, 1);
         FileLogger.Log("API", string.Format("Startup API failed: {0}, progress={1}/{2}, fallback={3}", url, Global.apiFailedCount, listCount, isFallbackProbe));
         if (Global.apiFailedCount < listCount)
         {
            return;
         }

         if (!isFallbackProbe)
         {
            if (isStartupEmergencyListActive)
            {
               StartStartupFallbackAPIRace();
            }
            else
            {
               Global.SplashWindow.BeginEmergencyApiRecovery(false);
            }
            return;
         }

         FileLogger.Log("API", "Fallback API failed; showing network error window");
         Global.SplashWindow.BeginEmergencyApiRecovery(false);
      }

      public static void ResetStartupApiRace()
      {
         isFirstCalled = true;
         isStartupFallbackCalled = false;
         isStartupResolved = false;
         isStartupEmergencyListActive = false;
         Global.apiFailedCount = 0;
      }

      public static void MarkStartupEmergencyListActive()
      {
         isStartupEmergencyListActive = true;
      }

      public static void StartStartupFallbackAPIRace()
      {
         if (isStartupFallbackCalled)
         {
            return;
         }

         isStartupFallbackCalled = true;
         Global.apiFailedCount = 0;
         EnsureDomainFallbackAPIs();
         FileLogger.Log("API", string.Format("All IP APIs failed; trying domain fallback APIs: {0}", Global.apiFallbackURLList.Count));
         for (int i = 0; i < Global.apiFallbackURLList.Count; i++)
         {
            GetMainURLs((string)Global.apiFallbackURLList[i], true);
         }
      }

      private static void ResetAPIRetryRace()
      {
         Global.isNotCallAPI = true;
         Global.apiFailedCount = 0;
         Global.IsAPIFallbackPhase = false;
      }

      private static void StartAPIRetryRace(Action<string> probe)
      {
         ResetAPIRetryRace();
         if (Global.apiURLList.Count == 0)
         {
            Global.IsAPIFallbackPhase = true;
            EnsureDomainFallbackAPIs();
            FileLogger.Log("API", string.Format("No IP retry APIs; probing domain fallback APIs: {0}", Global.apiFallbackURLList.Count));
            foreach (string fallbackApi in Global.apiFallbackURLList)
            {
               probe(fallbackApi);
            }
            return;
         }

         FileLogger.Log("API", string.Format("Probing IP retry APIs first: {0}", Global.apiURLList.Count));
         foreach (string api in Global.apiURLList)
         {
            probe(api);
         }
      }

      private static void EnsureDomainFallbackAPIs()
      {
         while (Global.apiFallbackURLList.Contains("https://fallback.example"))
         {
            Global.apiFallbackURLList.Remove("https://fallback.example");
         }

         Global.apiFallbackURLList.Add("https://fallback.example");
      }

      private static void RecordAPIRetryFailure(string url, Action<string> probe, Action allFailed)
      {
         if (Global.IsAPIFallbackPhase && Global.IsIpApiUrl(url))
         {
            return;
         }

         Global.apiFailedCount++;
         int listCount = Global.IsAPIFallbackPhase ? Math.Max(Global.apiFallbackURLList.Count, 1) : Math.Max(Global.apiURLList.Count, 1);
         FileLogger.Log("API", string.Format("API retry failed: {0}, progress={1}/{2}, fallback={3}", url, Global.apiFailedCount, listCount, Global.IsAPIFallbackPhase));

         if (Global.apiFailedCount < listCount)
         {
            return;
         }

         if (!Global.IsAPIFallbackPhase)
         {
            Global.IsAPIFallbackPhase = true;
            Global.apiFailedCount = 0;
            EnsureDomainFallbackAPIs();
            FileLogger.Log("API", string.Format("All IP retry APIs failed; probing domain fallback APIs: {0}", Global.apiFallbackURLList.Count));
            foreach (string fallbackApi in Global.apiFallbackURLList)
            {
               probe(fallbackApi);
            }
            return;
         }

         allFailed?.Invoke();
      }

      private static List<string> BuildConnectRetryIpCandidates()
      {
         var candidates = new List<string>();
         foreach (string api in Global.apiURLList)
         {
            if (!string.IsNullOrWhiteSpace(api) && !candidates.Contains(api))
            {
               candidates.Add(api);
            }
         }
         return candidates;
      }

      private static List<string> BuildConnectRetryFallbackCandidates()
      {
         var candidates = new List<string>();
         EnsureDomainFallbackAPIs();
         foreach (string api in Global.apiFallbackURLList)
         {
            if (!string.IsNullOrWhiteSpace(api) && !candidates.Contains(api))
            {
               candidates.Add(api);
            }
         }
         return candidates;
      }

      private static async Task ShowConnectRetryStatusAsync(string message, int requestId)
      {
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            return;
         }

         UpdateConnectRetryStatus(message);
         FileLogger.Log("API", "Connect retry status: " + message);
         await Task.Delay(ConnectRetryStatusDelayMs);
      }

      private static async Task<string> SelectFreshAPIForConnectAsync(int retryRound, int requestId)
      {
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            return null;
         }

         await ShowConnectRetryStatusAsync(string.Format("当前接入点无响应，正在重试 {0}/{1}", retryRound, ConnectApiMaxRetryRounds), requestId);
         await ShowConnectRetryStatusAsync("正在读取接入点列表", requestId);

         var ipCandidates = BuildConnectRetryIpCandidates();
         if (ipCandidates.Count == 0)
         {
            FileLogger.Log("API", "Connect retry has no IP API candidates; trying final fallback");
            await ShowConnectRetryStatusAsync("没有本地接入点，准备测试最终兜底", requestId);
         }
         else
         {
            await ShowConnectRetryStatusAsync(string.Format("已读取 {0} 个接入点，开始测试", ipCandidates.Count), requestId);
         }

         string selectedApi = null;
         if (ipCandidates.Count > 0)
         {
            await ShowConnectRetryStatusAsync(string.Format("正在并发测试 {0} 个接入点", ipCandidates.Count), requestId);
            selectedApi = await RaceConnectApisAsync(ipCandidates, retryRound, requestId);
         }

         if (string.IsNullOrWhiteSpace(selectedApi))
         {
            var fallbackCandidates = BuildConnectRetryFallbackCandidates();
            if (fallbackCandidates.Count > 0)
            {
               await ShowConnectRetryStatusAsync("接入点全部失败，正在测试最终兜底", requestId);
               selectedApi = await RaceConnectApisAsync(fallbackCandidates, retryRound, requestId);
            }
         }

         if (!string.IsNullOrWhiteSpace(selectedApi))
         {
            FileLogger.Log("API", string.Format("Connect retry selected API: round={0}, api={1}", retryRound, selectedApi));
            await ShowConnectRetryStatusAsync("接入点可用，正在切换", requestId);
            return selectedApi;
         }

         await ShowConnectRetryStatusAsync(string.Format("本轮接入点选择失败，准备下一轮 {0}/{1}", retryRound, ConnectApiMaxRetryRounds), requestId);
         return null;
      }

      private static async Task<string> RaceConnectApisAsync(List<string> candidates, int retryRound, int requestId)
      {
         var tasks = candidates
            .Select((api, index) => ProbeConnectApiAsync(api, index + 1, candidates.Count, retryRound, requestId))
            .ToList();

         while (tasks.Count > 0)
         {
            Task<string> completedTask = await Task.WhenAny(tasks);
            tasks.Remove(completedTask);
            string result = await completedTask;
            if (!Global.IsCurrentConnectRequest(requestId))
            {
               return null;
            }
            if (!string.IsNullOrWhiteSpace(result))
            {
               return result;
            }
         }

         return null;
      }

      private static async Task<string> ProbeConnectApiAsync(string api, int index, int total, int retryRound, int requestId)
      {
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            return null;
         }

         string url = api + _Get_Url;
         FileLogger.Log("API", string.Format("Connect retry probe start: round={0}, index={1}/{2}, api={3}", retryRound, index, total, api));
         try
         {
            string response = await CallWebAPI(url, "", ConnectApiTimeoutMs);
            if (!Global.IsCurrentConnectRequest(requestId))
            {
               return null;
            }
            if (!response.Contains(_Exception_Prefix))
            {
               FileLogger.Log("API", string.Format("Connect retry probe ok: round={0}, index={1}/{2}, api={3}", retryRound, index, total, api));
               return api;
            }
            FileLogger.Log("API", string.Format("Connect retry probe failed: round={0}, index={1}/{2}, api={3}, response={4}", retryRound, index, total, api, response));
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", string.Format("Connect retry probe threw: round={0}, index={1}/{2}, api={3}", retryRound, index, total, api), ex);
         }

         return null;
      }

      async public static void GetLogin(string email, string password, string deviceIp, string deviceSeries)
      {
         FileLogger.Log("API", string.Format("GetLogin: email={0}, isTemp={1}", email, password == "temp"));
         try
         {
            string responseFromServer = null;

            string loginAPI = Global.APP_API_URL + _Get_Login + email + "&psw=" + password + "&ip=" + deviceIp + "&imei=" + deviceSeries;
            if (password == "temp")
            {
               loginAPI = _Get_tempLogin + email + "&ip=" + deviceIp;
            }

            string lang = System.Globalization.CultureInfo.InstalledUICulture.Name;
            if (lang.Length > 2)
               lang = lang.Split('-')[0];
            loginAPI = loginAPI + "&lang=" + lang + "&lei=v2ray&timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "&timezone=" + TimeZoneInfo.Local.DisplayName;
            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(loginAPI);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               JObject jResp = JObject.Parse(AesCbcDecryptBase64(responseFromServer.ToString()));
               JArray jSysArray = JArray.Parse(jResp["sys"].ToString());
               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  string outStatus = jSys["username"].ToObject<string>();
                  if (outStatus == "user_erro")
                  {
                     FileLogger.Log("API", "GetLogin: account incorrect (user_erro)");
                     Global.LoginStatus = 202;
                  }
                  else if (outStatus == "erro")
                  {
                     FileLogger.Log("API", "GetLogin: password incorrect (erro)");
                     Global.LoginStatus = 203;
                  }
                  else
                  {
                     if (jSys["expiration"].ToObject<string>().Equals(""))
                     {
                        Global.LoginStatus = 204;
                        Global.ExpiredDate = "";
                     }
                     else
                     {
                        DateTime expire = jSys["expiration"].ToObject<DateTime>();
                        if (DateTime.Now >= expire)
                        {
                           Global.LoginStatus = 204;
                        }
                        else
                        {
                           Global.LoginStatus = 201;
                        }
                        Global.ExpiredDate = expire.ToString();
                     }
                     Global.LoggedInUser = email;
                     Global.Password = password;
                     Global.LoggedShowInUser = jSys["username"].ToObject<string>();
                     Global.LoggedUserPort = jSys["port"].ToObject<string>();
                     Global.LoggedUserId = jSys["userid"].ToObject<string>();
                     Global.VPN_PROTOCOL = "V2Ray";
                     Global.RECHARGE_URL = jSys["recharge_url"].ToObject<string>();
                     Global.QIANDAO_URL = jSys["qiandao_url"].ToObject<string>();
                     Global.RATING_URL = jSys["rating_url"].ToObject<string>();
                     Global.UPDATE_URL = jSys["update_url_user"].ToObject<string>();
                     Global.Notice = jSys["notice"].ToObject<string>();
                     Global.Update = jSys["update"].ToObject<string>();
                     Global.Update_text = jSys["update_text"].ToObject<string>();
                     Global.Update_url = jSys["update_url"].ToObject<string>();
                     Global.AGENT_URL = jSys["agent"].ToObject<string>();
                     Global.LINK_TIME = jSys["linktime"].ToObject<int>();
                     Global.IMAGE_URL = jSys["img_url"].ToObject<string>();
                     Global.IMAGE_LINK = jSys["img_link"].ToObject<string>();
                     ApplySharePayload(jSys["share_url"]?.ToObject<string>());
                     Global.user_routing_show = jSys["routing_show"].ToObject<string>();
                     Global.user_routing_mode = int.Parse(jSys["routing"].ToObject<string>());
                     FileLogger.Log("API", string.Format("GetLogin routing: routing_show='{0}', routing={1}", Global.user_routing_show, Global.user_routing_mode));
                     Console.WriteLine("[routing] 显示: " + Global.user_routing_show + "  数值：" + Global.user_routing_mode.ToString());
                     Global.rating = jSys.ContainsKey("rating") ? jSys["rating"].ToObject<string>() : "";
                     Global.rating_show = jSys["rating_show"].ToObject<string>();
                     Global.rating_num = jSys["rating_num"].ToObject<string>();
                     Global.rating_link = jSys["rating_link"].ToObject<string>();
                     Console.WriteLine("[rating] rating=" + Global.rating + " 显示： " + Global.rating_num + "  url：" + Global.rating_link);
                     Global.net_test_url = jSys.ContainsKey("net_test_url") ? jSys["net_test_url"].ToObject<string>() : "";
                     Global.ShowInvite = jSys.ContainsKey("show_invite") ? jSys["show_invite"].ToObject<string>() : "0";

                     // 3. Save encrypted API list to registry (AES encrypted)
                     //    key: ApiList
                     // ---------- [API_list encrypted field start] ----------
                     string encApiList = jResp.Value<string>("api_list");
                     Console.WriteLine("[API_list] encApiList length: " + (encApiList?.Length ?? 0));
                     SaveEncApiListToRegistry(encApiList);

                     // Parse server list and save to global
                     var serverList = new List<LocationData>();
                     try
                     {
                        JToken serverNode = jResp["server"];
                        if (serverNode == null || serverNode.Type == JTokenType.Null)
                        {
                           FileLogger.Error("API", "GetLogin: response missing 'server' object", null);
                        }
                        else
                        {
			  var serverObj = JObject.FromObject(serverNode);
			  JToken serverListNode = serverObj["serverList"];
			  if (serverListNode == null || serverListNode.Type == JTokenType.Null)
			  {
			     FileLogger.Error("API", "GetLogin: response missing 'server.serverList'", null);
			  }
			  else
			  {
			  JArray slArray = JArray.Parse(serverListNode.ToString());
			  foreach (JToken slToken in slArray)
			  {
			     try
			     {
				     JObject smObj = JObject.Parse(slToken.ToString());
				     int sID = smObj["id"].ToObject<int>();
				     string sArea = smObj["area"].ToObject<string>();
				     string sName = smObj["server_name"].ToObject<string>();
				     string sBurden = smObj["server_burden"].ToObject<string>();
				     string sIp = smObj["ip"].ToObject<string>();
				     string sOvpn = smObj["ovpn"].ToObject<string>();
				     // config is a nested object
				     JObject smConfig = JObject.Parse(smObj["config"].ToString());
				     string sNet = smConfig["net"].ToObject<string>();
				     string sTls = smConfig["tls"].ToObject<string>();

				     int cPing = 0;
				     string cPingstatus = "Hidden";
				     LocationData ldata = new LocationData
				     {
					Location_Id = sID,
					Location = sName,
					ConfContent = sIp,
					FlagURL = "/Image/flag/" + sArea + "_flag.png",
					BurdenURL = "/Image/burden_" + sBurden + "%25.png",
					BurdenColor = GetBurdenColor(sBurden),
					BurdenText = sBurden + "%",
					Area = sArea,
					Net = sNet,
					Tls = sTls,
					Ping = cPing,
					StatusVisibility = cPingstatus,
				     };
				     serverList.Add(ldata);
			     }
			     catch (Exception serverEx)
			     {
				     FileLogger.Error("API", "GetLogin: skipped malformed server entry", serverEx);
			     }
			  }

                     if (serverList.Count > 0)
                     {
                        SaveServerListToRegistry(slArray.ToString());
                     }
			  }
                        }
                     }
                     catch (Exception ex)
                     {
                        FileLogger.Error("API", "GetLogin: server list parse failed", ex);
                     }

                     FileLogger.Log("API", string.Format("GetLogin: parsed {0} server(s)", serverList.Count));
                     // Parse product plan list and save to global
                     JObject plObj = JObject.FromObject(jResp["product"]);
                     JArray plArray = JArray.Parse(plObj["productList"].ToString());
                     foreach (JToken plToken in plArray)
                     {
                        JObject pmObj = JObject.Parse(plToken.ToString());
                        string pTitle = pmObj["title"].ToObject<string>();
                        string pMonth_US = pmObj["price_month"].ToObject<string>();
                        string pMonth_CN = pmObj["price_month_alipay"].ToObject<string>();
                        string pDev = pmObj["devices"].ToObject<string>();
                        string pTotal_US = pmObj["total"].ToObject<string>();
                        string pTotal_CN = pmObj["total_alipay"].ToObject<string>();
                        string UrlCr = pmObj["check_url_stripe_card"].ToObject<string>();
                        string UrlPp = pmObj["check_url_paypal"].ToObject<string>();
                        string UrlAp = pmObj["check_url_alipay"].ToObject<string>();
                        string UrlBp = pmObj["check_url_bitpay"].ToObject<string>();
                        string UrlKp = pmObj["check_url_kakaopay"].ToObject<string>();
                        string UrlDp = pmObj["check_url_dana"].ToObject<string>();
                        string UrlWp = pmObj["check_url_wechatpay"].ToObject<string>();
                        string UrlApp = pmObj["check_url_applepay"].ToObject<string>();
                        string UrlGp = pmObj["check_url_googlepay"].ToObject<string>();
                        string pDetail = pmObj["price_detail"].ToObject<string>();
                        ProductData prData = new ProductData
                        {
                           Title = pTitle,
                           MonthPriceUS = pMonth_US,
                           MonthPriceCN = pMonth_CN,
                           Devices = pDev,
                           TotalPriceUS = pTotal_US,
                           TotalPriceCN = pTotal_CN,
                           URLCard = UrlCr,
                           URLPaypal = UrlPp,
                           URLAlipay = UrlAp,
                           URLBitpay = UrlBp,
                           URLKakaopay = UrlKp,
                           URLDanapay = UrlDp,
                           URLWechatpay = UrlWp,
                           URLApplepay = UrlApp,
                           URLGooglepay = UrlGp,
                           PriceDetail = pDetail,
                        };
                        Global.ProductList.Add(prData);
                     }

                     if (serverList.Count == 0) {
                        FileLogger.Error("API", "GetLogin: 0 servers parsed, triggering fallback chain", null);
                        StartAPIRetryRace(api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries));
                        return;
                     }

                     Global.LocationDB = new LocationDB(serverList);
                     FileLogger.Log("API", string.Format("GetLogin: Global.LocationDB set with {0} servers", serverList.Count));
                     if (Global.FilteredListviewModel != null && Application.Current != null)
                     {
                        var locationDB = Global.LocationDB;
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                           if (Global.FilteredListviewModel != null)
                           {
                              Global.FilteredListviewModel.LocationDataStore = locationDB;
                           }
                        }));
                     }
                  }
                  if (Global.LoginWindowStatus)
                     Global.LoginWindow.TryLogin();
                  else
                     Global.RegisterWindow.CheckLogin();
               }
               return;
            }
            else
            {
               StartAPIRetryRace(api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries));
            }
         }
         catch (JsonReaderException ex)
         {
            Console.WriteLine(ex.Message);
            FileLogger.Error("API", "GetLogin JSON parse failed", ex);
            StartAPIRetryRace(api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries));
         }
         catch (Exception ex)
         {
            Console.WriteLine(ex.Message);
            FileLogger.Error("API", "GetLogin failed", ex);
            StartAPIRetryRace(api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries));
         }
      }

      async public static void GetAPIFromLogin(string url, string email, string password, string deviceIp, string deviceSeries)
      {
         FileLogger.Log("API", "GetAPIFromLogin: fallback url=" + url);
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url);
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               bool selectedProbe = false;
               lock (Global.isNotCallAPILock)
               {
                  if (Global.isNotCallAPI)
                  {
                     Global.isNotCallAPI = false;
                     selectedProbe = true;
                  }
               }
               if (selectedProbe)
               {
                  Console.WriteLine("Get Login: Selected server: {0}", url);
                  FileLogger.Log("API", "GetAPIFromLogin: winning url=" + url + ", recursing GetLogin");
                  Global.APP_API_URL = url;
                  Global.apiFailedCount = 0;
                  GetLogin(email, password, deviceIp, deviceSeries);
               }
            }
            else
            {
               RecordAPIRetryFailure(url, api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries), () =>
               {
                  if (Global.LoginWindowStatus)
                  {
                     Global.LoginWindow.goErrorWindow();
                  }
                  else
                  {
                     Global.RegisterWindow.goErrorWindow();
                  }
               });
               Console.WriteLine("Login {0} Response Time : {1}", url, "Server broken");
            }
         }
         catch (Exception exp)
         {
            FileLogger.Error("API", "GetAPIFromLogin failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            RecordAPIRetryFailure(url, api => GetAPIFromLogin(api, email, password, deviceIp, deviceSeries), () =>
            {
               if (Global.LoginWindowStatus)
               {
                  Global.LoginWindow.goErrorWindow();
               }
               else
               {
                  Global.RegisterWindow.goErrorWindow();
               }
            });
            Console.WriteLine("Login {0} Response Time : {1}", url, "Server broken");
         }
      }

      async public static void GetConnectConfig(string userid, string protocol, string imei, int retryRound = 0)
      {
         int selectedServerId = Global.ServerLocation?.Location_Id ?? 0;
         int requestId = Global.ConnectRequestId;
         FileLogger.Log("API", string.Format("GetConnectConfig: requestId={0}, userid={1}, protocol={2}, serverId={3}, routing_mode={4}, retryRound={5}", requestId, userid, protocol, selectedServerId, Global.user_routing_mode, retryRound));
         try
         {
            if (selectedServerId <= 0)
            {
               FileLogger.Log("API", "GetConnectConfig skipped: no selected server");
               return;
            }

            string responseFromServer = null;
            string loginAPI = Global.APP_API_URL + _Get_Account + userid + "&lei=" + protocol + "&imei=" + imei + "&serverid=" + selectedServerId.ToString() + "&routing=" + Global.user_routing_mode.ToString();
            FileLogger.Log("API", "GetConnectConfig URL: " + loginAPI);
            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(loginAPI, "", ConnectApiTimeoutMs);
            }))
               responseFromServer = await task;

            if (!IsCurrentConnectRequest(selectedServerId, requestId))
            {
               return;
            }

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {

               JToken jResp = JToken.Parse(AesCbcDecryptBase64(responseFromServer.ToString()));
               JArray jSysArray = jResp as JArray;
               if (jSysArray == null && jResp is JObject singleObject)
               {
                  jSysArray = new JArray(singleObject);
               }

               if (jSysArray == null)
               {
                  throw new JsonReaderException("get_connect response is not an array or object.");
               }

               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  FileLogger.Log("API", "GetConnectConfig response keys: [" + string.Join(",", jSys.Properties().Select(p => p.Name)) + "]");
                  string v2ray_config = GetStringField(jSys, "v2ray_config");
                  string traffic_limit = GetStringField(jSys, "traffic_limit");

                  string server_notice = GetServerDeniedMessage(jSys);

                  FileLogger.Log("API", string.Format("GetConnectConfig fields: traffic_limit='{0}' v2ray_len={1} server_notice='{2}'", traffic_limit, v2ray_config.Length, server_notice));

                  // --- check 1: explicit denial via traffic_limit=yes ---
                  if (traffic_limit.Equals("yes", StringComparison.OrdinalIgnoreCase))
                  {
                     if (!IsCurrentConnectRequest(selectedServerId, requestId))
                     {
                        return;
                     }
                     FileLogger.Log("Connect", "GetConnectConfig: traffic_limit=yes");
                     ShowServerDeniedAndReset(server_notice, requestId);
                     return;
                  }

                  // --- check 2: empty config = server declined to assign a node ---
                  if (string.IsNullOrEmpty(v2ray_config))
                  {
                     if (!IsCurrentConnectRequest(selectedServerId, requestId))
                     {
                        return;
                     }
                     FileLogger.Log("Connect", "GetConnectConfig: server denied (config empty), msg=" + server_notice);
                     ShowServerDeniedAndReset(server_notice, requestId);
                     return;
                  }

                  if (!IsCurrentConnectRequest(selectedServerId, requestId))
                  {
                     return;
                  }

                  Global.LoggedUUID = GetStringField(jSys, "uuid");
                  Global.VpnUsername = GetStringField(jSys, "username_open");
                  Global.VpnPassword = GetStringField(jSys, "password_open");

                  Global.V2rayConfigDeniedNotice = "";
                  Global.V2rayConfig = InjectRouting(v2ray_config);
                  FileLogger.Log("Connect", string.Format("GetConnectConfig: server allowed, config_len={0}, launching dialog", v2ray_config.Length));
                  Global.ConnectWindow.v2rayuse.CheckState = System.Windows.Forms.CheckState.Unchecked;
                  Global.ConnectWindow.V2rayuse_do();
                  return;
               }
               if (responseFromServer.Contains(_Exception_Prefix) == false)
               {
                  if (!IsCurrentConnectRequest(selectedServerId, requestId))
                  {
                     return;
                  }
                  FileLogger.Log("Connect", "GetConnectConfig: empty response array");
                  ShowServerDeniedAndReset((string)Application.Current.Resources["connect_err_server_denied"], requestId);
               }
            }
            else
            {
               RetryGetConnectWithFreshAPI(userid, protocol, imei, retryRound, requestId);
            }


         }
         catch (JsonReaderException ex)
         {
            FileLogger.Error("API", "GetConnectConfig JSON parse failed", ex);
            Console.WriteLine(ex.Message);
            RetryGetConnectWithFreshAPI(userid, protocol, imei, retryRound, requestId);
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "GetConnectConfig failed", ex);
            Console.WriteLine(ex.Message);
            RetryGetConnectWithFreshAPI(userid, protocol, imei, retryRound, requestId);
         }


      }

      private static async void RetryGetConnectWithFreshAPI(string userid, string protocol, string imei, int retryRound, int requestId)
      {
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            FileLogger.Log("API", string.Format("GetConnectConfig retry ignored for stale requestId={0}, current={1}", requestId, Global.ConnectRequestId));
            return;
         }

         if (retryRound >= ConnectApiMaxRetryRounds)
         {
            FileLogger.Log("API", "GetConnectConfig retry exhausted; showing connection failure");
            ShowServerDeniedAndReset((string)Application.Current.Resources["connect_err_api_all_failed"], requestId, OpenZalrilioDownloadSite);
            return;
         }

         int nextRound = retryRound + 1;
         string selectedApi = await SelectFreshAPIForConnectAsync(nextRound, requestId);
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            return;
         }
         if (string.IsNullOrWhiteSpace(selectedApi))
         {
            RetryGetConnectWithFreshAPI(userid, protocol, imei, nextRound, requestId);
            return;
         }

         Global.APP_API_URL = selectedApi;
         Global.apiFailedCount = 0;
         Global.isNotCallAPI = false;

         await ShowConnectRetryStatusAsync("接入点已切换，正在重新获取配置", requestId);

         GetConnectConfig(userid, protocol, imei, nextRound);
      }

      private static bool IsCurrentConnectRequest(int requestedServerId, int requestId)
      {
         int currentServerId = Global.ServerLocation?.Location_Id ?? 0;
         if (requestedServerId == currentServerId && Global.IsCurrentConnectRequest(requestId))
         {
            return true;
         }

         FileLogger.Log("API", string.Format("Ignoring stale connect response: requestId={0}, currentRequestId={1}, requestedServerId={2}, currentServerId={3}", requestId, Global.ConnectRequestId, requestedServerId, currentServerId));
         return false;
      }

      private static async Task<bool> IsV2rayEndpointReachableAsync(string v2rayConfigJson, int timeoutMs)
      {
         try
         {
            var config = JObject.Parse(v2rayConfigJson);
            JArray outbounds = config["outbounds"] as JArray;
            var outbound = outbounds?.First as JObject;
            string address = outbound?["settings"]?["vnext"]?.First?["address"]?.ToString();
            int port = outbound?["settings"]?["vnext"]?.First?["port"]?.ToObject<int>() ?? 0;
            var streamSettings = outbound?["streamSettings"] as JObject;
            string serverName = streamSettings?["tlsSettings"]?["serverName"]?.ToString();
            if (string.IsNullOrWhiteSpace(serverName))
            {
               serverName = streamSettings?["wsSettings"]?["headers"]?["Host"]?.ToString();
            }
            if (string.IsNullOrWhiteSpace(serverName))
            {
               serverName = address;
            }

            if (string.IsNullOrWhiteSpace(address) || port <= 0)
            {
               FileLogger.Log("Connect", "Endpoint preflight skipped: missing address/port");
               return true;
            }

            serverName = ExtractPreflightHost(serverName);

            using (var tcp = new TcpClient())
            {
               Task connectTask = tcp.ConnectAsync(address, port);
               if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs)) != connectTask)
               {
                  FileLogger.Log("Connect", string.Format("Endpoint preflight TCP timeout: {0}:{1}", address, port));
                  return false;
               }
               await connectTask;

               using (var ssl = new SslStream(tcp.GetStream(), false, delegate { return true; }))
               {
                  Task sslTask = ssl.AuthenticateAsClientAsync(serverName);
                  if (await Task.WhenAny(sslTask, Task.Delay(timeoutMs)) != sslTask)
                  {
                     FileLogger.Log("Connect", string.Format("Endpoint preflight TLS timeout: {0}:{1}, sni={2}", address, port, serverName));
                     return false;
                  }
                  await sslTask;
                  FileLogger.Log("Connect", string.Format("Endpoint preflight OK: {0}:{1}, sni={2}", address, port, serverName));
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

      private static string ExtractPreflightHost(string value)
      {
         if (string.IsNullOrWhiteSpace(value))
         {
            return value;
         }

         string host = value.Trim();
         int commaIndex = host.IndexOf(',');
         if (commaIndex >= 0)
         {
            host = host.Substring(0, commaIndex).Trim();
         }

         int colonIndex = host.LastIndexOf(':');
         if (colonIndex > 0
            && host.IndexOf(':') == colonIndex
            && host.Substring(colonIndex + 1).All(char.IsDigit))
         {
            host = host.Substring(0, colonIndex);
         }

         return host;
      }

      private static void UpdateConnectRetryStatus(string message)
      {
         if (Global.ConnectWindow != null && !Global.ConnectWindow.Dispatcher.CheckAccess())
         {
            Global.ConnectWindow.Dispatcher.BeginInvoke(new Action(() => UpdateConnectRetryStatus(message)));
            return;
         }

         if (Global.FilteredListviewModel != null)
         {
            Global.FilteredListviewModel.CNConnectStatus = "连接中";
            Global.FilteredListviewModel.SelectedLocation = message;
         }
         Global.ConnectWindow?.UpdateConnectingStatusMessage(message);
      }

      private static string GetStringField(JObject obj, string fieldName)
      {
         if (obj == null || string.IsNullOrEmpty(fieldName))
         {
            return "";
         }

         JToken token;
         if (!obj.TryGetValue(fieldName, StringComparison.OrdinalIgnoreCase, out token) || token == null || token.Type == JTokenType.Null)
         {
            return "";
         }

         return token.ToString().Trim();
      }

      private static string FirstNonEmpty(params string[] values)
      {
         if (values == null)
         {
            return "";
         }

         foreach (string value in values)
         {
            if (!string.IsNullOrWhiteSpace(value))
            {
               return value.Trim();
            }
         }

         return "";
      }

      private static string GetServerDeniedMessage(JObject obj)
      {
         string message = FindServerDeniedMessage(obj, 0);
         if (!string.IsNullOrWhiteSpace(message))
         {
            return message;
         }

         return (string)Application.Current.Resources["connect_err_server_denied"];
      }

      private static string FindServerDeniedMessage(JToken token, int depth)
      {
         if (token == null || depth > 3)
         {
            return "";
         }

         JObject obj = token as JObject;
         if (obj == null)
         {
            return "";
         }

         string message = FirstNonEmpty(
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
         if (!string.IsNullOrWhiteSpace(message))
         {
            return message;
         }

         foreach (JProperty prop in obj.Properties())
         {
            if (prop.Value is JObject childObj)
            {
               message = FindServerDeniedMessage(childObj, depth + 1);
               if (!string.IsNullOrWhiteSpace(message))
               {
                  return message;
               }
               continue;
            }

            JArray childArray = prop.Value as JArray;
            if (childArray != null)
            {
               foreach (JToken childItem in childArray)
               {
                  message = FindServerDeniedMessage(childItem, depth + 1);
                  if (!string.IsNullOrWhiteSpace(message))
                  {
                     return message;
                  }
               }
            }
         }

         return "";
      }

      private static void ShowServerDeniedAndReset(string message, int requestId, Action okAction = null)
      {
         if (Global.ConnectWindow != null && !Global.ConnectWindow.Dispatcher.CheckAccess())
         {
            Global.ConnectWindow.Dispatcher.BeginInvoke(new Action(() => ShowServerDeniedAndReset(message, requestId, okAction)));
            return;
         }
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            FileLogger.Log("Connect", string.Format("Server denied notice ignored for stale requestId={0}, current={1}", requestId, Global.ConnectRequestId));
            return;
         }
         Global.InvalidateConnectRequest();

         string noticeMessage = string.IsNullOrWhiteSpace(message) ? (string)Application.Current.Resources["connect_err_server_denied"] : message.Trim();
         Global.V2rayConfigDeniedNotice = noticeMessage;
         Global.FilteredListviewModel?.StopAutoRegionRetry();
         Global.ConnectWindow?.ShowDisconnectStatus();
         if (Global.FilteredListviewModel != null)
         {
            Global.FilteredListviewModel.ConnectionStatus = ConnectionStatus.Disconnected;
         }
         var dlg = new ServerNoticeDialog(noticeMessage, okAction)
         {
            Owner = Global.ConnectWindow
         };
         dlg.ShowDialog();
      }

      private static void OpenZalrilioDownloadSite()
      {
         try
         {
            Process.Start(new ProcessStartInfo("https://vendor.example") { UseShellExecute = true });
         }
         catch (Exception ex)
         {
            FileLogger.Error("Connect", "Open zalrilio download site failed", ex);
         }
      }

      async public static void GetAPIFromGetConnectConfig(string url, string userid, string protocol, string imei, int retryRound = 1, int requestId = 0)
      {
         if (requestId == 0)
         {
            requestId = Global.ConnectRequestId;
         }
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            FileLogger.Log("API", string.Format("GetAPIFromGetConnectConfig ignored before start for stale requestId={0}, current={1}", requestId, Global.ConnectRequestId));
            return;
         }
         FileLogger.Log("API", string.Format("GetAPIFromGetConnectConfig: requestId={0}, fallback url={1}", requestId, url));
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url, "", ConnectApiTimeoutMs);
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               if (!Global.IsCurrentConnectRequest(requestId))
               {
                  FileLogger.Log("API", string.Format("GetAPIFromGetConnectConfig success ignored for stale requestId={0}, current={1}", requestId, Global.ConnectRequestId));
                  return;
               }
               if (Global.isNotCallAPI)
               {
                  Console.WriteLine("Get Account: Selected server: {0}", url);
                  Global.isNotCallAPI = false;
                  Global.APP_API_URL = url;
                  Global.apiFailedCount = 0;
                  UpdateConnectRetryStatus("接入点已切换，正在重新获取配置");
                  GetConnectConfig(userid, protocol, imei, retryRound);
               }
            }
            else
            {
               RecordAPIRetryFailure(url, api => GetAPIFromGetConnectConfig(api, userid, protocol, imei, retryRound, requestId), () =>
               {
                  FileLogger.Log("API", "GetAPIFromGetConnectConfig: all retry APIs failed; trying next retry round");
                  RetryGetConnectWithFreshAPI(userid, protocol, imei, retryRound, requestId);
               });
               Console.WriteLine("Get Account {0} : {1}", url, "Server broken");
            }
         }
         catch (Exception exp)
         {
            FileLogger.Error("API", "GetAPIFromGetConnectConfig failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            RecordAPIRetryFailure(url, api => GetAPIFromGetConnectConfig(api, userid, protocol, imei, retryRound, requestId), () =>
            {
               FileLogger.Log("API", "GetAPIFromGetConnectConfig: all retry APIs threw; trying next retry round");
               RetryGetConnectWithFreshAPI(userid, protocol, imei, retryRound, requestId);
            });
            Console.WriteLine("Get Account {0} : {1}", url, "Server broken");
         }
      }

      async public static void CheckUserHeartbeat(string userid, bool isRetry = false)
      {
         FileLogger.Log("API", string.Format("CheckUserHeartbeat: userid={0}, isRetry={1}, failCount={2}", userid, isRetry, Global.HeartbeatFailCount));
         try
         {
            if (Global.ServerLocation == null)
            {
               FileLogger.Log("API", "CheckUserHeartbeat skipped: no selected server");
               return;
            }

            string responseFromServer = null;

            string loginAPI = Global.APP_API_URL + _Check_Connect + userid + "&imei=" + Global.IMEI + "&serverid=" + Global.ServerLocation.Location_Id.ToString();
            Console.WriteLine("API URL: " + loginAPI);
            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(loginAPI);
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               string response = AesCbcDecryptBase64(responseFromServer.ToString());
               if (string.IsNullOrWhiteSpace(response))
               {
                  RegisterHeartbeatFailure("decrypt/empty response", null);
                  return;
               }

               JToken jResp = JToken.Parse(response);
               JArray jSysArray = jResp as JArray;
               if (jSysArray == null && jResp is JObject singleObject)
               {
                  jSysArray = new JArray(singleObject);
               }

               if (jSysArray == null)
               {
                  RegisterHeartbeatFailure("response is not array/object", null);
                  return;
               }

               // --- Successful response: reset failure counter ---
               Global.HeartbeatFailCount = 0;

               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  string stop_connect = GetStringField(jSys, "stop_connect");
                  string notice = GetStringField(jSys, "notice");
                  Console.WriteLine("Use all data amount: " + stop_connect);
                  if (stop_connect == "yes")
                  {
                     FileLogger.Log("API", "CheckUserHeartbeat: server requires disconnect, notice=" + notice);
                     Global.ConnectWindow?.Dispatcher.BeginInvoke(new Action(() =>
                     {
                        Global.ConnectWindow.ForceDisconnect(stop_connect, notice);
                     }));
                  }
               }
            }
            else
            {
               RegisterHeartbeatFailure(responseFromServer, null);
            }
         }
         catch (JsonReaderException ex)
         {
            RegisterHeartbeatFailure("JSON parse failed", ex);
         }
         catch (Exception ex)
         {
            RegisterHeartbeatFailure("exception", ex);
         }
      }

      private static void RegisterHeartbeatFailure(string reason, Exception ex)
      {
         if (ex != null)
         {
            FileLogger.Error("API", "CheckUserHeartbeat failed: " + reason, ex);
         }

         Global.HeartbeatFailCount++;
         FileLogger.Log("API", string.Format("CheckUserHeartbeat failed ({0}/{1}): {2}", Global.HeartbeatFailCount, HeartbeatFailThreshold, reason));
         Console.WriteLine(string.Format("CheckUserHeartbeat failed ({0}/{1}) — waiting for next cycle", Global.HeartbeatFailCount, HeartbeatFailThreshold));

         if (Global.HeartbeatFailCount >= HeartbeatFailThreshold)
         {
            Global.HeartbeatFailCount = 0;
            FileLogger.Log("API", "CheckUserHeartbeat: consecutive failures reached threshold — forcing disconnect");
            Global.ConnectWindow?.Dispatcher.BeginInvoke(new Action(() =>
            {
               Global.ConnectWindow.PerformForceDisconnect(null);
            }));
         }
      }

      async public static void GetAPIFromCheckStatus(string url, string userid)
      {
         FileLogger.Log("API", "GetAPIFromCheckStatus: fallback url=" + url);
         try
         {
            string responseFromServer = null;
            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url);
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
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
         catch (Exception exp)
         { 
            FileLogger.Error("API", "GetAPIFromCheckStatus failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            Console.WriteLine("Check Status {0} : {1}", url, "Server broken");
         }
      }

      async public static void TryRegister(string username, string password, string email, string mobile, string code, string deviceSeries, string deviceIp = "")
      {
         FileLogger.Log("API", "TryRegister: username=" + username + ", email=" + email);
         try
         {
            string responseFromServer = null;

            string loginAPI = Global.APP_API_URL + _Get_Register + username + "&psw=" + password + "&email=" + email + "&mobile=" + mobile + "&code=" + code + "&imei=" + deviceSeries + "&ip=" + deviceIp;
            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(loginAPI);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               JObject jResp = JObject.Parse(AesCbcDecryptBase64(responseFromServer.ToString()));
               JArray jSysArray = JArray.Parse(jResp["sys"].ToString());
               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  string outStatus = jSys["username"].ToObject<string>();
                  if (outStatus == "bad")
                  {
                     FileLogger.Log("API", "TryRegister: account bad");
                     Global.LoginStatus = 202;
                  }
                  else if (outStatus == "erro")
                  {
                     FileLogger.Log("API", "TryRegister: password error");
                     Global.LoginStatus = 203;
                  }
                  else
                  {
                     FileLogger.Log("API", "TryRegister: success");
                     Global.LoginStatus = 201;
                  }
                  Global.RegisterWindow.ShowStatus(username, password);
               }
            }
            else
            {
               Console.WriteLine(responseFromServer);
               StartAPIRetryRace(api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp));
            }
         }
         catch (JsonReaderException exc)
         {
            FileLogger.Error("API", "TryRegister JSON parse failed", exc);
            Console.WriteLine(exc.Message);
            StartAPIRetryRace(api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp));
         }
         catch (Exception exc)
         {
            FileLogger.Error("API", "TryRegister failed", exc);
            Console.WriteLine(exc.Message);
            StartAPIRetryRace(api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp));
         }
      }

      async public static void GetAPIFromRegister(string url, string username, string password, string email, string mobile, string code, string deviceSeries, string deviceIp = "")
      {
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url);
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               if (Global.isNotCallAPI)
               {
                  Console.WriteLine("Register: Selected server: {0}", url);
                  Global.isNotCallAPI = false;
                  Global.APP_API_URL = url;
                  Global.apiFailedCount = 0;
                  TryRegister(username, password, email, mobile, code, deviceSeries, deviceIp);
               }
            }
            else
            {
               RecordAPIRetryFailure(url, api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp), () =>
               {
                  Global.RegisterWindow.goErrorWindow();
               });
               Console.WriteLine("Register {0} : {1}", url, "Server broken");
            }
         }
         catch (Exception exp)
         {
            FileLogger.Error("API", "GetAPIFromRegister failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            RecordAPIRetryFailure(url, api => GetAPIFromRegister(api, username, password, email, mobile, code, deviceSeries, deviceIp), () =>
            {
               Global.RegisterWindow.goErrorWindow();
            });
            Console.WriteLine("Register {0} : {1}", url, "Server broken");
         }
      }

      async public static void CheckPayStatus(string macAddr)
      {
         FileLogger.Log("API", "CheckPayStatus: user=" + Global.LoggedInUser);
         try
         {
            string responseFromServer = null;

            string loginAPI = Global.APP_API_URL + _Get_Login + Global.LoggedInUser + "&psw=" + Global.Password + "&ip=" + Global.LocalIPAddress + "&imei=" + macAddr;
            if (Global.Password == "temp")
            {
               loginAPI = _Get_tempLogin + Global.LoggedInUser + "&ip=" + Global.LocalIPAddress;
            }
            loginAPI = loginAPI + "&lei=v2ray&timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(loginAPI);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               JObject jResp = JObject.Parse(AesCbcDecryptBase64(responseFromServer.ToString()));
               JArray jSysArray = JArray.Parse(jResp["sys"].ToString());
               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  string outStatus = jSys["username"].ToObject<string>();
                  if (outStatus == "user_erro")
                  {
                     FileLogger.Log("API", "CheckPayStatus: account incorrect");
                     Global.LoginStatus = 202;
                  }
                  else if (outStatus == "erro")
                  {
                     FileLogger.Log("API", "CheckPayStatus: password incorrect");
                     Global.LoginStatus = 203;
                  }
                  else
                  {
                     DateTime expire = jSys["expiration"].ToObject<DateTime>();
                     if (DateTime.Now >= expire)
                     {
                        Global.LoginStatus = 204;
                     }
                     else
                     {
                        Global.LoginStatus = 201;
                     }
                     Global.LoggedInUser = jSys["username"].ToObject<string>();
                     Global.Password = jSys["password"].ToObject<string>();
                     Global.ExpiredDate = expire.ToString();
                     Global.LoggedShowInUser = jSys["username"].ToObject<string>();
                     Global.LoggedUserPort = jSys["port"].ToObject<string>();
                     Global.LoggedUserId = jSys["userid"].ToObject<string>();
                     Global.RECHARGE_URL = jSys["recharge_url"].ToObject<string>();
                     Global.QIANDAO_URL = jSys["qiandao_url"].ToObject<string>();
                     Global.RATING_URL = jSys["rating_url"].ToObject<string>();
                     Global.UPDATE_URL = jSys["update_url_user"].ToObject<string>();
                     Global.Notice = jSys["notice"].ToObject<string>();
                     Global.Update = jSys["update"].ToObject<string>();
                     Global.Update_text = jSys["update_text"].ToObject<string>();
                     Global.Update_url = jSys["update_url"].ToObject<string>();
                     ApplySharePayload(jSys["share_url"]?.ToObject<string>());

                     //Parse Server List and save to Global
                     JObject slObj = JObject.FromObject(jResp["server"]);
                     JArray slArray = JArray.Parse(slObj["serverList"].ToString());
                     List<LocationData> serverList = new List<LocationData>();
                     foreach (JToken slToken in slArray)
                     {
                        JObject smObj = JObject.Parse(slToken.ToString());
                        int sID = smObj["id"].ToObject<int>();
                        string sArea = smObj["area"].ToObject<string>();
                        string sName = smObj["name"].ToObject<string>();
                        string sIp = smObj["ip"].ToObject<string>();
                        LocationData ldata = new LocationData
                        {
                           Location_Id = sID,
                           Location = sName,
                           ConfContent = sIp,
                           FlagURL = "/Image/flag/" + sArea + "_flag.png",
                           Area = sArea
                        };
                        serverList.Add(ldata);
                     }

                     Global.LocationDB = new LocationDB(serverList);
                     Global.ConnectWindow.RefreshListView();
                  }
                  Global.SubscrWindow.GoToRecord();
               }
            }
            else
            {
               Console.WriteLine(responseFromServer);
               StartAPIRetryRace(api => GetAPIFromCheckPay(api, macAddr));
            }
         }
         catch (JsonReaderException ex)
         {
            FileLogger.Error("API", "CheckPayStatus JSON parse failed", ex);
            Console.WriteLine(ex.Message);
            StartAPIRetryRace(api => GetAPIFromCheckPay(api, macAddr));
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "CheckPayStatus failed", ex);
            Console.WriteLine(ex.Message);
            StartAPIRetryRace(api => GetAPIFromCheckPay(api, macAddr));
         }
      }

      async public static void GetAPIFromCheckPay(string url, string macaddr)
      {
         FileLogger.Log("API", "GetAPIFromCheckPay: fallback url=" + url);
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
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
         catch (Exception exp)
         {
            FileLogger.Error("API", "GetAPIFromCheckPay failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            RecordAPIRetryFailure(url, api => GetAPIFromCheckPay(api, macaddr), () =>
            {
               Global.SubscrWindow.goErrorWindow();
            });
            Console.WriteLine("Check Pay {0} : {1}", url, "Server broken");
         }
      }

      async public static void GetQiandDao(string port)
      {
         FileLogger.Log("API", "GetQiandao: port=" + port);
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(Global.APP_API_URL + _Get_QianDao_Url + port);
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               JArray jSysArray = JArray.Parse(responseFromServer);
               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  Global.NOTICE_TEXT = jSys["text"].ToObject<string>();
                  Global.ExpiredDate = jSys["expiration"].ToObject<string>();
                  Global.ProfileWindow.ShowQianDao();
               }
            }
            else
            {
               Console.WriteLine(responseFromServer);
               StartAPIRetryRace(api => GetAPIFromGetQianDao(api, port));
            }
         }
         catch (JsonReaderException ex)
         {
            FileLogger.Error("API", "GetQiandao JSON parse failed", ex);
            Console.WriteLine(ex.Message);
            StartAPIRetryRace(api => GetAPIFromGetQianDao(api, port));
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "GetQiandao failed", ex);
            Console.WriteLine(ex.Message);
            StartAPIRetryRace(api => GetAPIFromGetQianDao(api, port));
         }
      }

      async public static void GetAPIFromGetQianDao(string url, string port)
      {
         FileLogger.Log("API", "GetAPIFromGetQianDao: fallback url=" + url);
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               if (Global.isNotCallAPI)
               {
                  Console.WriteLine("Get QianDao: Selected server: {0}", url);
                  Global.isNotCallAPI = false;
                  Global.APP_API_URL = url;
                  Global.apiFailedCount = 0;
                  GetQiandDao(port);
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
         catch (Exception exp)
         {
            FileLogger.Error("API", "GetAPIFromGetQianDao failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            RecordAPIRetryFailure(url, api => GetAPIFromGetQianDao(api, port), () =>
            {
               Global.ProfileWindow.goErrorWindow();
            });
            Console.WriteLine("Get QianDao {0} : {1}", url, "Server broken");
         }
      }

      async public static void GetRecords(string userid)
      {
         FileLogger.Log("API", "GetRecords: userid=" + userid);
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(Global.APP_API_URL + _Get_Record_Url + userid + "&page=1");
            }))
               responseFromServer = await task;

            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               JArray jSysArray = JArray.Parse(AesCbcDecryptBase64(responseFromServer));
               Global.RecordsData = new List<RecordData>();
               foreach (JToken token in jSysArray)
               {
                  JObject jSys = JObject.Parse(token.ToString());
                  string sTitle = jSys["name"].ToObject<string>();
                  string sContent = jSys["trade_no"].ToObject<string>();
                  string sTime = jSys["time_start"].ToObject<string>();
                  RecordData recData = new RecordData
                  {
                     title = sTitle,
                     content = sContent,
                     time = sTime
                  };
                  Global.RecordsData.Add(recData);
               }
               Global.RecordWindow.ShowRecords();
            }
            else
            {
               Console.WriteLine(responseFromServer);
               StartAPIRetryRace(api => GetAPIFromGetRecords(api, userid));
            }
         }
         catch (JsonReaderException ex)
         {
            FileLogger.Error("API", "GetRecords JSON parse failed", ex);
            Console.WriteLine(ex.Message);
            StartAPIRetryRace(api => GetAPIFromGetRecords(api, userid));
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "GetRecords failed", ex);
            Console.WriteLine(ex.Message);
            StartAPIRetryRace(api => GetAPIFromGetRecords(api, userid));
         }
      }

      async public static void GetAPIFromGetRecords(string url, string userid)
      {
         FileLogger.Log("API", "GetAPIFromGetRecords: fallback url=" + url);
         try
         {
            string responseFromServer = null;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(url + _Get_Url);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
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
         catch (Exception exp)
         {
            FileLogger.Error("API", "GetAPIFromGetRecords failed: url=" + url, exp);
            Console.WriteLine(exp.Message);
            RecordAPIRetryFailure(url, api => GetAPIFromGetRecords(api, userid), () =>
            {
               Global.RecordWindow.goErrorWindow();
            });
            Console.WriteLine("Get Records {0} : {1}", url, "Server broken");
         }
      }

      async public static void GetServerList(string email, string password, string deviceIp, string deviceSeries)
      {
         if (Global.IsServerListLoading)
         {
            FileLogger.Log("API", "GetServerList: already loading, skipping duplicate call");
            return;
         }
         Global.IsServerListLoading = true;
         FileLogger.Log("API", string.Format("GetServerList: email={0}, isTemp={1}", email, password == "temp"));
         try
         {
            Global.ConnectWindow.Spinner.Visibility = Visibility.Visible;

            string responseFromServer = null;

            string serverAPI = Global.APP_API_URL + _Get_Login + email + "&psw=" + password + "&ip=" + deviceIp + "&imei=" + deviceSeries;
            if (password == "temp")
            {
               serverAPI = _Get_tempLogin + email + "&ip=" + deviceIp;
            }

            // Add language, connection type, timestamp, and timezone parameters
            string lang = System.Globalization.CultureInfo.InstalledUICulture.Name;
            if (lang.Length > 2)
               lang = lang.Split('-')[0];
            serverAPI = serverAPI + "&lang=" + lang + "&lei=v2ray&timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "&timezone=" + TimeZoneInfo.Local.DisplayName;

            using (Task<string> task = Task.Run(() =>
            {
               return CallWebAPI(serverAPI);
            }))
               responseFromServer = await task;
            if (responseFromServer.Contains(_Exception_Prefix) == false)
            {
               JObject sysObj = JObject.Parse(responseFromServer.ToString());
               JArray sysArray = JArray.Parse(sysObj["sys"].ToString());
               foreach (JToken sysToken in sysArray)
               {
                  string outStatus = JObject.Parse(sysToken.ToString())["username"].ToObject<string>();
                  if (outStatus == "user_erro")
                  {
                     FileLogger.Log("API", "GetServerList: account incorrect");
                     Global.LoginStatus = 202;
                  }
                  else if (outStatus == "erro")
                  {
                     Global.LoginStatus = 203;
                  }
                  else
                  {
                     //Parse Server List and save to Global
                     JObject slObj = JObject.FromObject(sysObj["server"]);
                     JArray slArray = JArray.Parse(slObj["serverList"].ToString());
                     List<LocationData> serverList = new List<LocationData>();
                     foreach (JToken slToken in slArray)
                     {
                        JObject smObj = JObject.Parse(slToken.ToString());
                        int sID = smObj["id"].ToObject<int>();
                        string sArea = smObj["area"].ToObject<string>();
                        string sAddr = smObj["addr"].ToObject<string>();
                        int sPort = smObj["port"].ToObject<int>();
                        string sHost = smObj["host"].ToObject<string>();
                        string sName = smObj["server_name"].ToObject<string>();
                        string sBurden = smObj["server_burden"].ToObject<string>();
                        string sIp = smObj["ip"].ToObject<string>();
                        string sOvpn = smObj["ovpn"].ToObject<string>();
                        // config is a nested object
                        JObject smConfig = JObject.Parse(smObj["config"].ToString());
                        string sNet = smConfig["net"].ToObject<string>();
                        string sTls = smConfig["tls"].ToObject<string>();

                        int cPing = 0;
                        string cPingstatus = "Hidden";
                        string cFlagvisibility = "Visible";
                        LocationData ldata = new LocationData
                        {
                           Location_Id = sID,
                           Addr = sAddr,
                           Port = sPort,
                           Host = sHost,
                           Location = sName,
                           ConfContent = sIp,
                           FlagURL = "/Image/flag/" + sArea + "_flag.png",
                           BurdenURL = "/Image/burden_" + sBurden + "%25.png",
                           BurdenColor = GetBurdenColor(sBurden),
                           BurdenText = sBurden + "%",
                           Area = sArea,
                           Net = sNet,
                           Tls = sTls,
                           Ping = cPing,
                           StatusVisibility = cPingstatus,
                           AvailableVisibility = cFlagvisibility
                        };
                        serverList.Add(ldata);
                     }

                     // Save the server list to the registry so it can be restored on app restart.
                     if (serverList.Count > 0)
                     {
                        SaveServerListToRegistry(slArray.ToString());
                     }

                     // If parsed 0 servers, we still want to keep the old server list
                     if (serverList.Count == 0)
                     {
                        FileLogger.Log("API", "GetServerList: 0 servers parsed, keeping existing list");
                        Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
                        return;
                     }

                     // TLS test: validate each server, simply check if TLS is reachable
                     List<LocationData> testedServers = (await Task.WhenAll(serverList.Select(async (loc) =>
                     {
                        bool ok = await TlsTest(loc.Addr, loc.Port, loc.Host);
                        int tlsPing = ok ? 100 : 10000;
                        string psv = "Visible";
                        string status = ok ? "Available" : "-1ms";
                        string styl = ok ? "Green" : "Red";
                        string vis = ok ? "Visible" : "Hidden";
                        loc.Ping = tlsPing;
                        loc.StatusVisibility = psv;
                        loc.PingStatus = status;
                        loc.PingStatusStyle = styl;
                        loc.AvailableVisibility = vis;
                        return loc;
                     }).ToList())).ToList();

                     int tlsPassedCount = testedServers.Count(l => l.PingStatus != "-1ms");
                     FileLogger.Log("API", string.Format("GetServerList: {0} tested, {1} passed TLS", testedServers.Count, tlsPassedCount));

                     // Only include servers that passed TLS
                     List<LocationData> availableServers = testedServers.Where(l => l.PingStatus != "-1ms").ToList();

                     if (availableServers.Count > 0)
                     {
                        testedServers = availableServers;
                        if (Global.FilteredListviewModel != null)
                        {
                           Global.FilteredListviewModel.ServerTestStatusVisibility = "Collapsed";
                           Global.FilteredListviewModel.ServerTestStatus = "";
                        }
                     }
                     // Retry failed servers once (e.g. TLS timeout on slow dial-up)
                     else
                     {
                        FileLogger.Log("API", "GetServerList: all TLS tests failed, retrying once...");
                        var retried = (await Task.WhenAll(testedServers.Select(async (loc) =>
                        {
                           bool ok = await TlsTest(loc.Addr, loc.Port, loc.Host);
                           loc.Ping = ok ? 100 : 10000;
                           loc.StatusVisibility = "Visible";
                           loc.PingStatus = ok ? "Available" : "-1ms";
                           loc.PingStatusStyle = ok ? "Green" : "Red";
                           loc.AvailableVisibility = ok ? "Visible" : "Hidden";
                           return loc;
                        }).ToList())).ToList();

                        availableServers = retried.Where(l => l.PingStatus != "-1ms").ToList();

                        if (availableServers.Count > 0)
                        {
                           FileLogger.Log("API", string.Format("GetServerList: retry ok, {0} servers available", availableServers.Count));
                           testedServers = availableServers;
                           if (Global.FilteredListviewModel != null)
                           {
                              Global.FilteredListviewModel.ServerTestStatusVisibility = "Collapsed";
                              Global.FilteredListviewModel.ServerTestStatus = "";
                           }
                        }
                        else
                        {
                           FileLogger.Log("API", "GetServerList: all TLS failed after retry, trying registry cache");
                           var cachedServers = LoadServerListFromRegistry();
                           if (cachedServers != null && cachedServers.Count > 0)
                           {
                              FileLogger.Log("API", string.Format("GetServerList: registry fallback ok, {0} servers shown as available", cachedServers.Count));
                              testedServers = cachedServers;
                              if (Global.FilteredListviewModel != null)
                              {
                                 Global.FilteredListviewModel.ServerTestStatusVisibility = "Collapsed";
                                 Global.FilteredListviewModel.ServerTestStatus = "";
                              }
                           }
                           else
                           {
                              FileLogger.Log("API", "GetServerList: no registry cache, showing all with warning");
                              testedServers = retried;
                              if (Global.FilteredListviewModel != null)
                              {
                                 Global.FilteredListviewModel.ServerTestStatus = "Server test failed, please refresh / 服务器测试失败，请刷新";
                                 Global.FilteredListviewModel.ServerTestStatusVisibility = "Visible";
                              }
                           }
                        }
                     }

                  // If the final list is empty, keep the old server list
                  // instead of overwriting Global.LocationDB with an empty one.
                  if (testedServers.Count == 0)
                  {
                     FileLogger.Log("API", "GetServerList: finalServers empty before UI write, trying registry cache");
                     var cachedServers = LoadServerListFromRegistry();
                     if (cachedServers != null && cachedServers.Count > 0)
                     {
                        FileLogger.Log("API", string.Format("GetServerList: registry fallback ok, {0} servers shown as available", cachedServers.Count));
                        testedServers = cachedServers;
                        if (Global.FilteredListviewModel != null)
                        {
                           Global.FilteredListviewModel.ServerTestStatusVisibility = "Collapsed";
                           Global.FilteredListviewModel.ServerTestStatus = "";
                        }
                     }
                     else
                     {
                        FileLogger.Log("API", "GetServerList: no cache, keeping existing list");
                        Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
                     }
                  }

                     if (testedServers.Count > 0)
                     {
                        Global.LocationDB = new LocationDB(testedServers);
                        Global.FilteredListviewModel.LocationDataStore = Global.LocationDB;
                        Global.IsServerRefresh = false;
                        Global.ConnectWindow.Spinner.Visibility = Visibility.Hidden;
                        Global.ConnectWindow.RefreshListView();
                        FileLogger.Log("API", string.Format("GetServerList: done, showing {0} servers", testedServers.Count));
                     }
                  }
               }
            }
         }
         catch (JsonReaderException ex)
         {
            FileLogger.Error("API", "GetServerList JSON parse failed", ex);
            Console.WriteLine(ex.Message);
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
            Global.IsServerListLoading = false;
         }
      }

      public static async Task<bool> PingTest(string url)
      {
         await semaphore.WaitAsync();
         try
         {
            using (Ping pingSender = new Ping())
            {
               int timeout = 1000;
               PingReply reply = await pingSender.SendPingAsync(url, timeout);
               DateTime dtStart = DateTime.Now;
               Console.WriteLine("server url: " + url + " time:" + dtStart.ToString());
               Console.ReadLine();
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
            // Failed due to missing connectivity, etc.
            return false;
         }
         finally
         {
            semaphore.Release();
         }
         
      }

      public static async Task<bool> TlsTest(string addr, int port, string host)
      {
         await semaphore.WaitAsync();
         try
         {
            using (var client = new TcpClient())
            {
               var connectTask = client.ConnectAsync(addr, port);
               var timeout = Task.Delay(StartupApiTimeoutMs);
               if (await Task.WhenAny(connectTask, timeout) != connectTask || !client.Connected)
               {
                  connectTask.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                  return false;
               }

               using (var sslStream = new SslStream(client.GetStream(), false, delegate { return true; }))
               {
                  var authTask = sslStream.AuthenticateAsClientAsync(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                  var timeout2 = Task.Delay(StartupApiTimeoutMs);
                  if (await Task.WhenAny(authTask, timeout2) != authTask)
                  {
                     authTask.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                     try { client.Close(); } catch { }
                     return false;
                  }
                  await authTask;
                  Console.WriteLine(string.Format("TLS OK -> addr:{0} port:{1} host:{2} time:{3:HH:mm:ss.fff}", addr, port, host, DateTime.Now));
                  return sslStream.IsAuthenticated;
               }
            }
         }
         catch
         {
            return false;
         }
         finally
         {
            semaphore.Release();
         }
      }

      public static bool requestGet(string url)
      {
         try
         {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.ContentType = "text/html;charset=UTF-8";

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream myResponseStream = response.GetResponseStream();
            StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));
            myStreamReader.ReadToEnd();
            myStreamReader.Close();
            myResponseStream.Close();
            response.Close();
            return true;
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "requestGet failed: url=" + url, ex);
            return false;
         }
      }

      private static void ApplySharePayload(string rawShare)
      {
         string defaultTitle = "Zalrilio VPN";
         string normalized = (rawShare ?? string.Empty).Trim();
         Global.SHARE_RAW = normalized;
         Global.SHARE_TITLE = defaultTitle;
         Global.SHARE_DESC = string.Empty;
         Global.SHARE_URL = string.Empty;
         Global.SHARE_TEXT = string.Empty;

         if (string.IsNullOrEmpty(normalized))
         {
            Global.SHARE_TEXT = defaultTitle;
            return;
         }

         // 优先按 JSON 解析：{"title":"","desc":"","url":"","text":""}
         try
         {
            if (normalized.StartsWith("{") && normalized.EndsWith("}"))
            {
               JObject obj = JObject.Parse(normalized);
               string title = (obj["title"]?.ToObject<string>() ?? string.Empty).Trim();
               string desc = (obj["desc"]?.ToObject<string>() ?? string.Empty).Trim();
               string url = (obj["url"]?.ToObject<string>() ?? string.Empty).Trim();
               string text = (obj["text"]?.ToObject<string>() ?? string.Empty).Trim();

               Global.SHARE_TITLE = string.IsNullOrEmpty(title) ? defaultTitle : title;
               Global.SHARE_DESC = desc;
               Global.SHARE_URL = url;
               Global.SHARE_TEXT = string.IsNullOrEmpty(text) ? ComposeShareText(desc, url, normalized) : text;
               return;
            }
         }
         catch
         {
            // ignore, fallback to plain text parse
         }

         // 非 JSON：从文本中提取第一个 URL 作为 share_url，其余文本作为 desc
         Match urlMatch = Regex.Match(normalized, @"https?://\S+", RegexOptions.IgnoreCase);
         string extractedUrl = urlMatch.Success ? urlMatch.Value : string.Empty;
         string descWithoutUrl = Regex.Replace(Regex.Replace(normalized, @"https?://\S+", " ", RegexOptions.IgnoreCase), @"\s+", " ").Trim();
         Global.SHARE_URL = extractedUrl;
         Global.SHARE_DESC = descWithoutUrl;
         Global.SHARE_TEXT = ComposeShareText(descWithoutUrl, extractedUrl, normalized);
      }

      private static string ComposeShareText(string desc, string url, string fallback)
      {
         if (!string.IsNullOrEmpty(desc) && !string.IsNullOrEmpty(url))
         {
            return desc + Environment.NewLine + url;
         }
         if (!string.IsNullOrEmpty(desc))
         {
            return desc;
         }
         if (!string.IsNullOrEmpty(url))
         {
            return url;
         }
         return fallback;
      }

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

      public static string DecodeBase64(string result)
      {
         return DecodeBase64_code(Encoding.UTF8, result);
      }

      public static string AesCbcDecryptBase64(string cipherTextBase64, string key = "AES_KEY_16_BYTES", string iv = "AES_IV_16_BYTES_")
      {
         if (cipherTextBase64 == null)
            return null;

         byte[] cipher;
         try
         {
            cipher = Convert.FromBase64String(cipherTextBase64);
         }
         catch
         {
            Console.WriteLine("[AES] invalid base64 input");
            return null;
         }

         byte[] keyBytes = Encoding.UTF8.GetBytes(key);
         byte[] ivBytes = Encoding.UTF8.GetBytes(iv);

         // Key and IV must be 16 bytes each
         if (keyBytes.Length != 16 || ivBytes.Length != 16)
         {
            Console.WriteLine("[AES] invalid key/iv length");
            return null;
         }

         try
         {
            using (Aes aes = Aes.Create())
            {
               aes.Mode = CipherMode.CBC;
               aes.Padding = PaddingMode.PKCS7;
               aes.Key = keyBytes;
               aes.IV = ivBytes;

               using (ICryptoTransform decryptor = aes.CreateDecryptor())
               {
                  byte[] plainBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                  return Encoding.UTF8.GetString(plainBytes);
               }
            }
         }
         catch (CryptographicException ex)
         {
             FileLogger.Error("API", "[AES] decrypt error", ex);
             Console.WriteLine("[AES] decrypt error: " + ex.Message);
            return null;
         }
         catch (Exception ex)
         {
             FileLogger.Error("API", "[AES] unexpected error", ex);
             Console.WriteLine("[AES] unexpected error: " + ex.Message);
            return null;
         }
      }

      // ---------- [API_list: helpers - start] ----------
      /// <summary>
      /// Try to decode/decrypt a registry value. Returns the decrypted JSON
      /// string on success, null on failure (e.g. value is raw JSON, not Base64 AES).
      /// </summary>
      public static string TryDecodeApiList(string raw)
      {
         if (string.IsNullOrEmpty(raw)) return null;
         try
         {
            string decrypted = AesCbcDecryptBase64(raw);
            if (string.IsNullOrEmpty(decrypted)) return null;
            // sanity check: must be valid JSON
            JToken.Parse(decrypted);
            return decrypted;
         }
         catch
         {
            return null;
         }
      }

      public static void SaveServerListToRegistry(string serverListJson)
      {
         try
         {
            if (string.IsNullOrWhiteSpace(serverListJson))
            {
               return;
            }

            RegistryTools.SaveSetting(@"Zalrilio 20.7.1", "ServerListCache", serverListJson);
            FileLogger.Log("API", string.Format("SaveServerListToRegistry: saved ({0} chars)", serverListJson.Length));
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "SaveServerListToRegistry failed", ex);
         }
      }

      private static List<LocationData> LoadServerListFromRegistry()
      {
         try
         {
            string json = RegistryTools.GetSetting(@"Zalrilio 20.7.1", "ServerListCache", null) as string;
            if (string.IsNullOrWhiteSpace(json))
            {
               FileLogger.Log("API", "LoadServerListFromRegistry: no cache found");
               return null;
            }

            JArray slArray = JArray.Parse(json);
            var serverList = new List<LocationData>();
            foreach (JToken slToken in slArray)
            {
               try
               {
                  JObject smObj = JObject.Parse(slToken.ToString());
                  int sID = smObj["id"].ToObject<int>();
                  string sArea = smObj["area"].ToObject<string>();
                  string sAddr = smObj.ContainsKey("addr") ? smObj["addr"].ToObject<string>() : "";
                  int sPort = smObj.ContainsKey("port") ? smObj["port"].ToObject<int>() : 0;
                  string sHost = smObj.ContainsKey("host") ? smObj["host"].ToObject<string>() : "";
                  string sName = smObj["server_name"].ToObject<string>();
                  string sBurden = smObj["server_burden"].ToObject<string>();
                  string sIp = smObj["ip"].ToObject<string>();
                  JObject smConfig = JObject.Parse(smObj["config"].ToString());
                  string sNet = smConfig["net"].ToObject<string>();
                  string sTls = smConfig["tls"].ToObject<string>();

                  serverList.Add(new LocationData
                  {
                     Location_Id = sID,
                     Addr = sAddr,
                     Port = sPort,                     Host = sHost,                     Location = sName,
                     ConfContent = sIp,
                     FlagURL = "/Image/flag/" + sArea + "_flag.png",
                     BurdenURL = "/Image/burden_" + sBurden + "%25.png",
                     BurdenColor = GetBurdenColor(sBurden),
                     BurdenText = sBurden + "%",
                     Area = sArea,
                     Net = sNet,
                     Tls = sTls,
                     Ping = 100,
                     StatusVisibility = "Visible",
                     PingStatus = "Available",
                     PingStatusStyle = "Green",
                     AvailableVisibility = "Visible"
                  });
               }
               catch { }
            }

            FileLogger.Log("API", string.Format("LoadServerListFromRegistry: loaded {0} servers", serverList.Count));
            return serverList.Count > 0 ? serverList : null;
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "LoadServerListFromRegistry failed", ex);
            return null;
         }
      }

      /// <summary>
      /// Save the encrypted API list to registry.
      /// </summary>
      /// <param name="encApiList">AES-encrypted API list string from server</param>
      public static void SaveEncApiListToRegistry(string encApiList)
      {
         try
         {
            if (string.IsNullOrWhiteSpace(encApiList))
            {
               FileLogger.Log("API", "SaveEncApiListToRegistry: empty value, skip write");
               return;
            }
            if (TryDecodeApiList(encApiList) == null)
            {
               FileLogger.Log("API", string.Format("SaveEncApiListToRegistry: cannot decode as JSON (len={0}), skip write", encApiList.Length));
               return;
            }
            object existing = RegistryTools.GetSetting(@"Zalrilio 20.7.1", "ApiList", null);
            string existingStr = existing as string;
            if (existingStr != null && existingStr == encApiList)
            {
               Console.WriteLine("[API] encApiList unchanged, skip registry update.");
               return;
            }
            RegistryTools.SaveSetting(@"Zalrilio 20.7.1", "ApiList", encApiList);
            FileLogger.Log("API", string.Format("SaveEncApiListToRegistry: saved (len={0})", encApiList.Length));
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "SaveEncApiListToRegistry failed", ex);
            Console.WriteLine("[API] registry save error: " + ex.Message);
         }
      }

      /// <summary>
      /// Ensure the built-in encApiList is written to registry.
      /// </summary>
      public static void EnsureApiListInitialized()
      {
         try
         {
            string fallbackInit = "ENCRYPTED_API_LIST_PLACEHOLDER";
            // Guard: built-in fallback must be valid encrypted JSON, never plain JSON.
            if (TryDecodeApiList(fallbackInit) == null)
            {
               FileLogger.Log("API", "EnsureApiListInitialized: built-in api_list invalid, skip overwrite.");
               Console.WriteLine("[API] built-in ApiList invalid, skip registry overwrite.");
               return;
            }
            object existingObj = RegistryTools.GetSetting(@"Zalrilio 20.7.1", "ApiList", null);
            string existing = existingObj as string;
            if (!string.IsNullOrWhiteSpace(existing) && TryDecodeApiList(existing) != null)
            {
               FileLogger.Log("API", "EnsureApiListInitialized: existing registry api_list valid, keep it.");
               Console.WriteLine("[API] EnsureApiListInitialized: existing registry api_list kept.");
               return;
            }
            RegistryTools.SaveSetting(@"Zalrilio 20.7.1", "ApiList", fallbackInit);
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
      /// Load the encrypted API list from registry.
      /// </summary>
      public static string LoadEncApiListFromRegistry()
      {
         try
         {
            object value = RegistryTools.GetSetting(@"Zalrilio 20.7.1", "ApiList", null);
            string encApiList = value as string;
            if (string.IsNullOrWhiteSpace(encApiList))
            {
               Console.WriteLine("[API] ApiList not found in registry.");
               return null;
            }
            Console.WriteLine("[API] encApiList loaded from registry, length=" + encApiList.Length);
            return encApiList;
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "LoadEncApiListFromRegistry failed", ex);
            Console.WriteLine("[API] registry load error: " + ex.Message);
            return null;
         }
      }
      // ---------- [API_list: helpers - end] ----------

      public static string AesCbcEncryptBase64(string plainText, string key = "AES_KEY_16_BYTES", string iv = "AES_IV_16_BYTES_")
      {
         if (plainText == null)
            return null;

         byte[] keyBytes = Encoding.UTF8.GetBytes(key);
         byte[] ivBytes  = Encoding.UTF8.GetBytes(iv);

         try
         {
            using (Aes aes = Aes.Create())
            {
               aes.Mode    = CipherMode.CBC;
               aes.Padding = PaddingMode.PKCS7;
               aes.Key     = keyBytes;
               aes.IV      = ivBytes;

               using (ICryptoTransform encryptor = aes.CreateEncryptor())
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

      // ===== Public Logical API Wrappers (method-name aliases for callers) =====

      public static void LoginWithAccount(string userName, string pwd, string deviceIp, string macAddr)
      {
         GetLogin(userName, pwd, deviceIp, macAddr);
      }

      public static void RegisterUserAccount(string username, string pwd, string email, string mobile, string code, string macAddr, string deviceIp)
      {
         TryRegister(username, pwd, email, mobile, code, macAddr, deviceIp);
      }

      public static void FetchRechargeRecords(string userid)
      {
         GetRecords(userid);
      }

        public static async Task<EmailStatusResult> CheckEmailStatusAsync(string userId)
        {
            FileLogger.Log("API", "CheckEmailStatusAsync: userId=" + userId);
            try
            {
                string plainInput = "{\"user_id\":" + userId + "}";
                string encrypted = AesCbcEncryptBase64(plainInput);
                if (encrypted == null) return null;

                string url = "https://account.example/api/email_status.php";

                // Up to 2 attempts on network/timeout failure (0s, then 5s wait)
                int[] retryDelays = new[] { 0, 5000 };
                for (int attempt = 0; attempt < retryDelays.Length; attempt++)
                {
                    if (retryDelays[attempt] > 0)
                        await Task.Delay(retryDelays[attempt]).ConfigureAwait(false);

                    try
                    {
                        using (var client = new System.Net.Http.HttpClient())
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var content = new System.Net.Http.FormUrlEncodedContent(new[] {
                                new System.Collections.Generic.KeyValuePair<string,string>("data", encrypted)
                            });
                            var response = await client.PostAsync(url, content).ConfigureAwait(false);
                            string responseText = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                            string decrypted = AesCbcDecryptBase64(responseText);
                            if (string.IsNullOrEmpty(decrypted)) return null;
                            JObject resp = JObject.Parse(decrypted);
                            if (resp["code"]?.ToObject<int>() != 0) return null;
                            return new EmailStatusResult
                            {
                                HasEmail = resp["has_email"]?.ToObject<bool>() ?? false,
                                EmailCheck = resp["email_check"]?.ToObject<int>() ?? 0,
                                Email = resp["email"]?.ToObject<string>() ?? "",
                                NeedReverify = resp["need_reverify"]?.ToObject<bool>() ?? false
                            };
                        }
                    }
                    catch (Exception) when (attempt < retryDelays.Length - 1)
                    {
                    }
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

        public static async System.Threading.Tasks.Task<int> BindEmailAsync(string userId, string email, string lang, string appVersion)
        {
            FileLogger.Log("API", "BindEmailAsync: userId=" + userId + ", email=" + email);
            try
            {
                string plainInput = new JObject
                {
                    ["user_id"] = userId,
                    ["email"] = email,
                    ["lang"] = lang,
                    ["app_version"] = appVersion
                }.ToString(Newtonsoft.Json.Formatting.None);
                string encrypted = AesCbcEncryptBase64(plainInput);
                if (encrypted == null) return -1;

                string url = "https://account.example/api/email_bind.php";
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    var content = new System.Net.Http.FormUrlEncodedContent(new[] {
                        new System.Collections.Generic.KeyValuePair<string,string>("data", encrypted)
                    });
                    var response = await client.PostAsync(url, content).ConfigureAwait(false);
                    string responseText = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                    string decrypted = AesCbcDecryptBase64(responseText);
                    if (string.IsNullOrEmpty(decrypted)) return -1;
                    return JObject.Parse(decrypted)["code"]?.ToObject<int>() ?? -1;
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
      /// Fetch the merchant admin URL with a one-time login token.
      /// Returns the URL on success, null on failure.
      /// </summary>
      public static async Task<string> GetAdminTokenAsync(string userId, string password)
      {
         try
         {
            string url = "https://vendor.example/rs-ext/referral/api.php";
            using (var client = new System.Net.Http.HttpClient())
            {
               client.Timeout = TimeSpan.FromSeconds(15);
               var content = new System.Net.Http.FormUrlEncodedContent(new[]
               {
                  new System.Collections.Generic.KeyValuePair<string,string>("action",  "get_admin_token"),
                  new System.Collections.Generic.KeyValuePair<string,string>("vpsid",   userId),
                  new System.Collections.Generic.KeyValuePair<string,string>("cred",    password)
               });
               var response = await client.PostAsync(url, content).ConfigureAwait(false);
               string responseText = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
               JObject resp = JObject.Parse(responseText);
               if (resp["ok"]?.ToObject<int>() == 1)
                  return resp["admin_url"]?.ToObject<string>();
            }
         }
         catch (Exception ex)
         {
            FileLogger.Error("API", "GetAdminTokenAsync failed", ex);
         }
         return null;
      }

      public static string InjectRouting(string v2rayConfigJson)
      {
         try
         {
            FileLogger.Log("Routing", "========== InjectRouting START ==========");
            FileLogger.Log("Routing", string.Format("Routing Mode: {0}", Global.user_routing_mode));

            // When mode==0 (disabled), leave the config untouched
            if (Global.user_routing_mode == 0)
            {
               FileLogger.Log("Routing", "⊘ Routing mode DISABLED — returning original config unchanged");
               FileLogger.Log("Routing", "========== InjectRouting END (SKIPPED) ==========\n");
               return v2rayConfigJson;
            }

            FileLogger.Log("Routing", "✓ Routing mode ENABLED — enhancing routing rules in memory");

            var config = JObject.Parse(v2rayConfigJson);

            // 1. DNS: force CN-friendly servers for geosite:cn / geoip:cn rules
            var dns = config["dns"] as JObject;
            if (dns != null)
            {
               dns["servers"] = new JArray("223.5.5.5", "1.1.1.1");
               FileLogger.Log("Routing", "✓ DNS servers set to [223.5.5.5, 1.1.1.1]");
            }

            // 2. Routing: if missing, build complete routing; if present, enhance it
            if (config["routing"] == null)
            {
               FileLogger.Log("Routing", "⊕ No routing object found — building complete routing from scratch");
               config["routing"] = BuildCompleteRouting();
            }
            else
            {
               FileLogger.Log("Routing", "↻ Enhancing existing routing object");
               EnhanceExistingRouting(config);
            }

            string resultJson = config.ToString();
            FileLogger.Log("Routing", string.Format("✓ Routing injection complete ({0} chars)", resultJson.Length));
            FileLogger.Log("Routing", "========== InjectRouting END (SUCCESS) ==========\n");
            return resultJson;
         }
         catch (Exception ex)
         {
            FileLogger.Error("Routing", "✗ Injection failed: " + ex.Message, ex);
            FileLogger.Log("Routing", "→ Returning original config unchanged");
            FileLogger.Log("Routing", "========== InjectRouting END (ERROR) ==========\n");
            return v2rayConfigJson; // return original on failure
         }
      }

      private static void EnhanceExistingRouting(JObject config)
      {
         JObject routing = config["routing"] as JObject;
         if (routing == null) return;

         if (routing["rules"] == null)
            routing["rules"] = new JArray();

         JArray rules = (JArray)routing["rules"];

         // V2Ray requires protocol to be an array, server may return a plain string
         foreach (JObject rule in rules.OfType<JObject>())
         {
            JValue protoVal = rule["protocol"] as JValue;
            if (protoVal != null)
               rule["protocol"] = new JArray(protoVal.ToString());
         }

         // Remove the default catch-all rule so it can be re-added after our rules
         for (int i = rules.Count - 1; i >= 0; i--)
         {
            JObject rule = rules[i] as JObject;
            if (rule != null)
            {
               // A rule with no meaningful conditions is a default catch-all
               bool isDefault = rule["domain"] == null && rule["ip"] == null && rule["port"] == null
                  && rule["protocol"] == null && rule["inboundTag"] == null && rule["user"] == null
                  && rule.Value<string>("outboundTag") == "proxy";
               if (isDefault)
               {
                  FileLogger.Log("Routing", string.Format("  Removed default proxy rule at index {0}", i));
                  rules.RemoveAt(i);
                  break; // only one default per config
               }
            }
         }

         // Append our bypass/block rules
         // 1) Ad blocking
         if (!HasRule(rules, "domain", "geosite:category-ads-all"))
         {
            rules.Add(new JObject
            {
               { "domain", new JArray("geosite:category-ads-all") },
               { "outboundTag", "block" },
               { "type", "field" }
            });
            FileLogger.Log("Routing", "  + Added geosite:category-ads-all → block");
         }

         // 2) CN direct (domain)
         if (!HasRule(rules, "domain", "geosite:cn"))
         {
            rules.Add(new JObject
            {
               { "domain", new JArray("geosite:cn") },
               { "outboundTag", "direct" },
               { "type", "field" }
            });
            FileLogger.Log("Routing", "  + Added geosite:cn → direct");
         }

         // 3) CN + private direct (IP)
         bool hasGeoipCn = HasRule(rules, "ip", "geoip:cn");
         bool hasGeoipPrivate = HasRule(rules, "ip", "geoip:private");
         if (!hasGeoipCn && !hasGeoipPrivate)
         {
            rules.Add(new JObject
            {
               { "ip", new JArray("geoip:private", "geoip:cn") },
               { "outboundTag", "direct" },
               { "type", "field" }
            });
            FileLogger.Log("Routing", "  + Added geoip:private + geoip:cn → direct");
         }
         else
         {
            if (!hasGeoipCn)
            {
               rules.Add(new JObject
               {
                  { "ip", new JArray("geoip:cn") },
                  { "outboundTag", "direct" },
                  { "type", "field" }
               });
               FileLogger.Log("Routing", "  + Added geoip:cn → direct");
            }
            if (!hasGeoipPrivate)
            {
               rules.Add(new JObject
               {
                  { "ip", new JArray("geoip:private") },
                  { "outboundTag", "direct" },
                  { "type", "field" }
               });
               FileLogger.Log("Routing", "  + Added geoip:private → direct");
            }
         }

         // Re-append the default proxy rule at the end
         rules.Add(new JObject
         {
            { "ip", new JArray("0.0.0.0/0", "::/0") },
            { "outboundTag", "proxy" },
            { "type", "field" }
         });
         FileLogger.Log("Routing", string.Format("  + Re-added default proxy rule at end ({0} rules total)", rules.Count));
      }

      private static bool HasRule(JArray rules, string fieldType, string value)
      {
         foreach (JObject rule in rules.OfType<JObject>())
         {
            JArray arr = rule[fieldType] as JArray;
            if (arr != null)
            {
               if (arr.Any(t => t.ToString() == value)) return true;
            }
         }
         return false;
      }

      private static JObject BuildCompleteRouting()
      {
         var routing = new JObject
         {
            { "domainMatcher", "mph" },
            { "domainStrategy", "IPIfNonMatch" },
            { "rules", new JArray
               {
                  new JObject { { "domain", new JArray("geosite:category-ads-all") }, { "outboundTag", "block" }, { "type", "field" } },
                  new JObject { { "domain", new JArray("geosite:cn") }, { "outboundTag", "direct" }, { "type", "field" } },
                  new JObject { { "ip", new JArray("geoip:private","geoip:cn") }, { "outboundTag", "direct" }, { "type", "field" } },
                  new JObject { { "ip", new JArray("0.0.0.0/0","::/0") }, { "outboundTag", "proxy" }, { "type", "field" } }
               }
            }
         };
         return routing;
      }

      private static string GetBurdenColor(string burden)
      {
         switch (burden)
         {
            case "0":
            case "20": return "#22C55E";
            case "40": return "#EAB308";
            case "60": return "#F97316";
            default: return "#EF4444";
         }
      }
   }
}
