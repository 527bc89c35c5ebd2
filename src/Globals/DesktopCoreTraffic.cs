/*
 * Measures a proxy core's inbound traffic by rewriting its JSON config to expose a local
 * statistics API, then polling that API about once a second with a child process of the core
 * executable. DesktopTrafficConfig.Prepare or Build produce the rewritten config with the port and
 * inbound tags to watch, and return null when the config cannot be changed without losing
 * something. DesktopCoreTraffic.Bind starts a timer whose Poll runs the query, reads totals with
 * TryRead, turns them into rates through DesktopTrafficAccumulator and publishes snapshots through
 * Changed. A revision counter, raised by every Stop, tags each snapshot so work begun under an
 * earlier binding is dropped. DesktopTrafficFormatter turns snapshots into short text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals
{
    internal static class DesktopTrafficFormatter
    {
        /// <summary>
        /// Starts in MB and divides by 1024 until the value is under 1024 or the unit is EB, always
        /// printing two decimals with no space; negatives clamp to zero. For example 1572864 gives
        /// 1.50MB, 1073741824 gives 1.00GB, and a few hundred bytes give 0.00MB.
        /// </summary>
        internal static string Bytes(long bytes)
        {
            var units = new[] { "MB", "GB", "TB", "PB", "EB" };
            var value = Math.Max(0, bytes) / 1048576.0; var i = 0;
            for (; value >= 1024 && i < units.Length - 1; value /= 1024, i++) {}
            return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture) + units[i];
        }
        /// <summary>
        /// A dash stands for NaN, infinite or negative rates, which is how the accumulator marks a
        /// rate it could not compute. Values of 10 or more print as whole numbers and smaller ones
        /// with at most one decimal, so 1536 B/s gives 1.5KB/s and 12.4 KB/s gives 12KB/s.
        /// </summary>
        internal static string Rate(double bytesPerSecond)
        {
            if (double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond) || bytesPerSecond < 0) { return "—"; }
            var value = bytesPerSecond / 1024.0; var unit = "KB/s";
            // Switching at 1023.5 rather than 1024 keeps a value that would round to 1024 from
            // printing as 1024KB/s; 1023.6 KB/s becomes 0.9996 MB/s and prints as 1MB/s.
            if (value >= 1023.5) { value /= 1024.0; unit = "MB/s"; }
            if (value >= 1023.5) { value /= 1024.0; unit = "GB/s"; }
            // Only reachable in GB/s, because the smaller units switch up long before this size.
            if (value > 9999) { return "9999+" + unit; }
            return (value >= 10 ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) : Number(value)) + unit;
        }
        private static string Number(double value)
        {
            // The 0.# format drops a trailing zero, so 2.0 prints as 2 and 2.25 rounds to 2.3.
            return Math.Round(value, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);
        }
        internal static string TwoLines(DesktopTrafficSnapshot value)
        {
            // Upload rate and total share the first line and download rate takes the second; an
            // absent or unavailable snapshot shows dashes in all three places.
            if (value == null || !value.Available) { return "↑ — · Σ—\n↓ —"; }
            return "↑ " + Rate(value.UploadBytesPerSecond) + " · Σ" + Bytes(value.TotalBytes) +
                "\n↓ " + Rate(value.DownloadBytesPerSecond);
        }
    }
    internal sealed class DesktopTrafficAccumulator
    {
        /// <summary>
        /// Holds the previous cumulative counters and the stopwatch time they were read at;
        /// generation is stamped on every snapshot this instance returns.
        /// </summary>
        private readonly long generation; private long upload; private long download; private double previousSeconds; private bool sampled;
        internal DesktopTrafficAccumulator(long generation) { this.generation = generation; }
        /// <summary>
        /// Rates come from the difference to the previous sample only when one exists, time moved
        /// forward by at most 10 seconds and neither counter went down; otherwise they stay NaN
        /// while the totals are still reported. For example 1000 bytes up at 2.0 s followed by 3000
        /// at 3.0 s gives 2000 B/s.
        /// </summary>
        internal DesktopTrafficSnapshot Observe(long up, long down, double elapsedSeconds)
        {
            // Invalid input returns a missing snapshot without touching the stored sample, so the
            // next valid reading still compares against the last good one.
            if (up < 0 || down < 0 || double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0) { return DesktopTrafficSnapshot.Missing(generation); }
            double uploadRate = double.NaN, downloadRate = double.NaN;
            if (sampled && elapsedSeconds > previousSeconds && elapsedSeconds - previousSeconds <= 10 && up >= upload && down >= download)
            {
                var seconds = elapsedSeconds - previousSeconds; uploadRate = (up - upload) / seconds; downloadRate = (down - download) / seconds;
            }
            // The sample is stored even when no rate was computed, so a counter reset or a long
            // gap costs one rate and the following reading works again.
            upload = up; download = down; previousSeconds = elapsedSeconds; sampled = true;
            return new DesktopTrafficSnapshot(generation, up, down, uploadRate, downloadRate, true);
        }
    }
    internal sealed class DesktopTrafficConfig
    {
        internal string Json { get; private set; }
        internal int Port { get; private set; }
        internal string[] InboundTags { get; private set; }
        internal static DesktopTrafficConfig Prepare(string json)
        {
            // Binding a loopback listener to port 0 lets the system pick a free port; the listener
            // is released in finally so the core can use that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            try { probe.Start(); return Build(json, ((IPEndPoint)probe.LocalEndpoint).Port); }
            finally { probe.Stop(); }
        }
        internal static DesktopTrafficConfig Build(string json, int port)
        {
            if (port < 1 || port > 65535) { throw new ArgumentOutOfRangeException("port"); }
            var root = JObject.Parse(json);
            if (root["api"] != null && root["api"].Type != JTokenType.Null) { return null; }
            var clone = (JObject)root.DeepClone();
            var inbounds = clone["inbounds"] as JArray;
            if (inbounds == null || inbounds.Count == 0) { return null; }
            // A port given as a range or other text cannot be checked for a clash, so the config
            // is left unmonitored.
            if (inbounds.OfType<JObject>().Any(i => i["port"] != null && i["port"].Type == JTokenType.String && !int.TryParse((string)i["port"], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))) { return null; }
            if (inbounds.OfType<JObject>().Any(i => (int?)i["port"] == port)) { return null; }
            // Every inbound and outbound tag is collected, with a missing tag as the empty string,
            // so generated names below never match an existing one.
            var tags = new HashSet<string>(inbounds.OfType<JObject>().Select(i => (string)i["tag"] ?? ""), StringComparer.Ordinal);
            var outbounds = clone["outbounds"] as JArray; if (outbounds != null) { foreach (var o in outbounds.OfType<JObject>()) { tags.Add((string)o["tag"] ?? ""); } }
            var observed = new HashSet<string>(StringComparer.Ordinal); int replacement = 0;
            foreach (var inbound in inbounds.OfType<JObject>())
            {
                var tag = (string)inbound["tag"];
                if (string.IsNullOrEmpty(tag))
                {
                    // A rule that examines "" must retain its unnamed-stream semantics.
                    var rules = clone["routing"]?["rules"] as JArray;
                    if (rules != null && rules.OfType<JObject>().Any(r => { var named = r["inboundTag"] as JArray; return named != null && named.Any(t => (string)t == ""); })) { return null; }
                    // Tries zalrilio-traffic-user-0, then -1 and so on, skipping taken names;
                    // adding the result to the set gives the next unnamed inbound a different
                    // name.
                    do { tag = "zalrilio-traffic-user-" + replacement++; } while (tags.Contains(tag));
                    tags.Add(tag); inbound["tag"] = tag;
                }
                // Duplicate inbound tags collapse here, so each tag is counted once.
                observed.Add(tag);
            }
            // Only inbounds made entirely of non-object entries leave this empty.
            if (observed.Count == 0) { return null; }
            // stats, policy and policy.system may be absent or null, in which case empty objects
            // are created, but any other non-object value would be replaced, so the config is left
            // unmonitored instead.
            if (clone["stats"] != null && clone["stats"].Type != JTokenType.Null && !(clone["stats"] is JObject)) { return null; }
            if (clone["policy"] != null && clone["policy"].Type != JTokenType.Null && !(clone["policy"] is JObject)) { return null; }
            if (!(clone["stats"] is JObject)) { clone["stats"] = new JObject(); }
            var policy = clone["policy"] as JObject; if (policy == null) { policy = new JObject(); clone["policy"] = policy; }
            if (policy["system"] != null && policy["system"].Type != JTokenType.Null && !(policy["system"] is JObject)) { return null; }
            var system = policy["system"] as JObject; if (system == null) { system = new JObject(); policy["system"] = system; }
            system["statsInboundUplink"] = true; system["statsInboundDownlink"] = true;
            // The api tag gets -x appended until it differs from every inbound and outbound tag.
            var api = "zalrilio-private-traffic"; while (tags.Contains(api)) { api += "-x"; }
            clone["api"] = new JObject { ["tag"] = api, ["listen"] = "127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture), ["services"] = new JArray("StatsService") };
            return new DesktopTrafficConfig { Json = clone.ToString(Newtonsoft.Json.Formatting.None), Port = port, InboundTags = observed.ToArray() };
        }
        /// <summary>
        /// Sums the uplink and downlink counters of the given tags from statsquery JSON, whose stat
        /// array holds entries named inbound&gt;&gt;&gt;tag&gt;&gt;&gt;traffic&gt;&gt;&gt;uplink or
        /// downlink. Other names are skipped and an entry without value counts as zero, but an
        /// unparsable or negative value, a missing stat array or any exception fails the whole read
        /// with both outputs left at zero.
        /// </summary>
        internal static bool TryRead(string json, IEnumerable<string> inboundTags, out long upload, out long download)
        {
            upload = download = 0;
            try
            {
                var parsed = JObject.Parse(json); var stats = parsed["stat"] as JArray; if (stats == null) { return false; }
                var expected = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var tag in new HashSet<string>(inboundTags, StringComparer.Ordinal))
                {
                    // The flag records direction, true for uplink and false for downlink, and
                    // picks the sum each counter joins below.
                    expected["inbound>>>" + tag + ">>>traffic>>>uplink"] = true;
                    expected["inbound>>>" + tag + ">>>traffic>>>downlink"] = false;
                }
                // Counters with the same name are not additive; the highest
                // valid cumulative value wins.
                var logical = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (var item in stats.OfType<JObject>())
                {
                    var name = (string)item["name"]; if (name == null || !expected.ContainsKey(name)) { continue; }
                    long value = 0; if (item["value"] != null && !long.TryParse(item["value"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) { return false; }
                    if (value < 0) { return false; }
                    // For example two entries for the same uplink name holding 500 and 700 count
                    // as 700, not 1200.
                    long best; logical[name] = logical.TryGetValue(name, out best) ? Math.Max(best, value) : value;
                }
                // Counters of different tags add up, and Add saturates so very large totals cannot
                // wrap negative.
                foreach (var pair in logical) { if (expected[pair.Key]) { upload = Add(upload, pair.Value); } else { download = Add(download, pair.Value); } }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Saturating add for non-negative b: long.MaxValue minus 5, plus 10, gives long.MaxValue
        /// instead of overflowing.
        /// </summary>
        private static long Add(long a, long b) { return a <= long.MaxValue - b ? a + b : long.MaxValue; }
    }

    /// <summary>
    /// Every mutable field is guarded by gate; revision identifies the current binding, and each
    /// poll result is checked against it before it is stored or published.
    /// </summary>
    internal sealed class DesktopCoreTraffic : IDisposable
    {
        private readonly object gate = new object();
        private Timer timer; private Process query; private Func<bool> alive; private string executable; private DesktopTrafficConfig config;
        private DesktopTrafficAccumulator accumulator; private Stopwatch clock; private DesktopTrafficSnapshot snapshot = DesktopTrafficSnapshot.Missing(0);
        private long revision; private int polling; private bool disposed;
        internal event Action<DesktopTrafficSnapshot> Changed;
        internal long Generation { get { lock (gate) { return revision; } } }
        internal DesktopTrafficSnapshot Current { get { lock (gate) { return snapshot; } } }
        internal void Bind(string coreExecutable, DesktopTrafficConfig plan, Func<bool> processAlive)
        {
            // Stop runs first, so an earlier binding is torn down and revision has already moved
            // on; the new accumulator takes that revision as its generation. The timer first fires
            // after 100 ms and then every second. A null plan or a disposed instance leaves it
            // stopped.
            Stop(); lock (gate) { if (disposed || plan == null) { return; } executable = coreExecutable; config = plan; alive = processAlive; accumulator = new DesktopTrafficAccumulator(revision); clock = Stopwatch.StartNew(); timer = new Timer(_ => Poll(), null, 100, 1000); }
        }
        internal void Stop()
        {
            // Fields are swapped out under the lock and the timer and running query are cleaned up
            // afterwards, the query on a pool thread so Stop does not wait for it to exit. A
            // missing snapshot with the new revision is always published, even when nothing was
            // bound.
            Process pending; Timer t; DesktopTrafficSnapshot published; lock (gate) { revision++; config = null; alive = null; t = timer; timer = null; pending = query; query = null; snapshot = published = DesktopTrafficSnapshot.Missing(revision); }
            if (t != null) { t.Dispose(); }
            if (pending != null) { ThreadPool.QueueUserWorkItem(_ => KillOwnQuery(pending)); }
            Publish(published);
        }
        private void Poll()
        {
            // Timer callbacks can overlap while a query runs long; this flag lets only one poll
            // run at a time.
            if (Interlocked.CompareExchange(ref polling, 1, 0) != 0) { return; }
            long owner = 0; DesktopTrafficConfig plan = null; Func<bool> check = null; string core = null; DesktopTrafficAccumulator acc = null; Stopwatch time = null; Process process = null;
            // The finally block clears query only if it still holds this process, disposes the
            // process and releases the polling flag, including after early returns.
            try
            {
                // Copies the binding under the lock so the rest of the poll works on one
                // consistent set even if Stop or Bind runs meanwhile; owner records which revision
                // this poll serves.
                lock (gate) { if (disposed || config == null) { return; } owner = revision; plan = config; check = alive; core = executable; acc = accumulator; time = clock; }
                if (check == null || !check()) { SetMissing(owner); return; }
                process = new Process { StartInfo = new ProcessStartInfo {
                    FileName = core, Arguments = "api statsquery --server=127.0.0.1:" + plan.Port + " -timeout 1 -pattern inbound -reset=false",
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
                // Starting and recording the process under the lock means a Stop either comes
                // first and prevents the start, or finds the process in query and kills it.
                lock (gate) { if (disposed || owner != revision) { return; } process.Start(); query = process; }
                // Standard error is read too, though discarded, so a child writing to it does not
                // block on a full pipe.
                var output = process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
                // After 1400 ms without exit the query is killed and the snapshot marked missing.
                if (!process.WaitForExit(1400)) { KillOwnQuery(process); SetMissing(owner); return; }
                if (process.ExitCode != 0) { SetMissing(owner); return; }
                long up, down; if (!DesktopTrafficConfig.TryRead(output.GetAwaiter().GetResult(), plan.InboundTags, out up, out down)) { SetMissing(owner); return; }
                DesktopTrafficSnapshot fresh;
                lock (gate)
                {
                    // Revision, plan and core liveness are checked again because Stop, Bind or
                    // core exit may have happened while the query ran; a stale result is dropped
                    // without publishing.
                    if (disposed || owner != revision || !ReferenceEquals(plan, config) || check == null || !check()) { return; }
                    snapshot = fresh = acc.Observe(up, down, time.Elapsed.TotalSeconds);
                }
                Publish(fresh);
            }
            catch { SetMissing(owner); }
            finally { lock (gate) { if (ReferenceEquals(query, process)) { query = null; } } if (process != null) { process.Dispose(); } Interlocked.Exchange(ref polling, 0); }
        }
        private void SetMissing(long owner)
        {
            // Ignored when owner is an earlier revision, so a late failure from an old binding
            // cannot overwrite the current state.
            DesktopTrafficSnapshot missing; lock (gate) { if (owner != revision || disposed) { return; } snapshot = missing = DesktopTrafficSnapshot.Missing(owner); }
            Publish(missing);
        }
        /// <summary>
        /// Called outside the lock; exceptions from handlers are swallowed so they cannot break
        /// polling or Stop.
        /// </summary>
        private void Publish(DesktopTrafficSnapshot value) { try { var changed = Changed; if (changed != null) { changed(value); } } catch { } }
        private static void KillOwnQuery(Process process)
        {
            if (process == null) { return; }
            // Exceptions are ignored because the process may exit or be disposed between the check
            // and Kill.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1000); } } catch { }
        }
        /// <summary>
        /// Sets disposed once, so later Bind and Poll calls do nothing, then runs Stop to release
        /// the timer and any query.
        /// </summary>
        public void Dispose() { lock (gate) { if (disposed) { return; } disposed = true; } Stop(); }
    }
}
