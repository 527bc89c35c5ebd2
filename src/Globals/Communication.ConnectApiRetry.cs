/*
 * Picks a responsive API endpoint after a connect request fails, then restarts the connect-config
 * request against it. RetryGetConnectWithFreshAPI drives numbered rounds and calls
 * SelectFreshAPIForConnectAsync, which races the IP candidates through RaceConnectApisAsync and
 * ProbeConnectApiAsync and tries the fallback list only if none answered. Every stage checks
 * Global.IsCurrentConnectRequest(requestId), so a superseded connect attempt drops out before it
 * can change shared state. A chosen endpoint is written to Global.APP_API_URL, the failure flags
 * are reset, and GetConnectConfig runs again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
   public partial class Communication
   {
      /// <summary>
      /// Passed to CallWebAPI as the timeout for each probe, so each candidate list is bounded by
      /// roughly this wait.
      /// </summary>
      private const int ConnectApiTimeoutMs = 2000;

      private static async Task<string> SelectFreshAPIForConnectAsync(int retryRound, int requestId)
      {
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            return null;
         }

         await ShowConnectRetryStatusAsync(string.Format("当前接入点无响应，正在重试 {0}/{1}", retryRound, ConnectApiMaxRetryRounds), requestId);
         await ShowConnectRetryStatusAsync("正在读取接入点列表", requestId);

         // The fallback list is reached in two cases: this list is empty, or every probe of it
         // failed.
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

         // Returning null makes the caller start the next round.
         await ShowConnectRetryStatusAsync(string.Format("本轮接入点选择失败，准备下一轮 {0}/{1}", retryRound, ConnectApiMaxRetryRounds), requestId);
         return null;
      }

      private static async Task<string> RaceConnectApisAsync(List<string> candidates, int retryRound, int requestId)
      {
         // ToList starts every probe at once. The index is 1-based for the logs, so three
         // candidates log as 1/3, 2/3 and 3/3.
         var tasks = candidates
            .Select((api, index) => ProbeConnectApiAsync(api, index + 1, candidates.Count, retryRound, requestId))
            .ToList();

         while (tasks.Count > 0)
         {
            // WhenAny yields the first probe to finish. Removing it keeps the loop from picking it
            // again, and awaiting it only reads its result. The first non-empty result wins;
            // probes still running are left to finish and their results are ignored.
            Task<string> completedTask = await Task.WhenAny(tasks);
            tasks.Remove(completedTask);
            string result = await completedTask;
            // Checked after each completion so a superseded request stops waiting on slower
            // probes.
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

         // The probe URL is the candidate base with _Get_Url appended.
         string url = api + _Get_Url;
         FileLogger.Log("API", string.Format("Connect retry probe start: round={0}, index={1}/{2}, api={3}", retryRound, index, total, api));
         try
         {
            string response = await CallWebAPI(url, "", ConnectApiTimeoutMs);
            if (!Global.IsCurrentConnectRequest(requestId))
            {
               return null;
            }
            // A probe succeeds when the response lacks _Exception_Prefix; an exception from the
            // call is logged and counts as failure.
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

      /// <summary>
      /// retryRound counts the rounds already used; this method calls itself with the next round
      /// until a probe succeeds or the cap is reached.
      /// </summary>
      private static async void RetryGetConnectWithFreshAPI(string userid, string protocol, string imei, int retryRound, int requestId)
      {
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            FileLogger.Log("API", string.Format("GetConnectConfig retry ignored for stale requestId={0}, current={1}", requestId, Global.ConnectRequestId));
            return;
         }

         // For example, if the cap were 3, a call with retryRound 3 shows the failure message
         // instead of probing again.
         if (retryRound >= ConnectApiMaxRetryRounds)
         {
            FileLogger.Log("API", "GetConnectConfig retry exhausted; showing connection failure");
            ShowServerDeniedAndReset((string)Application.Current.Resources["connect_err_api_all_failed"], requestId, OpenZalrilioDownloadSite);
            return;
         }

         int nextRound = retryRound + 1;
         string selectedApi = await SelectFreshAPIForConnectAsync(nextRound, requestId);
         // The selection awaited network calls, so the request may have been superseded meanwhile.
         if (!Global.IsCurrentConnectRequest(requestId))
         {
            return;
         }
         if (string.IsNullOrWhiteSpace(selectedApi))
         {
            // No endpoint answered this round, so the next round starts with the count already
            // raised.
            RetryGetConnectWithFreshAPI(userid, protocol, imei, nextRound, requestId);
            return;
         }

         // The shared URL and flags are set before GetConnectConfig so that call uses the new
         // endpoint with a cleared failure count.
         Global.APP_API_URL = selectedApi;
         Global.apiFailedCount = 0;
         Global.isNotCallAPI = false;

         await ShowConnectRetryStatusAsync("接入点已切换，正在重新获取配置", requestId);

         // nextRound carries the round count into the repeated request.
         GetConnectConfig(userid, protocol, imei, nextRound);
      }
   }
}
