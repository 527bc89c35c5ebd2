/*
 * Supports a proxy client in three areas: endpoint lists, connectivity probes and HTTP calls, and
 * sharing the local proxy core with a private IPv4 LAN. An endpoint list is accepted only after
 * its checksum and decryption succeed, and HTTP reads run under an overall deadline, a per-step
 * inactivity limit and a size cap. The invite request posts a form through that bounded reader and
 * validates the returned URL. For LAN sharing, LanNetwork decides which peers belong to an
 * interface's subnet. LanProxyConfig adds two loopback inbounds on free ports to the core's JSON
 * config, and LanCoreStartup launches that config, falling back to the unmodified one. LanTcpRelay
 * then accepts LAN peers and forwards each connection to the HTTP or SOCKS inbound chosen by its
 * first byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals
{
    internal sealed class VerifiedConnectionApiList
    {
        internal readonly List<string> Ips = new List<string>();
        internal readonly List<string> Domains = new List<string>();
        internal string Encrypted;

        /// <summary>
        /// The text must be a JSON object whose "api_list" is the encrypted blob and whose
        /// "checksum" is the hex SHA-256 of that blob's UTF-8 bytes, taken before decryption. It
        /// throws FormatException on a checksum mismatch, an empty blob, an empty decryption or no
        /// usable endpoint. Malformed JSON fails inside JObject.Parse.
        /// </summary>
        internal static VerifiedConnectionApiList Parse(string text, Func<string, string> decrypt,
            string finalFallback)
        {
            var outer = JObject.Parse(text);
            var blob = (string)outer["api_list"];
            // Normalises the expected digest so case and a "sha256:" prefix do not matter:
            // "SHA256:AB12..." becomes "ab12...".
            var expected = ((string)outer["checksum"] ?? "").ToLowerInvariant().Replace("sha256:", "");
            string actual;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                actual = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(blob ?? ""))).Replace("-", "").ToLowerInvariant();
            // A null blob is hashed as an empty string only so the comparison can run; the
            // IsNullOrWhiteSpace test still rejects it.
            if (string.IsNullOrWhiteSpace(blob) || actual != expected)
                throw new FormatException("API-list checksum mismatch");
            var json = decrypt(blob);
            if (string.IsNullOrWhiteSpace(json))
                throw new FormatException("API-list decrypt failed");
            var result = new VerifiedConnectionApiList { Encrypted = blob };
            Action<string> add = delegate(string raw)
            {
                Uri parsed; IPAddress ip; string endpoint; List<string> target;
                if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed) || (parsed.Scheme != "http" && parsed.Scheme != "https")
                    || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query)
                    || !string.IsNullOrEmpty(parsed.Fragment) || parsed.AbsolutePath != "/") return;
                target = IPAddress.TryParse(parsed.Host, out ip) ? result.Ips : result.Domains;
                endpoint = parsed.GetLeftPart(UriPartial.Authority);
                if (!target.Contains(endpoint)) target.Add(endpoint);
            };
            // The decrypted JSON is either an array of URL strings or an object whose property
            // names are hosts, optionally nested one level under "api_list".
            var parsedJson = JToken.Parse(json);
            var array = parsedJson as JArray;
            // Preserve IP-first rendezvous order. Zalrilio's fixed final fallback is last.
            if (array != null) foreach (var entry in array) add(entry.ToString());
            else
            {
                var obj = parsedJson as JObject; JObject inner;
                if (obj != null && (inner = obj["api_list"] as JObject) != null) obj = inner;
                if (obj != null) foreach (var pair in obj.Properties())
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(pair.Name, out ip))
                        add(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                            ? "http://[" + pair.Name + "]:3306" : "http://" + pair.Name + ":3306");
                    else add("https://" + pair.Name);
                }
            }
            // Tested before the fallback is appended, so a list whose only entry would be the
            // fallback is still rejected.
            if (result.Ips.Count == 0 && result.Domains.Count == 0) throw new FormatException("Empty API-list");
            // Remove then Add moves the fallback to the end without duplicating it, and appends it
            // even when absent. Remove matches the exact string, so the fallback must already be
            // in authority form to collapse a duplicate.
            result.Domains.Remove(finalFallback); result.Domains.Add(finalFallback);
            return result;
        }
    }

    // Only one test runs at a time. Cancellation supersedes the pending test
    // and discards its result.
    internal sealed class ForegroundNetworkCheck
    {
        /// <summary>
        /// generation is a ticket that every run and every Cancel increments; a run whose ticket no
        /// longer matches drops its outcome. pending is the current run's token source, kept so
        /// Cancel can signal it.
        /// </summary>
        int generation; CancellationTokenSource pending;
        internal bool Testing { get; private set; }
        /// <summary>
        /// A call made while a run is active returns at once rather than queueing. Any probe
        /// exception other than cancellation counts as failure, and cancellation ends the run
        /// without any callback.
        /// </summary>
        internal async Task RunAsync(Func<CancellationToken, Task<bool>> probe, Func<bool> isCurrent,
            Action testing, Action success, Action failure)
        {
            if (Testing) return;
            var ticket = ++generation;
            using (var cancellation = new CancellationTokenSource())
            {
                pending = cancellation; Testing = true;
                try
                {
                    testing();
                    bool succeeded;
                    try { succeeded = await probe(cancellation.Token); }
                    catch (OperationCanceledException) { return; }
                    catch { succeeded = false; }
                    // A stale ticket or isCurrent returning false drops the result with no
                    // callback.
                    if (ticket != generation || !isCurrent()) return;
                    // Cleared before the callback so that the success or failure handler can start
                    // another run.
                    Testing = false;
                    if (succeeded) success(); else failure();
                }
                finally
                {
                    // Only the run that still owns the ticket clears the shared state. After
                    // Cancel a newer run may already have started, and its Testing and pending
                    // must survive this older run's exit.
                    if (ticket == generation) { Testing = false; pending = null; }
                }
            }
        }
        internal void Cancel()
        {
            // Bumping the ticket first means the running probe's result is dropped even if the
            // probe ignores its token.
            generation++; Testing = false; if (pending != null) pending.Cancel(); pending = null;
        }
        internal static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            // Hours are not wrapped at 24 and negative spans clamp to zero, so 26 h 3 min 9 s
            // gives "26:03:09".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:00}:{1:00}:{2:00}", (long)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
        }
    }

    internal static class BoundedWebRequest
    {
        /// <summary>
        /// A deadlineMs of zero or less sets no overall deadline, and an inactivityMs of zero
        /// disables per-step limits. Caller cancellation surfaces as OperationCanceledException and
        /// an expired deadline or stalled step as TimeoutException. Text over maxCharacters throws
        /// InvalidDataException, and with requireSuccess a non-2xx reply throws WebException.
        /// </summary>
        internal static async Task<string> ReadAsync(WebRequest request, int deadlineMs,
            CancellationToken cancellation = default(CancellationToken), byte[] body = null,
            int inactivityMs = 0, int maxCharacters = int.MaxValue, bool requireSuccess = false)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                if (deadlineMs > 0) deadline.CancelAfter(deadlineMs);
                var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Aborting here and completing cancelled lets the WhenAny below return even when
                // the pending WebRequest call never observes the token.
                using (deadline.Token.Register(delegate { try { request.Abort(); } catch { } cancelled.TrySetResult(true); }))
                {
                    var operation = ReadCoreAsync(request, body, inactivityMs, maxCharacters,
                        requireSuccess, deadline.Token);
                    // Caller cancellation is checked before the TimeoutException is thrown, so a
                    // caller's cancel is never reported as a timeout.
                    if (await Task.WhenAny(operation, cancelled.Task).ConfigureAwait(false) != operation)
                    {
                        Observe(operation); cancellation.ThrowIfCancellationRequested(); throw new TimeoutException();
                    }
                    // Covers an operation that finished, often by faulting from the abort, just as
                    // the token fired; it is reported the same way as the branch above.
                    if (deadline.IsCancellationRequested) { Observe(operation); cancellation.ThrowIfCancellationRequested(); throw new TimeoutException(); }
                    return await operation.ConfigureAwait(false);
                }
            }
        }

        private static async Task<string> ReadCoreAsync(WebRequest request, byte[] body,
            int inactivityMs, int maxCharacters, bool requireSuccess, CancellationToken cancellation)
        {
            // The request stream is written and disposed before GetResponseAsync, and only when a
            // body is supplied.
            if (body != null)
                using (var output = await Stage(request.GetRequestStreamAsync(), request, inactivityMs, cancellation).ConfigureAwait(false))
                    await Stage(output.WriteAsync(body, 0, body.Length, cancellation), request, inactivityMs, cancellation).ConfigureAwait(false);
            // Closing the response on cancellation unblocks a read that is waiting for data.
            using (var response = await Stage(request.GetResponseAsync(), request, inactivityMs, cancellation).ConfigureAwait(false))
            using (var closeOnCancel = cancellation.Register(delegate { try { response.Close(); } catch { } }))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var http = response as HttpWebResponse;
                // The status is checked before any of the body is read.
                if (requireSuccess && (http == null || (int)http.StatusCode < 200 || (int)http.StatusCode >= 300))
                    throw new WebException("HTTP response rejected");
                var result = new StringBuilder(); var buffer = new char[4096]; int count;
                while ((count = await Stage(reader.ReadAsync(buffer, 0, buffer.Length), request, inactivityMs, cancellation).ConfigureAwait(false)) != 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The long cast keeps the sum from overflowing when maxCharacters is near
                    // int.MaxValue. The limit counts UTF-16 characters, not bytes.
                    if ((long)result.Length + count > maxCharacters) throw new InvalidDataException();
                    result.Append(buffer, 0, count);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Races each step against a fresh idleMs delay, so a slow but steady response is never cut
        /// off and only one stalled step is. The delay shares the token, so cancellation also wins
        /// the race and then throws OperationCanceledException instead of TimeoutException.
        /// </summary>
        private static async Task Stage(Task task, WebRequest request, int idleMs, CancellationToken token)
        {
            if (idleMs > 0 && await Task.WhenAny(task, Task.Delay(idleMs, token)).ConfigureAwait(false) != task)
            {
                request.Abort(); Observe(task); token.ThrowIfCancellationRequested(); throw new TimeoutException();
            }
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// The second await only takes the result, because the untyped Stage has already waited for
        /// completion or thrown.
        /// </summary>
        private static async Task<T> Stage<T>(Task<T> task, WebRequest request, int idleMs, CancellationToken token)
        { await Stage((Task)task, request, idleMs, token).ConfigureAwait(false); return await task.ConfigureAwait(false); }

        /// <summary>
        /// Reads the fault of an abandoned task so it is not raised later as an unobserved task
        /// exception; the continuation runs only for faulted tasks.
        /// </summary>
        private static void Observe(Task task)
        {
            task.ContinueWith(delegate(Task t) { var ignored = t.Exception; },
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    // get_admin_token request. The account credential goes in the POST body only.
    internal sealed class InviteTokenResult
    {
        /// <summary>
        /// Parse sets Url on success and Error otherwise.
        /// </summary>
        internal Uri Url { get; set; }
        internal string Error { get; set; }
    }

    internal static class InviteTokenClient
    {
        /// <summary>
        /// Throws ArgumentException when either value is null or empty, before any request is
        /// built.
        /// </summary>
        internal static FormUrlEncodedContent Form(string userId, string password)
        {
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
                throw new ArgumentException();
            return new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "get_admin_token"),
                    new KeyValuePair<string, string>("vpsid", userId),
                    new KeyValuePair<string, string>("cred", password)
                });
        }

        /// <summary>
        /// Any "ok" other than the integer 1 takes the error path, where a missing "err" gives an
        /// empty string and longer messages are cut to 500 characters. On success the URL must be
        /// absolute https with a host and no user info, or FormatException is thrown.
        /// </summary>
        internal static InviteTokenResult Parse(string body)
        {
            var json = JObject.Parse(body);
            if ((int?)json["ok"] != 1)
            {
                var err = ((string)json["err"] ?? "").Trim();
                return new InviteTokenResult
                    {
                        Error = err.Substring(0, Math.Min(err.Length, 500))
                    };
            }
            Uri url;
            if (!Uri.TryCreate((string)json["admin_url"], UriKind.Absolute, out url)
                || url.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(url.Host)
                || !string.IsNullOrEmpty(url.UserInfo))
                throw new FormatException();
            return new InviteTokenResult { Url = url };
        }

        /// <summary>
        /// The form is encoded to bytes first so ContentLength can be set before the stream is
        /// opened. The read allows 15 s per step, 20 s overall and 1,048,576 characters, and
        /// rejects non-2xx replies.
        /// </summary>
        internal static async Task<InviteTokenResult> FetchAsync(
            string userId, string password, System.Threading.CancellationToken token)
        {
            using (var form = Form(userId, password))
            {
                var req = (HttpWebRequest)WebRequest.Create(
                    "https://zalrilio.example/rs-ext/referral/api.php");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Accept = "application/json";
                var body = await form.ReadAsByteArrayAsync().ConfigureAwait(false);
                req.ContentLength = body.Length;
                // Redirects are not followed, so with requireSuccess a 3xx reply ends in
                // WebException.
                req.AllowAutoRedirect = false; req.Timeout = req.ReadWriteTimeout = 15000;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                return Parse(await BoundedWebRequest.ReadAsync(
                    req, 20000, token, body, 15000, 1048576, true).ConfigureAwait(false));
            }
        }
    }

    internal sealed class LanNetwork
    {
        internal IPAddress Address { get; private set; }
        internal IPAddress Mask { get; private set; }
        internal string InterfaceId { get; private set; }
        /// <summary>
        /// Joins interface id, address and mask, so a change to any of the three yields a different
        /// string.
        /// </summary>
        internal string Identity { get { return InterfaceId + "/" + Address + "/" + Mask; } }

        /// <summary>
        /// True only for the IPv4 ranges 10/8, 172.16/12 and 192.168/16; null and IPv6 give false.
        /// </summary>
        internal static bool PrivateIPv4(IPAddress address)
        {
            if (address == null || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;
            var b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        internal static LanNetwork Create(string id, IPAddress address, IPAddress mask)
        {
            if (!PrivateIPv4(address) || mask == null || mask.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;
            var value = Number(mask);
            var host = ~value;
            if (value == 0 || host < 3 || (host & (host + 1)) != 0) return null;
            var network = new LanNetwork { InterfaceId = id, Address = address, Mask = mask };
            return network.Contains(address) ? network : null;
        }

        internal bool Contains(IPAddress peer)
        {
            if (!PrivateIPv4(peer)) return false;
            var p = Number(peer); var a = Number(Address); var m = Number(Mask);
            var h = p & ~m; var broadcast = ~m;
            return (p & m) == (a & m) && h != 0 && h != broadcast;
        }

        private static uint Number(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
    }

    // Adds exactly one loopback HTTP and one loopback SOCKS inbound to the core
    // configuration without changing its outbounds. Inbound-specific routing, an
    // existing LAN tag, or a port collision is unsupported.
    internal sealed class LanCoreInbounds
    {
        internal int HttpPort { get; set; }
        internal int SocksPort { get; set; }
        internal string Config { get; set; }
    }

    internal static class LanProxyConfig
    {
        /// <summary>
        /// Works on a deep clone so the parsed original stays intact for the final comparison.
        /// Ports below 1 or two equal ports throw ArgumentException, and a missing or empty
        /// inbounds array throws FormatException.
        /// </summary>
        internal static LanCoreInbounds AddLoopbackInbounds(string json, int httpPort, int socksPort)
        {
            if (httpPort < 1 || socksPort < 1 || httpPort == socksPort) throw new ArgumentException();
            var original = JObject.Parse(json);
            var updated = (JObject)original.DeepClone();
            var inbounds = updated["inbounds"] as JArray;
            if (inbounds == null || inbounds.Count == 0) throw new FormatException();

            // With no routing section the null-conditional yields null and the rule check is
            // skipped.
            var routing = updated["routing"]?["rules"] as JArray;
            if (routing != null && routing.OfType<JObject>().Any(r => r["inboundTag"] != null))
                throw new NotSupportedException("inbound-specific routing");
            // The first http inbound is required, and it is also the source of the sniffing
            // settings copied below.
            var source = inbounds.OfType<JObject>().FirstOrDefault(i => (string)i["protocol"] == "http");
            if (source == null || inbounds.OfType<JObject>().Any(i =>
                (int?)i["port"] == httpPort || (int?)i["port"] == socksPort
                || ((string)i["tag"] ?? "").StartsWith("zalrilio-lan-", StringComparison.Ordinal)))
                throw new NotSupportedException("incompatible inlet");

            // http is appended before socks, so the last two entries are http then socks.
            foreach (var protocol in new[] { "http", "socks" })
            {
                var inlet = new JObject { ["listen"] = "127.0.0.1", ["port"] = protocol == "http" ? httpPort : socksPort,
                    ["protocol"] = protocol, ["tag"] = "zalrilio-lan-" + protocol,
                    ["settings"] = protocol == "socks" ? JObject.Parse(@"{""auth"":""noauth"",""udp"":false,""ip"":""127.0.0.1""}")
                        : new JObject { ["allowTransparent"] = false } };
                if (source["sniffing"] != null) inlet["sniffing"] = source["sniffing"].DeepClone();
                inbounds.Add(inlet);
            }
            // Verify the original is recovered once the two added inbounds are removed.
            var restoredJson = (JObject)updated.DeepClone();
            ((JArray)restoredJson["inbounds"]).RemoveAt(inbounds.Count - 1);
            ((JArray)restoredJson["inbounds"]).RemoveAt(inbounds.Count - 2);
            // inbounds.Count is the updated array's count, which removing from the clone does not
            // change. With three original inbounds it is five, so indices 4 and then 3 are
            // removed.
            if (!JToken.DeepEquals(original, restoredJson)) throw new System.InvalidOperationException();
            return new LanCoreInbounds { HttpPort = httpPort, SocksPort = socksPort, Config = updated.ToString() };
        }

        /// <summary>
        /// Holding both port-0 listeners open at once guarantees two distinct free ports. The
        /// finally stops them even on error so the core can bind those ports later.
        /// </summary>
        internal static LanCoreInbounds Prepare(string json)
        {
            var first = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            var second = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            try
            {
                first.Start(); second.Start();
                return AddLoopbackInbounds(json, ((System.Net.IPEndPoint)first.LocalEndpoint).Port,
                    ((System.Net.IPEndPoint)second.LocalEndpoint).Port);
            }
            finally { first.Stop(); second.Stop(); }
        }
    }

    internal sealed class LanCoreStartResult
    {
        /// <summary>
        /// Start sets exactly one of these two fields: Inbounds when the overlay is running, or
        /// Reason when the original config was launched.
        /// </summary>
        internal LanCoreInbounds Inbounds;
        internal string Reason;
    }

    internal static class LanCoreStartup
    {
        // An unsupported profile, or an engine that fails with the LAN overlay,
        // falls back to launching the original configuration once.
        internal static LanCoreStartResult Start(string original, Action<string> launch,
            Action stop, Func<bool> alive, Action settle)
        {
            LanCoreInbounds inbounds = null;
            string reason = null;
            try { inbounds = LanProxyConfig.Prepare(original); }
            catch { reason = "lan_proxy_policy_unsupported"; }
            if (inbounds != null)
            {
                try
                {
                    // Checking alive only after settle catches an engine that starts and then
                    // exits during the settling period.
                    launch(inbounds.Config); settle(); if (!alive()) throw new InvalidOperationException();
                    return new LanCoreStartResult { Inbounds = inbounds };
                }
                catch { stop(); reason = "lan_proxy_engine_unavailable"; }
            }
            launch(original);
            return new LanCoreStartResult { Reason = reason };
        }
    }

    // Relays accepted LAN peers into the local loopback inlets; the first byte
    // selects the SOCKS5 or the HTTP inlet.
    internal sealed class LanTcpRelay : IDisposable
    {
        /// <summary>
        /// Serves as both the listen backlog and the cap on live flows; connections beyond it are
        /// closed on accept.
        /// </summary>
        internal const int MaxFlows = 1024;
        private readonly TcpListener listener; private readonly int httpPort, socksPort;
        private readonly int setupMs, idleMs;
        private readonly Func<IPAddress, bool> acceptsPeer;
        private readonly Action failed;
        private readonly Action<int> countedBytes;
        /// <summary>
        /// Also the lock object guarding disposed and every change to the set.
        /// </summary>
        private readonly HashSet<Flow> flows = new HashSet<Flow>();
        private bool disposed;
        internal int FlowCount { get { lock (flows) return flows.Count; } }
        internal bool IsRunning { get { lock (flows) return !disposed; } }

        /// <summary>
        /// Starts listening and the accept loop at once. ExclusiveAddressUse is set before Start so
        /// no other socket can share the endpoint. setupMs limits the wait for the first reply data
        /// and idleMs the gap since the last data, and countedBytes receives byte counts for both
        /// directions.
        /// </summary>
        internal LanTcpRelay(IPAddress address, int port, int httpPort, int socksPort, Func<IPAddress, bool> acceptsPeer,
            Action failed, int setupMs = 15000, int idleMs = 300000, Action<int> countedBytes = null)
        {
            this.httpPort = httpPort; this.socksPort = socksPort; this.acceptsPeer = acceptsPeer;
            this.failed = failed; this.countedBytes = countedBytes;
            this.setupMs = setupMs; this.idleMs = idleMs;
            listener = new TcpListener(address, port);
            listener.Server.ExclusiveAddressUse = true;
            try { listener.Start(MaxFlows); } catch { listener.Stop(); throw; }
            AcceptAsync();
        }

        /// <summary>
        /// Gives the bound port, which is how a caller learns it after passing port 0.
        /// </summary>
        internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Loops until accepting throws. When that happens after Dispose, the stop caused it and
        /// nothing more is done. Otherwise the relay disposes itself and calls failed once.
        /// acceptsPeer runs while the lock is held.
        /// </summary>
        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    Flow flow;
                    lock (flows)
                    {
                        if (disposed || flows.Count >= MaxFlows || !acceptsPeer(((IPEndPoint)client.Client.RemoteEndPoint).Address)) { client.Close(); continue; }
                        flow = new Flow(client); flows.Add(flow);
                    }
                    // Not awaited, so accepting continues while flows run; RelayAsync handles its
                    // own errors and cleanup.
                    RelayAsync(flow);
                }
            }
            catch (Exception)
            {
                bool expected;
                lock (flows) expected = disposed;
                if (!expected) { Dispose(); failed(); }
            }
        }

        /// <summary>
        /// The watchdog ticks every min(1000, setupMs, idleMs) ms; with the defaults of 15000 and
        /// 300000 that is once a second. It disposes a flow with no upstream reply after 15 s or no
        /// traffic for 5 min, and closing both sockets makes pending reads fail so the relay ends.
        /// </summary>
        private async Task RelayAsync(Flow flow)
        {
            using (var watchdog = new System.Threading.Timer(delegate
            {
                var now = Stopwatch.GetTimestamp();
                if ((!flow.Established && Elapsed(flow.Started, now) >= setupMs)
                    || Elapsed(Interlocked.Read(ref flow.LastActivity), now) >= idleMs) flow.Dispose();
            }, null, Math.Min(1000, setupMs), Math.Min(1000, Math.Min(setupMs, idleMs))))
            {
                try
                {
                    var source = flow.Client.GetStream();
                    var first = new byte[1];
                    // A peer that closes before sending anything just ends the flow; the finally
                    // cleans up.
                    if (await source.ReadAsync(first, 0, 1).ConfigureAwait(false) != 1) return;
                    if (countedBytes != null) countedBytes(1);
                    // HTTP-method bytes are A-Z; 5 is the SOCKS5 discriminator.
                    if (first[0] != 5 && (first[0] < 65 || first[0] > 90)) return;
                    // The byte already read must be forwarded first, since the upstream inbound
                    // needs the complete stream.
                    await flow.Upstream.ConnectAsync(IPAddress.Loopback,
                        first[0] == 5 ? socksPort : httpPort).ConfigureAwait(false);
                    var target = flow.Upstream.GetStream();
                    await target.WriteAsync(first, 0, 1).ConfigureAwait(false);
                    Interlocked.Exchange(ref flow.LastActivity, Stopwatch.GetTimestamp());
                    // One pump per direction. A fault in either disposes the flow, which closes
                    // both sockets and ends the other pump too.
                    await Task.WhenAll(
                        Pump(source, target, flow.Upstream.Client, flow, false),
                        Pump(target, source, flow.Client.Client, flow, true)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    flow.Dispose();
                }
                finally
                {
                    flow.Dispose();
                    lock (flows) flows.Remove(flow);
                }
            }
        }

        /// <summary>
        /// response marks the upstream-to-peer direction, whose first data sets Established and
        /// whose sends loop until partial sends are complete. At end of stream only the
        /// destination's send side is shut down, so the reverse direction can keep flowing. Any
        /// error disposes the flow and rethrows.
        /// </summary>
        private async Task Pump(NetworkStream from, NetworkStream to, Socket destination, Flow flow, bool response)
        {
            try
            {
                var buffer = new byte[32768];
                int count;
                while ((count = await from.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    if (response) flow.Established = true;
                    Interlocked.Exchange(ref flow.LastActivity, Stopwatch.GetTimestamp());
                    if (response)
                    {
                        int offset = 0;
                        while (offset < count)
                        {
                            var sent = await destination.SendAsync(new ArraySegment<byte>(buffer, offset, count - offset),
                                SocketFlags.None).ConfigureAwait(false);
                            // A zero-byte send is treated as failure so the loop cannot spin
                            // without progress.
                            if (sent <= 0) throw new SocketException();
                            if (countedBytes != null) countedBytes(sent);
                            offset += sent;
                        }
                    }
                    else
                    {
                        if (countedBytes != null) countedBytes(count);
                        await to.WriteAsync(buffer, 0, count).ConfigureAwait(false);
                    }
                }
                try { destination.Shutdown(SocketShutdown.Send); } catch { }
            }
            catch { flow.Dispose(); throw; }
        }

        private static double Elapsed(long start, long end)
        {
            // Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, a
            // 25,000,000-tick gap gives 2500.
            return (end - start) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Idempotent. disposed is set under the lock before the listener stops, so the accept loop
        /// treats its resulting exception as expected and does not call failed. Each flow is
        /// removed later by its own RelayAsync finally.
        /// </summary>
        public void Dispose()
        {
            lock (flows)
            {
                if (disposed) return;
                disposed = true;
                listener.Stop();
                foreach (var flow in flows.ToArray()) flow.Dispose();
            }
        }

        /// <summary>
        /// Pairs a peer connection with an IPv4 upstream client created at construction. Dispose is
        /// called from the watchdog, both pumps, RelayAsync and the relay's Dispose.
        /// </summary>
        private sealed class Flow : IDisposable
        {
            internal readonly TcpClient Client;
            internal readonly TcpClient Upstream = new TcpClient(AddressFamily.InterNetwork);
            internal readonly long Started = Stopwatch.GetTimestamp();
            /// <summary>
            /// Read and written through Interlocked because the watchdog timer runs on another
            /// thread than the pumps.
            /// </summary>
            internal long LastActivity = Stopwatch.GetTimestamp();
            internal volatile bool Established;
            internal Flow(TcpClient client) { Client = client; }
            public void Dispose() { Client.Close(); Upstream.Close(); }
        }
    }

    // Display state of LAN sharing.
    internal sealed class LanProxySnapshot
    {
        /// <summary>
        /// Plain data with no behaviour here; SessionBytes is nullable so that an absent count can
        /// be told apart from zero.
        /// </summary>
        internal bool Enabled;
        internal string State;
        internal string Address;
        internal string Reason;
        internal string Firewall;
        internal int Port;
        internal bool CanEditPort;
        internal long? SessionBytes;
        internal object TrafficOwner;
        internal object TrafficSession;
        internal long TrafficRevision;
    }
}
