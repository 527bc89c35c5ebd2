using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Renmenia.Globals
{
    /// <summary>
    /// Desktop social login: the client obtains provider evidence (Google loopback PKCE, else Apple web
    /// callback) and exchanges it with the server. The browser is opened only after a provider receipt.
    /// </summary>
    sealed partial class DesktopSocialLogin : IDisposable
    {
        private sealed class Attempt
        {
            internal string Provider, Origin, Proof, Verifier, Id, Nonce, Redirect, ExchangeId;
            internal JObject Identity;
        }
        private CancellationTokenSource cancellation;
        private DesktopSocialLoopback loopback;
        private Attempt attempt;
        private JObject linkingPayload;
        private bool working;

        internal event Action<bool> Busy;
        internal event Action SignedIn;
        internal event Action Verifying;
        internal JObject MatchedAccount { get; private set; }
        internal string Provider => attempt?.Provider ?? "";
        internal bool CanBind { get; private set; }
        internal event Action<Exception> Failed;
        internal event Action AccountVerificationRequired;
        internal bool NeedsAccountVerification => linkingPayload != null && attempt != null;

        internal async Task StartAsync(string provider, string desktopGoogleID)
        {
            // An unfinished attempt, such as one waiting for an account choice, blocks a second
            // start.
            if (working || attempt != null) return;
            cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var cancel = cancellation.Token;
            // Keeps this start's source so the catch filters can tell whether a newer start
            // replaced it.
            var own = cancellation;
            Busy?.Invoke(true);
            working = true;
            try
            {
                if (provider != "apple" && provider != "google")
                    throw new ClientV2Failure("SOCIAL_PROVIDER_UNAVAILABLE");
                var session = ClientV2Session.Shared;
                JObject identity = session.Identity(DeviceIdentity.GetImei());
                string origin = Global.APP_API_URL;
                string proof = DesktopSocialProtocol.Proof(), verifier = DesktopSocialProtocol.Proof(), redirect = "";
                // A clone keeps begin-only fields out of the identity kept for later cancel calls.
                JObject begin = (JObject)identity.DeepClone();
                begin["provider"] = provider;
                begin["creation_proof"] = proof;
                begin["request_id"] = Guid.NewGuid().ToString("N");
                if (provider == "google")
                {
                    // The listener is bound before begin so the exact redirect, port included,
                    // goes to the server.
                    loopback = new DesktopSocialLoopback();
                    redirect = loopback.Redirect;
                    begin["redirect_uri"] = redirect;
                    begin["code_challenge"] = DesktopSocialProtocol.Challenge(verifier);
                }
                else
                {
                    begin["flow"] = "web_callback";
                }
                // The begin request is not cut off midway; cancellation is checked as soon as it
                // returns.
                JObject data = await session.CallAsync(origin, "auth_social_begin", begin, "POST", true, CancellationToken.None);
                cancel.ThrowIfCancellationRequested();
                string id = (string)data["challenge_id"], nonce = (string)data["nonce"];
                // Missing or malformed ids are rejected before they reach any URL. The challenge
                // id must be 32 lowercase hex characters and the nonce 64.
                if (id == null || !Regex.IsMatch(id, "^[a-f0-9]{32}$")
                    || nonce == null || !Regex.IsMatch(nonce, "^[a-f0-9]{64}$"))
                    throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
                // The attempt is stored before the browser opens, so Cancel can tell the server
                // the challenge id even if a later step fails.
                attempt = new Attempt
                {
                    Provider = provider, Origin = origin, Identity = identity, Proof = proof,
                    Verifier = verifier, Id = id, Nonce = nonce, Redirect = redirect,
                    ExchangeId = Guid.NewGuid().ToString("N")
                };
                Uri authorization;
                Task<string> callback = null;
                if (provider == "google")
                {
                    // The server must echo this listener's exact redirect, and its client_id must
                    // equal the configured desktop id.
                    if ((string)data["redirect_uri"] != redirect) throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
                    string clientID = (string)data["client_id"];
                    if (string.IsNullOrEmpty(clientID) || clientID != desktopGoogleID)
                        throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
                    authorization = DesktopSocialProtocol.GoogleUrl((string)data["authorization_url"], clientID,
                        redirect, id, nonce, verifier);
                    // Receiving starts before the browser opens. The listener was already started
                    // with a backlog of 4.
                    callback = loopback.ReceiveAsync(id, cancel);
                }
                else
                {
                    authorization = DesktopSocialProtocol.AppleUrl((string)data["authorization_url"], id, nonce);
                }
                Process.Start(new ProcessStartInfo(authorization.AbsoluteUri) { UseShellExecute = true });
                JObject payload = new JObject();
                // For Apple the exchange carries an empty payload; only Google adds the code,
                // verifier and redirect.
                if (callback != null)
                {
                    payload["authorization_code"] = await callback;
                    payload["code_verifier"] = verifier;
                    payload["redirect_uri"] = redirect;
                }
                await ExchangeAsync(payload, null, cancel);
            }
            // A start cancelled and replaced by a newer one leaves the newer attempt alone.
            catch (Exception) when (!ReferenceEquals(cancellation, own)) { }
            catch (OperationCanceledException) { Cancel(); }
            catch (Exception exception) { Finish(exception); }
        }

        internal async Task ChooseAsync(string choice)
        {
            // A choice is accepted only after the server asked for linking, and bind only when
            // CanBind is set.
            if (working || attempt == null || linkingPayload == null
                || (choice != "bind" && choice != "independent")
                || (choice == "bind" && !CanBind)) return;
            working = true;
            var own = cancellation;
            Busy?.Invoke(true);
            Verifying?.Invoke();
            try
            {
                JObject payload = (JObject)linkingPayload.DeepClone();
                payload["account_choice"] = choice;
                // Each exchange request gets a fresh ExchangeId.
                attempt.ExchangeId = Guid.NewGuid().ToString("N");
                await ExchangeAsync(payload, null, cancellation.Token);
            }
            catch (Exception) when (!ReferenceEquals(cancellation, own)) { }
            catch (OperationCanceledException) { Cancel(); }
            catch (Exception exception) { Finish(exception); }
        }

        internal void Cancel()
        {
            // Taken before the fields are cleared so the server cancel still has the attempt's
            // identifiers.
            Attempt current = attempt;
            cancellation?.Cancel();
            loopback?.Dispose();
            loopback = null;
            attempt = null;
            linkingPayload = null;
            MatchedAccount = null;
            CanBind = false;
            working = false;
            Busy?.Invoke(false);
            if (current != null)
            {
                JObject fields = (JObject)current.Identity.DeepClone();
                fields["provider"] = current.Provider;
                fields["challenge_id"] = current.Id;
                fields["creation_proof"] = current.Proof;
                // Not awaited, and CancelServer swallows errors, so Cancel never waits on the
                // network.
                _ = CancelServer(current.Origin, fields);
            }
        }

        private static async Task CancelServer(string origin, JObject fields)
        {
            try { await ClientV2Session.Shared.CallAsync(origin, "auth_social_cancel", fields, "POST", true, CancellationToken.None); }
            catch { }
        }

        private void Finish(Exception error)
        {
            if (error != null)
            {
                ClientV2Failure failure = error as ClientV2Failure;
                // Only codes of 1 to 64 uppercase letters, digits or underscores are logged.
                // Anything else is logged as UNEXPECTED.
                string code = failure != null && Regex.IsMatch(failure.Code ?? "", "^[A-Z0-9_]{1,64}$")
                    ? failure.Code : "UNEXPECTED";
                FileLogger.Log("Auth", "Social login failed type=" + error.GetType().Name + " code=" + code);
            }
            loopback?.Dispose();
            loopback = null;
            attempt = null;
            linkingPayload = null;
            MatchedAccount = null;
            CanBind = false;
            working = false;
            // Also ends any pending loopback wait through the token registration.
            cancellation?.Cancel();
            Busy?.Invoke(false);
            if (error != null) Failed?.Invoke(error);
        }

        public void Dispose() { Cancel(); cancellation?.Dispose(); }
    }

    /// <summary>Ordinary loopback listener for Google Desktop.</summary>
    sealed class DesktopSocialLoopback : IDisposable
    {
        internal string Redirect { get; }
        /// <summary>
        /// Port 0 lets the system pick a free port, and binding is to loopback only.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        internal DesktopSocialLoopback()
        {
            listener.Start(4);
            Redirect = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + DesktopSocialProtocol.DesktopCallbackPath;
        }
        /// <summary>One bounded GET /oauthredirect only, stopping only after validated code or provider error.</summary>
        internal async Task<string> ReceiveAsync(string state, CancellationToken cancellation)
        {
            // AcceptTcpClientAsync takes no token. Stopping the listener ends the wait, and the
            // catch below turns that into OperationCanceledException.
            using (cancellation.Register(listener.Stop))
            {
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    TcpClient peer;
                    try { peer = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch { cancellation.ThrowIfCancellationRequested(); throw; }
                    using (peer)
                    using (NetworkStream stream = peer.GetStream())
                    using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    {
                        // Each connection has 10 seconds to send its headers before it is dropped.
                        deadline.CancelAfter(TimeSpan.FromSeconds(10));
                        byte[] buffer = new byte[8192];
                        int total = 0;
                        string request = "";
                        // A read error or timeout drops the connection without a reply and waits
                        // for the next one.
                        try
                        {
                            // Reads until the blank line that ends the headers or until 8192
                            // bytes. A longer request lacks the terminator and is rejected below.
                            while (total < buffer.Length && !request.Contains("\r\n\r\n"))
                            {
                                int read = await stream.ReadAsync(buffer, total, buffer.Length - total, deadline.Token).ConfigureAwait(false);
                                if (read == 0) break;
                                total += read;
                                request = Encoding.ASCII.GetString(buffer, 0, total);
                            }
                        }
                        catch { continue; }
                        string code = null;
                        bool denied = false;
                        try
                        {
                            string requestLine = request.Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                            string[] fields = requestLine.Split(' ');
                            // The request line must be exactly three fields, the method GET and a
                            // target starting with the callback path and "?".
                            if (!request.Contains("\r\n\r\n") || fields.Length != 3 || fields[0] != "GET"
                                || !fields[1].StartsWith(DesktopSocialProtocol.DesktopCallbackPath + "?", StringComparison.Ordinal))
                                throw new Exception();
                            // The absolute URL is rebuilt from the listener's own authority plus
                            // the request target, so Callback never sees a client-supplied Host.
                            Uri callback = new Uri(Redirect);
                            code = DesktopSocialProtocol.Callback(
                                callback.GetLeftPart(UriPartial.Authority) + fields[1],
                                Redirect, state);
                        }
                        catch (OperationCanceledException) { denied = true; }
                        catch { }
                        // An invalid request gets a 400 and the loop keeps listening. Only a valid
                        // code or an access_denied answer ends it.
                        bool ok = code != null || denied;
                        string page = ok
                            ? "<!doctype html><title>Zalrilio</title><p>You can close this window and return to Zalrilio.</p>"
                            : "Invalid authorization callback.";
                        // Content-Length is the UTF-8 byte count of the page.
                        byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 " + (ok ? "200 OK" : "400 Bad Request")
                            + "\r\nContent-Type: text/html; charset=utf-8\r\n"
                            + "Cache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\n"
                            + "Connection: close\r\nContent-Length: " + Encoding.UTF8.GetByteCount(page) + "\r\n\r\n" + page);
                        try { await stream.WriteAsync(response, 0, response.Length, deadline.Token).ConfigureAwait(false); }
                        catch { }
                        if (ok)
                        {
                            // Stopped after the reply so no further connections are accepted.
                            listener.Stop();
                            // A provider denial surfaces as cancellation, which StartAsync turns
                            // into Cancel.
                            if (denied) throw new OperationCanceledException();
                            return code;
                        }
                        code = null;
                    }
                }
            }
        }
        public void Dispose() { listener.Stop(); }
    }

    /// <summary>Pure provider validation: redirect byte-exact, client from the server, PKCE and nonce validated.</summary>
    static class DesktopSocialProtocol
    {
        internal const string DesktopCallbackPath = "/oauthredirect";
        internal static string Proof()
        {
            byte[] value = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return ClientV2Transport.B64(value);
        }
        internal static string Challenge(string verifier)
        {
            // Challenge is B64 of SHA-256 over the ASCII verifier, matching the S256 method
            // checked in GoogleUrl.
            using (SHA256 hash = SHA256.Create()) return ClientV2Transport.B64(hash.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }
        internal static Uri Loopback(string text)
        {
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1"
                || uri.Port < 1024 || uri.Port > 65535 || uri.AbsolutePath != DesktopSocialProtocol.DesktopCallbackPath || uri.UserInfo != ""
                || uri.Query != "" || uri.Fragment != "")
                throw new ClientV2Failure("INVALID_PROVIDER_CALLBACK");
            return uri;
        }
        private static Dictionary<string, string> Query(Uri uri)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // An empty query gives one empty pair, which is rejected. Names are unescaped before
            // the duplicate check, so an escaped and a plain spelling of the same name count as
            // duplicates.
            string[] pairs = uri.Query.TrimStart('?').Split('&');
            foreach (string pair in pairs)
            {
                int equals = pair.IndexOf('=');
                // Rejects pairs with no "=" and pairs with an empty name.
                if (equals < 1) throw new ClientV2Failure("INVALID_PROVIDER_CALLBACK");
                string name = Uri.UnescapeDataString(pair.Substring(0, equals));
                if (values.ContainsKey(name)) throw new ClientV2Failure("INVALID_PROVIDER_CALLBACK");
                values[name] = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace("+", " "));
            }
            return values;
        }
        private static string Value(Dictionary<string, string> query, string key)
        {
            string value;
            return query.TryGetValue(key, out value) ? value : null;
        }
        /// <summary>Authorization URL must match the server's client_id and PKCE challenge exactly.</summary>
        internal static Uri GoogleUrl(string text, string clientID, string redirect, string state,
            string nonce, string verifier)
        {
            Uri callback = Loopback(redirect);
            Uri url;
            if (string.IsNullOrEmpty(clientID) || !clientID.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal)
                || !Uri.TryCreate(text, UriKind.Absolute, out url) || url.Scheme != "https"
                || url.Host != "accounts.google.com" || !url.IsDefaultPort || url.UserInfo != ""
                || url.Fragment != "" || (url.AbsolutePath != "/o/oauth2/v2/auth" && url.AbsolutePath != "/o/oauth2/auth"))
                throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
            Dictionary<string, string> query = Query(url);
            // Scopes must include openid and nothing outside openid, email and profile. A doubled
            // space yields an empty scope, which is rejected.
            string[] scopes = (Value(query, "scope") ?? "").Split(' ');
            // An absent parameter reads as null and so never matches an expected value.
            if (Value(query, "client_id") != clientID || Value(query, "redirect_uri") != redirect
                || Value(query, "state") != state || Value(query, "nonce") != nonce
                || Value(query, "response_type") != "code" || Value(query, "code_challenge_method") != "S256"
                || Value(query, "code_challenge") != Challenge(verifier) || !scopes.Contains("openid")
                || scopes.Except(new[] { "openid", "email", "profile" }).Any())
                throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
            return url;
        }
        internal static string Callback(string text, string redirect, string state)
        {
            Uri expected = Loopback(redirect), url;
            if (!Uri.TryCreate(text, UriKind.Absolute, out url) || url.Scheme != expected.Scheme
                || url.Host != expected.Host || url.Port != expected.Port || url.AbsolutePath != expected.AbsolutePath
                || url.UserInfo != "" || url.Fragment != "")
                throw new ClientV2Failure("INVALID_PROVIDER_CALLBACK");
            // Reject duplicate parameters explicitly instead of choosing one implicitly.
            Dictionary<string, string> query = Query(url);
            // State is checked before error, so a denial carrying the wrong state is rejected as
            // invalid, not treated as a cancel.
            if (Value(query, "state") != state) throw new ClientV2Failure("INVALID_PROVIDER_CALLBACK");
            if (Value(query, "error") == "access_denied") throw new OperationCanceledException();
            string code = Value(query, "code");
            // Any error other than access_denied is rejected, and so is a code over 4096 UTF-8
            // bytes.
            if (Value(query, "error") != null || string.IsNullOrEmpty(code)
                || Encoding.UTF8.GetByteCount(code) > 4096)
                throw new ClientV2Failure("INVALID_PROVIDER_CALLBACK");
            return code;
        }
        /// <summary>
        /// Apple web authorization URL: it must carry the issued state and nonce and a form_post callback
        /// on the service host.
        /// </summary>
        internal static Uri AppleUrl(string text, string state, string nonce)
        {
            Uri url;
            if (!Uri.TryCreate(text, UriKind.Absolute, out url) || url.Scheme != "https"
                || url.Host != "appleid.apple.com" || url.AbsolutePath != "/auth/authorize" || !url.IsDefaultPort
                || url.UserInfo != "" || url.Fragment != "")
                throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
            Dictionary<string, string> query = Query(url);
            Uri callback;
            // The callback must be https on the fixed service host at the default port, with
            // form_post delivery.
            if (Value(query, "state") != state || Value(query, "nonce") != nonce
                || Value(query, "response_type") != "code" || Value(query, "response_mode") != "form_post"
                || !Uri.TryCreate(Value(query, "redirect_uri"), UriKind.Absolute, out callback)
                || callback.Scheme != "https" || callback.Host != "zalrilio.example"
                || !callback.IsDefaultPort || callback.UserInfo != "" || callback.Fragment != "")
                throw new ClientV2Failure("INVALID_PROVIDER_RECEIPT");
            return url;
        }
    }
}
