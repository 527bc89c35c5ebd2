/*
 * Keeps one saved sign-in session and sends the requests that need it, adding device details and a
 * bearer access token and refreshing that token when it is due or rejected. State is read lazily
 * from the store, changed through Accept and Invalidate, and saved back after each change. A
 * one-slot semaphore, the gate, lets only one call at a time read or rotate tokens. The helpers it
 * guards, Authenticated and Refresh, never take the gate themselves. Gated public methods call
 * only those helpers and never each other, because the semaphore cannot be entered twice by the
 * same caller. Failures that need a new login clear the tokens and raise Invalidated with the
 * failure code.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals
{
    internal sealed class ClientV2Session
    {
        /// <summary>
        /// Starts with one free slot. Every token read or rotation in the public methods runs while
        /// this is held, except BeginManual, SetRemember, ResetToGuest and the Accept wrappers.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly ClientV2Transport transport;
        private readonly IClientV2Store store;
        private ClientV2State state;
        internal event Action<string> Invalidated;
        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses its thread-safe mode, so concurrent first
        /// reads still create a single shared session.
        /// </summary>
        internal static ClientV2Session Shared => shared.Value;
        private static readonly Lazy<ClientV2Session> shared = new Lazy<ClientV2Session>(
            () => new ClientV2Session(ClientV2Transport.Bundled(), new WindowsClientV2Store()));
        internal ClientV2Session(ClientV2Transport transport, IClientV2Store store) { this.transport = transport; this.store = store; }
        /// <summary>
        /// The first read of State calls store.Load, and the result is cached until ResetToGuest or
        /// BeginManual replaces it.
        /// </summary>
        internal ClientV2State State { get { return state ?? (state = store.Load()); } }
        internal void SetRemember(bool remember) { State.Remember = remember; }
        /// <summary>
        /// If reading or updating State fails with AUTH_STORAGE_UNAVAILABLE, the code builds an
        /// in-memory state instead. It reuses the installation id from the AuthV2Installation
        /// setting, or makes a new 32-character one when that setting is empty. It marks the state
        /// enrolled so that a manual login can proceed.
        /// </summary>
        internal void BeginManual(bool remember)
        {
            try { State.Remember = remember; }
            catch (ClientV2Failure failure) when (failure.Code == "AUTH_STORAGE_UNAVAILABLE")
            {
                string installation = (string)RegistryTools.GetSetting("Zalrilio 20.20.0", "AuthV2Installation", "");
                state = new ClientV2State { InstallationId = String.IsNullOrEmpty(installation) ? Guid.NewGuid().ToString("N") : installation, Enrolled = true, Remember = remember };
            }
        }
        /// <summary>
        /// Each call returns a new JObject, so callers can add or overwrite fields without
        /// affecting other requests. Reading State.InstallationId here loads the stored state if it
        /// has not been loaded yet.
        /// </summary>
        private JObject Metadata(string imei)
        {
            return new JObject { ["client_id"] = "com.zalrilio.windows", ["installation_id"] = State.InstallationId, ["imei"] = imei, ["platform"] = "windows", ["device_name"] = Environment.MachineName, ["app_version"] = "20.20.0", ["build_no"] = "2500", ["app"] = "pc_renmenia", ["phone"] = "windows", ["source"] = "pc_zalrilio", ["ver"] = "20.20.0", ["ser"] = "2500", ["lang"] = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, ["enc"] = "1" };
        }
        /// <summary>
        /// Runs without the gate and changes no session state. It returns the raw response text
        /// only after checking it.
        /// </summary>
        internal async Task<string> RegisterAsync(string origin, string email, string password, string invitation, string imei, string ip)
        {
            JObject parameters = Metadata(imei);
            parameters["registration_mode"] = "email"; parameters["username"] = email; parameters["email"] = email; parameters["psw"] = password; parameters["mobile"] = ""; parameters["code"] = invitation; parameters["ip"] = ip;
            ClientV2Response response = await transport.SendAsync(origin, "reg", parameters, null, "POST", CancellationToken.None).ConfigureAwait(false);
            if (response.Type != "application/json") throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
            JObject data; try { data = JObject.Parse(response.Text); } catch { throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE"); }
            // A response with no code field passes this check; only a code other than OK is raised
            // as a failure.
            if (data["code"] != null && (string)data["code"] != "OK") throw new ClientV2Failure((string)data["code"]);
            // The response counts as valid only when sys[0].username is a JSON string.
            if (data["sys"] == null || data["sys"][0]?["username"]?.Type != JTokenType.String) throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
            return response.Text;
        }

        internal async Task<string> LoginLegacyAsync(string origin, string email, string password, string ip, string imei, bool manual)
        {
            // A manual login without both fields fails before the gate, so this input check never
            // reaches the catch below that wipes an enrolled session's tokens.
            if (manual && (String.IsNullOrEmpty(email) || String.IsNullOrEmpty(password))) throw new ClientV2Failure("AUTH_REQUIRED");
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A manual login, or any login before enrollment, first exchanges email and
                // password for tokens. The non-manual case uses the legacy migration action.
                if (manual || !State.Enrolled)
                {
                    if (String.IsNullOrEmpty(email) || String.IsNullOrEmpty(password))
                        throw new ClientV2Failure("AUTH_REQUIRED");
                    JObject login = Metadata(imei);
                    login["email"] = email; login["psw"] = password; login["ip"] = ip; login["login_mode"] = "manual";
                    ClientV2Response loginResponse = await transport.SendAsync(origin, manual ? "email" : "auth_migrate_legacy",
                        login, null, "POST", CancellationToken.None).ConfigureAwait(false);
                    // Accept stores the new tokens; the email then stands in as username until the
                    // bootstrap reply supplies one.
                    Accept(loginResponse.Json()); State.Username = email; State.AuxiliaryPassword = ""; store.Save(State);
                }
                else if (!State.HasCredentials)
                {
                    // An enrolled, non-manual login reuses stored tokens and needs them to be
                    // present.
                    throw new ClientV2Failure("AUTH_REQUIRED");
                }
                JObject parameters = Metadata(imei);
                parameters["userid"] = State.UserId; parameters["ip"] = ip;
                ClientV2Response response = await Authenticated(origin, "auth_bootstrap", parameters, "GET").ConfigureAwait(false);
                // The bootstrap must answer in the legacy-aes form. Json() runs first, so any
                // exception it throws replaces the generic TRANSPORT_INVALID_RESPONSE.
                if (response.Type != "legacy-aes") { response.Json(); throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE"); }
                try
                {
                    string plain = Communication.AesCbcDecryptBase64(response.Text);
                    string username = (string)JObject.Parse(plain)["sys"]?[0]?["username"];
                    if (!String.IsNullOrEmpty(username)) { State.Username = username; store.Save(State); }
                }
                catch
                {
                    throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
                }
                return response.Text;
            }
            catch (ClientV2Failure failure)
            {
                // Only enrolled sessions are wiped. A login that fails before enrollment leaves
                // the stored state as it was.
                if (failure.RequiresLogin && State.Enrolled) Invalidate(failure.Code);
                throw;
            }
            finally { gate.Release(); }
        }

        internal async Task<string> SendLegacyAsync(Uri uri, CancellationToken cancellation = default(CancellationToken))
        {
            // Rewrites a legacy query-string request into an authenticated call. A null result
            // means the request was not handled here.
            JObject fields = ParseQuery(uri.Query);
            string action = (string)fields["do"];
            if (!State.Enrolled) return null;
            // The email action goes to LoginLegacyAsync before the gate is taken, because that
            // method takes the gate itself.
            if (action == "email")
            {
                return await LoginLegacyAsync(uri.GetLeftPart(UriPartial.Authority), (string)fields["email"],
                    (string)fields["psw"], (string)fields["ip"], (string)fields["imei"], false).ConfigureAwait(false);
            }
            if (action == "imei") throw new ClientV2Failure("AUTH_REQUIRED");
            // Only these actions are forwarded. Any other action returns null without contacting
            // the server.
            if (Array.IndexOf(new[] { "get_connect", "check_connect", "recharge_record", "rating", "qiandao", "server", "serverall" }, action) < 0)
                return null;
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // Client-supplied identity fields are overwritten with the session's user id, the
                // device IMEI and the installation id. The server and serverall actions also get
                // the user id as id.
                fields["userid"] = State.UserId;
                if (action == "server" || action == "serverall") fields["id"] = State.UserId;
                fields["imei"] = DeviceIdentity.GetImei(); fields["installation_id"] = State.InstallationId;
                ClientV2Response response = await Authenticated(uri.GetLeftPart(UriPartial.Authority), action, fields,
                    "GET", cancellation, action == "get_connect").ConfigureAwait(false);
                if (response.Type == "application/json")
                {
                    JObject data; try { data = JObject.Parse(response.Text); } catch { return response.Text; }
                    // A JSON reply that carries a code is passed through Json(), so a failure it
                    // throws propagates. Unparsable JSON and JSON without a code are returned as
                    // raw text.
                    if (data["code"] != null) { response.Json(); }
                    return response.Text;
                }
                return response.Text;
            }
            catch (ClientV2Failure failure)
            {
                // A failure that surfaces after cancellation was requested does not wipe the
                // session.
                if (!cancellation.IsCancellationRequested && failure.RequiresLogin) Invalidate(failure.Code);
                throw;
            }
            finally { gate.Release(); }
        }

        internal async Task<string> SendLegacyActionAsync(string origin, string action, JObject parameters)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try { return (await Authenticated(origin, action, parameters, "POST").ConfigureAwait(false)).Text; }
            catch (ClientV2Failure failure)
            {
                // Unlike CallAsync, this invalidates on a login-required failure even when the
                // session is not enrolled.
                if (failure.RequiresLogin) Invalidate(failure.Code);
                throw;
            }
            finally { gate.Release(); }
        }
        internal async Task<JObject> CallAsync(string origin, string action, JObject parameters, string method = "POST",
            bool anonymous = false, CancellationToken cancellation = default(CancellationToken))
        {
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                ClientV2Response response;
                // Anonymous calls skip the token entirely and go through the credential route with
                // one network retry.
                if (anonymous) response = await PublicAsync(origin, action, parameters, method, cancellation).ConfigureAwait(false);
                else response = await Authenticated(origin, action, parameters, method, cancellation).ConfigureAwait(false);
                return response.Json();
            }
            catch (ClientV2Failure failure)
            {
                if (failure.RequiresLogin && State.Enrolled) Invalidate(failure.Code);
                throw;
            }
            finally { gate.Release(); }
        }
        private async Task<ClientV2Response> PublicAsync(string origin, string action, JObject parameters, string method,
            CancellationToken cancellation)
        {
            // The first attempt uses the preferred route. If it hits a network failure,
            // SelectAsync picks a route for the single second attempt, and a second failure of any
            // kind is rethrown.
            string route = await ClientCredentialRoute.PreferredAsync(origin, cancellation).ConfigureAwait(false);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try { return await transport.SendAsync(route, action, parameters, null, method, cancellation).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    if (attempt != 0 || !ClientCredentialRoute.NetworkFailure(exception)) throw;
                }
                route = await ClientCredentialRoute.SelectAsync(route, cancellation).ConfigureAwait(false);
            }
            throw new ClientV2Failure("SERVICE_UNAVAILABLE");
        }
        /// <summary>
        /// The upload token is checked and refreshed under the gate. The gate is released before
        /// the transfer, so a long upload does not block other calls.
        /// </summary>
        internal async Task<JObject> UploadAsync(string origin, string file, string requestId, IProgress<double> progress, CancellationToken cancellation = default(CancellationToken))
        {
            string token;
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!State.HasCredentials) throw new ClientV2Failure("AUTH_REQUIRED");
                // A token with under 120 seconds left is refreshed first. For example, at now=1000
                // an UploadExpiresAt of 1100 is below 1120, so Refresh runs.
                if (State.UploadExpiresAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120 || String.IsNullOrEmpty(State.UploadToken)) await Refresh(origin).ConfigureAwait(false);
                token = State.UploadToken; if (String.IsNullOrEmpty(token)) throw new ClientV2Failure("UPLOAD_TOKEN_REQUIRED");
            }
            finally { gate.Release(); }
            try
            {
                string route = await ClientCredentialRoute.PreferredAsync(origin, cancellation).ConfigureAwait(false);
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try { return await transport.UploadAsync(route, file, requestId, token, progress, cancellation).ConfigureAwait(false); }
                    catch (Exception exception)
                    {
                        // A network failure on the first try switches routes once, unless the
                        // caller cancelled. Every other failure is rethrown at once.
                        if (attempt != 0 || cancellation.IsCancellationRequested || !ClientCredentialRoute.NetworkFailure(exception)) throw;
                    }
                    route = await ClientCredentialRoute.SelectAsync(route, cancellation).ConfigureAwait(false);
                }
                throw new ClientV2Failure("SERVICE_UNAVAILABLE");
            }
            // Invalidate runs under the gate, so it cannot race a refresh that another call holds it for.
            catch (ClientV2Failure failure) { if (failure.RequiresLogin) { await gate.WaitAsync().ConfigureAwait(false); try { Invalidate(failure.Code); } finally { gate.Release(); } } throw; }
        }
        internal JObject Identity(string imei) { return Metadata(imei); }
        internal JObject NewQrMetadata(string imei)
        {
            JObject parameters = Metadata(imei);
            // creation_proof joins two GUIDs in N format, giving 64 hex characters; request_id is
            // a separate 32-character GUID.
            parameters["creation_proof"] = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            parameters["request_id"] = Guid.NewGuid().ToString("N");
            return parameters;
        }
        /// <summary>
        /// Logs out the token from a QR credential set, not the session's own token. A missing
        /// token skips the call, and every failure is swallowed.
        /// </summary>
        internal async Task DiscardQrAsync(string origin, JObject credentials)
        {
            string accessToken = (string)credentials?["access_token"];
            if (String.IsNullOrEmpty(accessToken)) return;
            try { (await transport.SendAsync(origin, "auth_logout", new JObject(), accessToken, "POST", CancellationToken.None).ConfigureAwait(false)).Json(); } catch { }
        }
        internal async Task ChangePasswordAsync(string origin, bool initial, string password, string oldPassword)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The account and device are captured before the call so the rotated credentials
                // can be checked against them. The device check is skipped when no device id is
                // stored.
                string account = State.UserId, device = State.DeviceId;
                JObject parameters = new JObject { ["new_password"] = password, ["keep_current_session"] = "1" };
                if (!initial) parameters["old_password"] = oldPassword;
                JObject data = (await Authenticated(origin, initial ? "auth_social_set_password" : "auth_change_password", parameters, "POST").ConfigureAwait(false)).Json();
                JObject credentials = data["credentials"] as JObject;
                // The reply must report changed=true and action session_rotated for the same user
                // before its credentials replace the session. There is no invalidating catch here,
                // so a rejected change does not wipe the session.
                if ((bool?)data["changed"] != true || (string)data["action"] != "session_rotated" ||
                    credentials == null || (string)credentials["user_id"] != account ||
                    (!String.IsNullOrEmpty(device) && (string)credentials["device_id"] != device))
                    throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
                Accept(credentials); State.AuxiliaryPassword = ""; store.Save(State);
            }
            finally { gate.Release(); }
        }
        internal async Task<string> FreshDeviceTokenForAccountAsync(string account)
        {
            // The same checks run before and after auth_me. CallAsync takes the gate and may
            // refresh or invalidate in the meantime, so the token is returned only if the session
            // still belongs to this account.
            if (!State.Enrolled || !State.HasCredentials || State.UserId != account ||
                Global.LoggedUserId != account || Global.AuthenticatedGuest) throw new ClientV2Failure("AUTH_REQUIRED");
            await CallAsync(Global.APP_API_URL, "auth_me", new JObject(), "GET", false, CancellationToken.None).ConfigureAwait(false);
            if (!State.Enrolled || !State.HasCredentials || State.UserId != account ||
                Global.LoggedUserId != account || Global.AuthenticatedGuest) throw new ClientV2Failure("AUTH_REQUIRED");
            return State.AccessToken;
        }
        internal void ResetToGuest()
        {
            string installation = State.InstallationId;
            // Only the installation id survives; tokens, user id and the remember flag are dropped
            // and the empty guest state is saved.
            state = new ClientV2State { InstallationId = installation, Remember = false, Enrolled = false };
            store.Save(state);
        }
        internal void AcceptExternal(JObject credentials) { AcceptQr(credentials); }
        /// <summary>
        /// QR and external credentials carry no username, so the stored username and auxiliary
        /// password are cleared.
        /// </summary>
        internal void AcceptQr(JObject credentials) { Accept(credentials); State.Username = ""; State.AuxiliaryPassword = ""; store.Save(State); }
        /// <summary>
        /// Callers must hold the gate. The token is refreshed when at most 30 seconds remain; for
        /// example, at now=1000 an ExpiresAt of 1030 refreshes. An ACCESS_EXPIRED reply on the
        /// first try refreshes and retries once, and any other error code becomes a
        /// ClientV2Failure.
        /// </summary>
        private async Task<ClientV2Response> Authenticated(string origin, string action, JObject parameters, string method,
            CancellationToken cancellation = default(CancellationToken), bool connectionRoute = false)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!State.HasCredentials) throw new ClientV2Failure("AUTH_REQUIRED");
            if (State.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30) await Refresh(origin, cancellation, connectionRoute).ConfigureAwait(false);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                ClientV2Response response = await (connectionRoute
                    ? transport.SendConnectionAsync(origin, action, parameters, State.AccessToken, method, cancellation)
                    : transport.SendAsync(origin, action, parameters, State.AccessToken, method, cancellation))
                    .ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // legacy-aes replies are decrypted before parsing so that both reply forms are
                // checked for error codes the same way.
                JToken data = JToken.Parse(response.Type == "legacy-aes" ? Communication.AesCbcDecryptBase64(response.Text) : response.Text);
                string code = null, message = null;
                JObject raw = data as JObject;
                if (raw != null && raw["code"] != null){ code = (string)raw["code"]; message = (string)raw["message"]; }
                else
                {
                    // Replies without a top-level code carry errors in the first element of an
                    // array or of sys. Their error_code and notice (or note) are used instead.
                    JToken item = data is JArray ? data.First : data["sys"]?.First;
                    code = (string)item?["error_code"];
                    message = (string)item?["notice"] ?? (string)item?["note"];
                }
                if (String.IsNullOrEmpty(code) || code == "OK") return response;
                if (code=="ACCESS_EXPIRED" && attempt == 0) await Refresh(origin, cancellation, connectionRoute).ConfigureAwait(false);
                else throw new ClientV2Failure(code, message);
            }
            throw new ClientV2Failure("ACCESS_EXPIRED");
        }
        private async Task Refresh(string origin, CancellationToken cancellation = default(CancellationToken), bool connectionRoute = false)
        {
            // The request id is saved before sending and cleared only by Accept. Repeated refresh
            // attempts after a failure therefore reuse the same id.
            if (String.IsNullOrEmpty(State.RefreshRequestId)) { State.RefreshRequestId = Guid.NewGuid().ToString("N"); store.Save(State); }
            string account = State.UserId, refreshToken = State.RefreshToken, requestId = State.RefreshRequestId;
            JObject parameters = new JObject
            {
                ["refresh_token"] = refreshToken,
                ["request_id"] = requestId
            };
            // On the connection route the refresh waits up to 15 seconds and ignores the caller's
            // token; the other route uses the caller's token.
            using (CancellationTokenSource receiptDeadline = new CancellationTokenSource(15000))
            {
                ClientV2Response response = await (connectionRoute
                    ? transport.SendConnectionAsync(origin, "auth_refresh", parameters, null,
                        "POST", receiptDeadline.Token)
                    : transport.SendAsync(origin, "auth_refresh", parameters, null, "POST",
                        cancellation)).ConfigureAwait(false);
                // On the connection route, a reply is discarded as cancelled if the user, refresh
                // token, request id or enrollment changed while it was in flight.
                if (connectionRoute && (State.UserId != account || State.RefreshToken != refreshToken ||
                    State.RefreshRequestId != requestId || !State.Enrolled)) throw new OperationCanceledException();
                Accept(response.Json());
            }
        }
        private void Accept(JObject data)
        {
            // Access token, refresh token and user_id are all required. user_id goes through
            // ToString, so numeric ids are accepted.
            if (String.IsNullOrEmpty((string)data["access_token"]) || String.IsNullOrEmpty((string)data["refresh_token"]) || data["user_id"] == null) throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
            // Expiry times are stored as absolute Unix seconds. With expires_in=3600 at now=1000,
            // ExpiresAt is 4600; a missing value leaves the token due at once.
            State.UploadToken = (string)data["upload_token"]; State.UploadExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ((long?)data["upload_expires_in"] ?? 0);
            State.RefreshRequestId = ""; State.Enrolled = true; State.AccessToken = (string)data["access_token"]; State.RefreshToken = (string)data["refresh_token"];
            State.UserId = data["user_id"].ToString(); State.AuthId = (string)data["auth_id"]; State.DeviceId = (string)data["device_id"];
            State.Generation = (long?)data["auth_generation"] ?? 0; State.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ((long?)data["expires_in"] ?? 0); store.Save(State);
        }
        internal void Invalidate(string code)
        {
            // Tokens and the pending request id are cleared, but the user id and installation id
            // stay. Handlers run synchronously, while the gate is held when called from gated
            // methods.
            State.AccessToken = State.RefreshToken = State.UploadToken = State.RefreshRequestId = State.AuxiliaryPassword = ""; State.UploadExpiresAt = 0; State.ExpiresAt = 0; State.Enrolled = true; store.Save(State); Invalidated?.Invoke(code);
        }
        internal static JObject ParseQuery(string query)
        {
            JObject fields = new JObject();
            // Pairs without '=' are skipped. A repeated key keeps its last value, and an empty
            // query yields an empty object. For example, "?do=rating&x" gives only do=rating.
            foreach (string pair in query.TrimStart('?').Split('&')) { int split = pair.IndexOf('='); if (split >= 0) fields[WebUtility.UrlDecode(pair.Substring(0, split))] = WebUtility.UrlDecode(pair.Substring(split + 1)); }
            return fields;
        }
    }
}
