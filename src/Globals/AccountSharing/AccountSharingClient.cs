/*
 * Sends one form-encoded POST per call to a sharing endpoint and turns each outcome into either a
 * validated JSON object or a SharingFailure carrying a short code and, where known, the HTTP
 * status. A client-wide cooldown (RetryAt, with the consecutive-limit counter limitCount) is
 * raised on 429 or 503 replies and cleared on success. While the cooldown is active, SendAsync
 * refuses to send, and RestoreCooldown lets a caller reinstate a saved deadline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals.AccountSharing {
  internal sealed class AccountSharingClient : IDisposable {
    private readonly Uri endpoint;
    private readonly HttpClient http;
    private readonly Func<long> clock;
    /// <summary>
    /// Counts consecutive 429/503 replies, capped at 8, and is passed to RetryDeadline so later
    /// limits can yield longer waits; a successful reply resets it to 0.
    /// </summary>
    private int limitCount;

    internal bool Configured => endpoint != null;
    /// <summary>
    /// Deadline on the same scale as clock(); SendAsync fails fast with rate_limited while clock()
    /// is below it.
    /// </summary>
    internal long RetryAt { get; private set; }

    internal AccountSharingClient(
      string origin,
      HttpMessageHandler handler = null,
      Func<long> clock = null) {
      endpoint = SharingRequests.Endpoint(origin);
      // The default clock gives Unix milliseconds, so any saved or restored deadline must use that
      // unit too.
      this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
      // With redirects off, a 3xx reply comes back as is and has to pass the same JSON and code
      // checks as any other status.
      var defaultHandler = handler ?? new HttpClientHandler {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        PreAuthenticate = false
      };
      http = new HttpClient(defaultHandler, disposeHandler: true) {
        Timeout = TimeSpan.FromSeconds(25)
      };
    }

    /// <summary>
    /// Only moves the deadline later: with RetryAt 5000, RestoreCooldown(3000) leaves 5000 and
    /// RestoreCooldown(9000) sets 9000.
    /// </summary>
    internal void RestoreCooldown(long deadline) {
      RetryAt = Math.Max(RetryAt, deadline);
    }

    // Never logs form, credentials, URL, or response body; callers also must not.
    // One request per call; no implicit retry. 2xx and deliberate 4xx end here.
    // A cancellation means the caller's local budget ended at an unknown remote
    // state, so callers must not infer whether a mutation occurred.
    internal async Task<JObject> SendAsync(
      IReadOnlyDictionary<string, string> fields,
      string token,
      CancellationToken cancellation) {
      if (endpoint == null) throw new SharingFailure("bootstrap_required");
      if (clock() < RetryAt) throw new SharingFailure("rate_limited", 429);
      var form = await SharingRequests.FormAsync(fields, token).ConfigureAwait(false);
      try {
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint)) {
          // Caps both the send and the body read at 25 seconds, even when the caller's token never
          // fires.
          deadline.CancelAfter(TimeSpan.FromSeconds(25));
          request.Content = new ByteArrayContent(form);
          request.Content.Headers.ContentType = new MediaTypeHeaderValue(
            "application/x-www-form-urlencoded") { CharSet = "UTF-8" };
          request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
          request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
          if (token != null) request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
#pragma warning disable CA2000 // Disposed immediately after all content is drained.
          using (var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false)) {
#pragma warning restore CA2000
            int status = (int)response.StatusCode;
            // A 401 on one of the three credential actions means the submitted credentials were
            // rejected; on any other action it means the bearer token was rejected.
            if (status == 401) throw new SharingFailure(
              new[] { "authenticate", "resolve_operation", "cancel_operation" }
                .Contains(fields["action"]) ? "invalid_credentials" : "invalid_token", 401);
            var retry = response.Headers.TryGetValues("Retry-After", out var values)
              ? values.FirstOrDefault() : null;
            if (status == 429 || status == 503) {
              limitCount = Math.Min(8, limitCount + 1);
              // The deadline is set from the header before the body is read, so the cooldown still
              // holds if that read is cancelled or fails.
              RetryAt = SharingRequests.RetryDeadline(retry, null, limitCount, clock());
            }
            JObject json = null;
            try {
              // No framing, TLS, or read failure is retried automatically.
              using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
              using (var output = new MemoryStream()) {
                const int MaximumResponseSize = 1048576;
                var buffer = new byte[4096];
                while (true) {
                  int read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token)
                    .ConfigureAwait(false);
                  if (read == 0) break;
                  // Checked before writing, so a body of exactly 1048576 bytes is accepted and one
                  // byte more is rejected.
                  if (output.Length + read > MaximumResponseSize) throw SharingJson.Invalid();
                  output.Write(buffer, 0, read);
                }
                var text = Encoding.UTF8.GetString(output.ToArray());
                json = SharingJson.Parse(text);
              }
            } catch (Exception swallowed) when (!(swallowed is OperationCanceledException)
              && (status == 429 || status == 503)) {
            } catch (JsonException) {
              throw new SharingFailure("invalid_response", status);
            }
            if (status == 429 || status == 503) {
              // The body's retry_after counts only when it is a plain unsigned integer; otherwise
              // raw stays null and the deadline is recomputed from the header alone.
              long? raw = json?["retry_after"] != null && long.TryParse(
                json["retry_after"].ToString(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsed) ? (long?)parsed : null;
              RetryAt = SharingRequests.RetryDeadline(retry, raw, limitCount, clock());
              if (status == 429) throw new SharingFailure("rate_limited", 429);
            }
            // Also reached for 503 when the body was unreadable and its error was swallowed above.
            if (json == null) throw new SharingFailure("invalid_response", status);
            var code = SharingJson.Text(json, "code");
            // For code "not_found", message_key must be exactly "account_share.not_found"; the
            // code must also start with a lowercase letter and have at most 100 characters.
            if (!Regex.IsMatch(code, "\\A[a-z][a-z0-9_]{0,99}\\z") ||
                SharingJson.Text(json, "message_key") != "account_share." + code)
              throw SharingJson.Invalid();
            // A well-formed error body still fails, with its own code and the status, when the
            // status is outside 2xx or ok is not true.
            if (status < 200 || status > 299 || !SharingJson.Flag(json, "ok"))
              throw new SharingFailure(code, status);
            limitCount = 0;
            RetryAt = 0;
            return json;
          }
        }
      } catch (SharingFailure) {
        throw;
      } catch (OperationCanceledException) {
        // If the caller's token fired, the result is cancelled; otherwise the 25-second limit or
        // the client timeout ended the request, reported as network_error.
        throw new SharingFailure(
          cancellation.IsCancellationRequested ? "cancelled" : "network_error");
      } catch (Exception) {
        throw new SharingFailure("network_error");
      } finally {
        // Wipes the encoded form, which may hold credentials, on every exit path.
        Array.Clear(form, 0, form.Length);
      }
    }

    public void Dispose() { http.Dispose(); }
  }
}
