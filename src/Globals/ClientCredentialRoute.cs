using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Renmenia.Globals
{
    /// <summary>
    /// Credential API route memory. Only an exact numeric IP:3306 origin from the API list is used, and a new
    /// one is chosen only after it proves its API route.
    /// </summary>
    static class ClientCredentialRoute
    {
        internal static string Normalize(string value)
        {
            Uri uri;
            IPAddress ip;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "http"
                || uri.Port != 3306 || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
                || uri.AbsolutePath != "/" || !IPAddress.TryParse(uri.Host, out ip)
                || ip.AddressFamily != AddressFamily.InterNetwork) return null;
            return uri.GetLeftPart(UriPartial.Authority);
        }

        private static List<string> Candidates()
        {
            // Entries that normalize to the same origin are probed once.
            return Global.apiURLList.Cast<string>().Select(Normalize).Where(x => x != null).Distinct().ToList();
        }

        private static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A known current route is kept without probes, else the requested route; with neither, a bounded
        /// proof race selects one.
        /// </summary>
        internal static async Task<string> PreferredAsync(string requested, CancellationToken cancel)
        {
            List<string> candidates = Candidates();
            string preferred = Normalize(Global.APP_API_URL);
            string ordinary = Normalize(requested);
            // The current route beats the requested one. Either is used without a probe only while
            // it is still in the list.
            if (preferred != null && candidates.Contains(preferred)) return preferred;
            if (ordinary != null && candidates.Contains(ordinary)) return ordinary;
            return await SelectAsync(null, cancel).ConfigureAwait(false);
        }

        internal static async Task<string> SelectAsync(string failed, CancellationToken cancel)
        {
            // The wait is outside the try, so a wait cancelled before entry never releases the
            // gate.
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                List<string> candidates = Candidates().Where(x => x != failed).ToList();
                string current = Normalize(Global.APP_API_URL);
                // Checked again inside the gate, so a caller that waited reuses a route another
                // caller already selected, unless that route is the failed one.
                if (current != null && current != failed && candidates.Contains(current)) return current;
                // Redirects are off, so a route is proven only by its own answer. Each request is
                // limited to 8 seconds. The linked source stops the other probes without
                // cancelling the caller.
                using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                using (HttpClient client = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false, UseCookies = false
                }) { Timeout = TimeSpan.FromSeconds(8) })
                {
                    List<Task<string>> tasks = candidates.Select(async route =>
                    {
                        // Every probe failure, including cancellation of losing probes, becomes
                        // null, so awaiting a finished task never throws.
                        try
                        {
                            using (HttpResponseMessage response = await client.GetAsync(
                                route + "/api/user.ashx?do=url&ser=" + Uri.EscapeDataString("2500"),
                                stop.Token).ConfigureAwait(false))
                            {
                                // ContentLength can be null, and the comparison is then false, so
                                // the body length is checked again after reading.
                                if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > 64 * 1024)
                                    return null;
                                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (body.Length > 64 * 1024) return null;
                                // Parsed only to require a JSON body; invalid JSON makes the probe
                                // fail.
                                Newtonsoft.Json.Linq.JToken.Parse(body);
                                return route;
                            }
                        }
                        catch { return null; }
                    }).ToList();
                    while (tasks.Count > 0)
                    {
                        Task<string> done = await Task.WhenAny(tasks).ConfigureAwait(false);
                        tasks.Remove(done);
                        string selected = await done.ConfigureAwait(false);
                        if (selected != null)
                        {
                            // The winner cancels the remaining probes. The caller's token is
                            // checked before the global route is written, so a cancelled caller
                            // never changes APP_API_URL.
                            stop.Cancel();
                            cancel.ThrowIfCancellationRequested();
                            Global.APP_API_URL = selected;
                            FileLogger.Log("Auth", "Credential IP route selected");
                            return selected;
                        }
                    }
                }
                // When the probes ended because the caller cancelled, this reports the
                // cancellation, not the no-route error.
                cancel.ThrowIfCancellationRequested();
                throw new HttpRequestException("No API-list IP is available");
            }
            finally { gate.Release(); }
        }

        internal static bool NetworkFailure(Exception error)
        {
            ClientV2Failure failure = error as ClientV2Failure;
            // TaskCanceledException also covers HttpClient timeouts.
            return error is HttpRequestException || error is TaskCanceledException
                || (failure != null && failure.Code.StartsWith("TRANSPORT_", StringComparison.Ordinal));
        }
    }

    /// <summary>Closed public account-code mapping. Unknown codes get a generic message.</summary>
    static class ClientAuthText
    {
        internal static string Message(string code)
        {
            // A null or unknown code falls through to the generic message.
            switch (code)
            {
                case "SOCIAL_PROVIDER_UNAVAILABLE": return UiText.Get("auth_social_unavailable");
                case "ACCOUNT_LINK_REQUIRED": return UiText.Get("auth_social_link_required");
                case "SOCIAL_REQUEST_EXPIRED": return UiText.Get("auth_social_expired");
                case "IDENTITY_ALREADY_LINKED": return UiText.Get("auth_social_identity_linked");
                case "SOCIAL_REAUTH_REQUIRED": return UiText.Get("auth_social_reauth");
                case "DEVICE_AUTH_REVOKED": case "AUTH_REQUIRED": case "AUTH_INVALID": case "AUTH_EXPIRED": return UiText.Get("auth_relogin");
                case "ACCOUNT_CREDENTIAL_CHANGED": return UiText.Get("auth_password_changed");
                case "EMAIL_AMBIGUOUS": return UiText.Get("auth_email_ambiguous");
                case "PASSWORD_INCORRECT": return UiText.Get("error_password_wrong");
                case "ACCOUNT_NOT_FOUND": return UiText.Get("error_account_wrong");
                case "PASSWORD_TOO_SHORT": case "PASSWORD_TOO_LONG": case "PASSWORD_INVALID": return UiText.Get("auth_password_rule");
                case "AUTH_STORAGE_UNAVAILABLE": return UiText.Get("auth_storage_error");
                case "QR_EXPIRED": return UiText.Get("auth_qr_expired");
                case "QR_CANCELLED": case "QR_DENIED": return UiText.Get("auth_qr_denied");
                default: return UiText.Get("auth_unavailable");
            }
        }
    }
    /// <summary>
    /// Account-local support unread count, refreshed on request and reported only for the signed-in account.
    /// </summary>
    internal static class TicketUnreadState
    {
        private static readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(1, 1);
        private static string account = "";
        private static int count = 0;

        internal static event Action Changed;
        /// <summary>
        /// A count stored for another account, or read while a guest is signed in, reads as 0.
        /// </summary>
        internal static int Count { get { return account == Global.LoggedUserId && !Global.AuthenticatedGuest ? count : 0; } }

        internal static void Set(int value)
        {
            value = Math.Max(0, value);
            string owner = Global.LoggedUserId ?? "";
            // Changed fires when the owner changes even if the number is equal.
            if (account == owner && count == value) return;
            account = owner;
            count = value;
            Changed?.Invoke();
        }
        /// <summary>Single-flight refresh. Credential failures are handed to the shared credential handler.</summary>
        internal static async Task RefreshAsync()
        {
            string owner = Global.LoggedUserId ?? "";
            if (Global.AuthenticatedGuest || !ClientV2Session.Shared.State.HasCredentials
                || String.IsNullOrEmpty(Global.APP_API_URL)) { Set(0); return; }
            await Gate.WaitAsync();
            try
            {
                // Refreshes queue on the gate; one that waited is dropped if the account changed
                // meanwhile.
                if (owner != Global.LoggedUserId) return;
                Newtonsoft.Json.Linq.JObject data = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL,
                    "ticket_unread", new Newtonsoft.Json.Linq.JObject(), "GET", false);
                // Checked again after the call, since the account can change while it runs.
                if (owner == Global.LoggedUserId && !Global.AuthenticatedGuest)
                {
                    // A missing or null "unread" counts as 0.
                    Set((int?)data["unread"] ?? 0);
                    FileLogger.Log("Support", "Unread refreshed account=" + owner + " count=" + Count);
                }
            }
            catch (ClientV2Failure failure)
            {
                // A login-required failure is forwarded only while the same account is still
                // signed in.
                if (owner == Global.LoggedUserId && failure.RequiresLogin) Communication.HandleCredentialFailure(failure);
            }
            catch { }
            finally { Gate.Release(); }
        }
    }
}
