/*
 * Tracks one connection request from configuration to a running core and decides what the UI may
 * say about it. ConnectionAttemptPolicy holds one round's time budgets, the node ids already
 * started, the API endpoints that failed and the current attempt's cancellation token, all behind
 * one lock. ConnectionConfigurationPipeline asks for configuration through that policy and, on
 * network failure, uses ConnectionApiRecovery to race endpoints and refresh the list once per
 * round. ConnectionNodeSelection builds the selection query and checks the node the server
 * reports, and ConnectionCoreScheduler runs core start and stop one at a time under an owner id.
 * ConnectionPresentation keeps the confirmed node and shows it only while the request, account,
 * core owner and generation still match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals
{
    // Owns presentation only; it does not start, select, authorize or stop connections.
    sealed class ConnectionPresentation
    {
        /// <summary>
        /// Automatic selection rejects this id both from the response and as the requested id;
        /// manual selection accepts it.
        /// </summary>
        internal const int FreeServerId = 33333;
        int requestId;
        string serverName;
        int? actualServerId;
        string accountId;
        bool hasConfirmation;
        object coreOwner;
        long coreGeneration;
        internal bool IsAutomatic { get; private set; }
        /// <summary>
        /// Clears first, so any earlier core binding is dropped. A confirmation is recorded even
        /// when no usable node id results; actualServerId then stays null and the UI text falls
        /// back to the plain connected state. The response id must be a JSON integer or a
        /// digit-only string, because NumberStyles.None rejects signs and spaces: "42" gives 42,
        /// while "-1" or " 42" is rejected.
        /// </summary>
        internal void Confirm(int currentRequestId, int requestedServerId, bool automatic,
            JObject response, Func<int, string> nameByConfirmedId, string accountId = null)
        {
            Clear();
            requestId = currentRequestId; this.accountId = accountId; hasConfirmation = true;
            IsAutomatic = automatic;
            var actual = response?["selected_serverid"];
            int id = 0;
            bool isActual = actual != null
                && (actual.Type == JTokenType.Integer || actual.Type == JTokenType.String)
                && int.TryParse(actual.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out id)
                && id > 0 && (!IsAutomatic || id != FreeServerId);
            bool valid = isActual;
            // The requested id is used only when the key is missing entirely; a present but
            // rejected value leaves the node unknown rather than falling back.
            if (actual == null && requestedServerId > 0 && (!IsAutomatic || requestedServerId != FreeServerId))
            { id = requestedServerId; valid = true; }
            if (valid)
            {
                actualServerId = id;
                var name = response?["selected_server_name"];
                // A clean string name from the response wins; otherwise the callback's name for
                // the confirmed id is cleaned and used, and it may also end up null.
                serverName = CleanName(name?.Type == JTokenType.String ? (string)name : null)
                    ?? CleanName(nameByConfirmedId(id));
            }
        }
        /// <summary>
        /// Must follow Confirm for the same request and account. The first successful call records
        /// the core owner and generation; any mismatch or a stopped core clears the whole
        /// confirmation and returns false.
        /// </summary>
        internal bool BindActiveCore(int currentRequestId, string currentAccountId,
            object currentCoreOwner, long currentCoreGeneration, bool coreRunning)
        {
            if (!hasConfirmation || requestId != currentRequestId
                || !string.Equals(accountId, currentAccountId, StringComparison.Ordinal)
                || currentCoreOwner == null || currentCoreGeneration <= 0 || !coreRunning)
            { Clear(); return false; }
            // Once bound, the call only rechecks the recorded owner and generation, and
            // IsCurrentActiveCore clears on any difference.
            if (coreOwner != null)
                return IsCurrentActiveCore(currentRequestId, currentAccountId,
                    currentCoreOwner, currentCoreGeneration, coreRunning);
            coreOwner = currentCoreOwner; coreGeneration = currentCoreGeneration; return true;
        }
        internal bool IsAutomaticFor(int currentRequestId, string currentAccountId,
            object currentCoreOwner, long currentCoreGeneration, bool coreRunning)
        {
            return IsCurrentActiveCore(currentRequestId, currentAccountId,
                currentCoreOwner, currentCoreGeneration, coreRunning) && IsAutomatic;
        }
        internal string ActionText(int currentRequestId, string currentAccountId,
            object currentCoreOwner, long currentCoreGeneration, bool coreRunning)
        {
            // IsAutomatic is read before the liveness check because that check may call Clear,
            // which resets IsAutomatic to false.
            bool automatic = IsAutomatic;
            bool active = IsCurrentActiveCore(currentRequestId, currentAccountId,
                currentCoreOwner, currentCoreGeneration, coreRunning);
            // Manual confirmations always offer the disconnect text, whatever the core's state.
            if (!automatic) return UiText.Get("disconnect");
            if (!active)
                return UiText.Get("connected");
            return ConnectedText(currentRequestId, currentAccountId, currentCoreOwner,
                currentCoreGeneration, coreRunning);
        }
        internal string ConnectedText(int currentRequestId, string currentAccountId,
            object currentCoreOwner, long currentCoreGeneration, bool coreRunning)
        {
            var actual = ActualNodeText(currentRequestId, currentAccountId, currentCoreOwner,
                currentCoreGeneration, coreRunning);
            return actual == null ? UiText.Get("connected") : UiText.Format("connected_server", actual);
        }
        internal string ActualNodeText(int currentRequestId, string currentAccountId,
                object currentCoreOwner, long currentCoreGeneration, bool coreRunning)
        {
            // Returns the cleaned name marked left-to-right; without a name, it formats the
            // invariant-culture id, for example 42 as "42"; it returns null when not bound or when
            // no id was confirmed.
            return IsCurrentActiveCore(currentRequestId, currentAccountId,
                currentCoreOwner, currentCoreGeneration, coreRunning) && actualServerId != null
                ? serverName == null
                    ? UiText.Format("connected_node_id",
                        UiText.Ltr(actualServerId.Value.ToString(CultureInfo.InvariantCulture)))
                    : UiText.Ltr(serverName)
                : null;
        }
        internal int? ActualNodeId(int currentRequestId, string currentAccountId,
            object currentCoreOwner, long currentCoreGeneration, bool coreRunning)
        {
            return IsCurrentActiveCore(currentRequestId, currentAccountId,
                currentCoreOwner, currentCoreGeneration, coreRunning) ? actualServerId : null;
        }
        /// <summary>
        /// An unbound confirmation returns false without clearing, so Confirm's state survives
        /// until BindActiveCore runs. The owner is compared by reference.
        /// </summary>
        bool IsCurrentActiveCore(int currentRequestId, string currentAccountId, object currentCoreOwner,
            long currentCoreGeneration, bool coreRunning)
        {
            if (coreOwner == null) return false;
            if (!hasConfirmation || requestId != currentRequestId
                || !string.Equals(accountId, currentAccountId, StringComparison.Ordinal)
                || coreOwner != currentCoreOwner || coreGeneration != currentCoreGeneration || !coreRunning)
            { Clear(); return false; }
            return true;
        }
        internal void Clear()
        {
            requestId = 0; serverName = null; actualServerId = null; accountId = null;
            hasConfirmation = false; coreOwner = null; coreGeneration = 0; IsAutomatic = false;
        }
        /// <summary>
        /// Rejects blank names and any name that contains a control character; otherwise it trims,
        /// so "  Tokyo " becomes "Tokyo" and "A\nB" becomes null.
        /// </summary>
        static string CleanName(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) ? null : value.Trim();
        }
    }

    // Shared attempt state for grouped Automatic selection and emergency node fallback.
    sealed class ConnectionAttemptPolicy
    {
        /// <summary>
        /// Default budgets: each started node gets at most 15 s, and the whole round gets 30 s from
        /// construction.
        /// </summary>
        internal const int NodeBudgetMs = 15000, RoundBudgetMs = 30000;
        /// <summary>
        /// Guards every mutable field below; Monitor locks are reentrant, so members that call
        /// IsLive while holding it do not deadlock.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Node ids started in this round, whether they failed or not; a started id can never be
        /// started again and is sent as an exclusion.
        /// </summary>
        readonly HashSet<int> tried = new HashSet<int>();
        readonly HashSet<string> failedApis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool ossAttempted, attemptActive, nodeStarted, finished;
        Func<long> milliseconds;
        long started, attemptStarted;
        CancellationTokenSource attemptCancellation;
        int request, nodeBudget, roundBudget, actualNode;
        internal bool Automatic { get; }
        internal string Scope { get; }
        internal ConnectionAttemptPolicy(bool automatic, string scope, Func<long> clock = null,
            int nodeMilliseconds = NodeBudgetMs, int roundMilliseconds = RoundBudgetMs)
        {
            Automatic = automatic; Scope = scope;
            // The default clock turns Stopwatch ticks into milliseconds; an injected clock
            // replaces it completely.
            milliseconds = clock ?? (() => (long)(Stopwatch.GetTimestamp()
                * (1000.0 / Stopwatch.Frequency)));
            nodeBudget = nodeMilliseconds; roundBudget = roundMilliseconds;
            started = milliseconds();
        }
        internal int RoundRemainingMilliseconds
        { get { lock (gate) return RemainingRound(); } }
        /// <summary>
        /// With a 30000 ms budget and 12000 ms gone this returns 18000; once finished or overrun it
        /// returns 0.
        /// </summary>
        int RemainingRound() { return finished ? 0 : (int)Math.Max(0, roundBudget - (milliseconds() - started)); }
        /// <summary>
        /// Manual rounds allow attempts only until one node has been started; Automatic rounds may
        /// begin many. Any earlier attempt's token is cancelled, and the new token expires with the
        /// round.
        /// </summary>
        internal bool BeginAttempt(int requestId, int serverId)
        {
            lock (gate) if (finished || RemainingRound() <= 0 || serverId <= 0 || (!Automatic && tried.Count != 0)) return false;
                else
                {
                    attemptCancellation?.Cancel();
                    request = requestId; attemptActive = true; nodeStarted = false; actualNode = 0;
                    attemptCancellation = new CancellationTokenSource(RemainingRound()); return true;
                }
        }
        /// <summary>
        /// Only one node per attempt, never a node already tried, and at most 128 per round. The
        /// new token is set before the old one is cancelled, so work on the old token stops while
        /// Token(id) already hands out the node token.
        /// </summary>
        internal bool StartNode(int id, int selectedServerId)
        {
            lock (gate)
            {
                if (!IsLive(id) || nodeStarted || selectedServerId <= 0
                    || tried.Contains(selectedServerId) || tried.Count >= 128) return false;
                var previous = attemptCancellation;
                nodeStarted = true; actualNode = selectedServerId; attemptStarted = milliseconds(); tried.Add(selectedServerId);
                // For example, with 9000 ms left in the round the node gets 9000 ms, not 15000.
                attemptCancellation = new CancellationTokenSource(Math.Min(nodeBudget, RemainingRound()));
                previous?.Cancel(); return true;
            }
        }
        internal int ActualNode(int id) { lock (gate) return request == id && nodeStarted ? actualNode : 0; }
        internal bool OwnsAttempt(int id) { lock (gate) return !finished && attemptActive && request == id; }
        /// <summary>
        /// Before a node starts, only the round limits the time; after that, the node budget minus
        /// time since StartNode, capped by the round. A node started 10 s ago with 12 s left in the
        /// round gives min(12000, 5000) = 5000. Stale ids get 0.
        /// </summary>
        internal int RemainingMilliseconds(int id)
        {
            lock (gate) return !finished && attemptActive && request == id
                    ? (int)Math.Max(0, Math.Min(RemainingRound(), nodeStarted
                        ? nodeBudget - (milliseconds() - attemptStarted) : roundBudget)) : 0;
        }
        /// <summary>
        /// Stale or finished requests get an already-cancelled token, so any wait on it ends at
        /// once.
        /// </summary>
        internal CancellationToken Token(int id) { lock (gate) return !finished && attemptActive && id == request ? attemptCancellation.Token : new CancellationToken(true); }
        internal bool IsLive(int id) { return RemainingMilliseconds(id) > 0 && !Token(id).IsCancellationRequested; }
        /// <summary>
        /// Ends only the owning attempt and leaves the round open, so a later BeginAttempt can
        /// still run.
        /// </summary>
        internal bool EndAttempt(int id)
        {
            lock (gate) { if (!attemptActive || request != id) return false; attemptActive = false; attemptCancellation?.Cancel(); return true; }
        }
        /// <summary>
        /// Only a live attempt can complete the round; afterwards every budget reads 0 and no
        /// attempt can begin.
        /// </summary>
        internal bool Complete(int id) { lock (gate) { if (!IsLive(id)) return false; finished = true; attemptActive = false; attemptCancellation?.Cancel(); return true; } }
        internal void Cancel() { lock (gate) { finished = true; attemptActive = false; attemptCancellation?.Cancel(); } }
        internal void FailApi(string endpoint) { lock (gate) { if (!string.IsNullOrWhiteSpace(endpoint)) failedApis.Add(endpoint.TrimEnd('/')); } }
        internal bool ApiFailed(string endpoint) { lock (gate) return failedApis.Contains((endpoint ?? "").TrimEnd('/')); }
        /// <summary>
        /// Allows one list refresh per round, and only while the round has time left.
        /// </summary>
        internal bool BeginOssRecovery() { lock (gate) { if (finished || ossAttempted || RemainingRound() <= 0) return false; ossAttempted = true; return true; } }
        internal void AcceptNewApiList() { lock (gate) failedApis.Clear(); }
        /// <summary>
        /// Ascending and comma-separated, for example {7, 3} gives "3,7".
        /// </summary>
        internal string FailedNodeIds
        { get { lock (gate) return string.Join(",", tried.OrderBy(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture))); } }
        internal bool HasTried(int id) { lock (gate) return tried.Contains(id); }
        /// <summary>
        /// Waits at most the attempt's remaining time, or the stage limit if it is smaller: a 4000
        /// ms stage with 2500 ms left waits 2500 ms. If the token fires first, it throws
        /// OperationCanceledException; if only the delay ends, it throws TimeoutException. A result
        /// that arrives after the attempt stopped being live is also discarded as cancelled.
        /// </summary>
        internal async Task<T> AwaitAsync<T>(Task<T> operation, int id, int stageLimitMs = 0)
        {
            int remaining = RemainingMilliseconds(id);
            if (remaining <= 0) throw new OperationCanceledException();
            var token = Token(id);
            int stage = stageLimitMs > 0 ? Math.Min(stageLimitMs, remaining) : remaining;
            if (await Task.WhenAny(operation, Task.Delay(stage, token)).ConfigureAwait(false) != operation)
            { Observe(operation); token.ThrowIfCancellationRequested(); throw new TimeoutException(); }
            if (!IsLive(id)) { Observe(operation); throw new OperationCanceledException(); }
            return await operation.ConfigureAwait(false);
        }
        /// <summary>
        /// The delay is cut to the attempt's remaining time, and a wait that outlives the attempt
        /// throws instead of returning normally.
        /// </summary>
        internal async Task DelayAsync(int delayMs, int id)
        {
            var token = Token(id); token.ThrowIfCancellationRequested();
            await Task.Delay(Math.Min(delayMs, RemainingMilliseconds(id)), token);
            if (!IsLive(id)) throw new OperationCanceledException();
        }
        /// <summary>
        /// Reads the exception of a faulted task that is left behind so its failure counts as
        /// observed; completed and cancelled tasks are skipped.
        /// </summary>
        internal static void Observe(Task operation)
        {
            operation.ContinueWith(t => { var ignored = t.Exception; },
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
    // Serializes the manual core transaction and its synchronous teardown.
    sealed class ConnectionCoreScheduler
    {
        /// <summary>
        /// Admits one start or stop at a time, so teardown and startup never overlap.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Id of the transaction whose core is running; 0 means none is recorded.
        /// </summary>
        int owner;
        /// <summary>
        /// Order: check the request is current, stop whatever runs, claim ownership, check again,
        /// then start. Any failure after claiming stops the core and resets the owner, so true
        /// means the core started for this id. Start and stop run on pool threads.
        /// </summary>
        internal async Task<bool> StartAsync(int id, Func<bool> isCurrent,
            Func<bool> start, Action stop)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A stale request returns before stopping anything, so the running core keeps
                // going.
                if (!isCurrent()) return false;
                // Replacing an already running transaction first releases its owned core.
                await Task.Run(stop).ConfigureAwait(false); owner = id;
                if (!isCurrent()) { owner = 0; return false; }
                bool startedCore;
                try
                {
                    // The caller runs operational prerequisites; this transaction starts Core.
                    startedCore = await Task.Run(start).ConfigureAwait(false);
                }
                catch
                {
                    // Teardown happens before the start exception is rethrown to the caller.
                    await Task.Run(stop).ConfigureAwait(false); owner = 0; throw;
                }
                if (!startedCore || !isCurrent())
                { await Task.Run(stop).ConfigureAwait(false); owner = 0; return false; }
                return true;
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// A stale id cannot stop a newer owner's core; stopUnowned stops only when no owner is
        /// recorded.
        /// </summary>
        internal async Task StopAsync(int id, Action stop, bool stopUnowned = false)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try { if (owner == id || (stopUnowned && owner == 0)) { await Task.Run(stop).ConfigureAwait(false); owner = 0; } }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Thrown when endpoint recovery, including the one refresh, produces no working endpoint.
    /// </summary>
    sealed class ConnectionApiUnavailable : Exception
    {
        internal ConnectionApiUnavailable() : base("Connection API recovery exhausted") { }
    }
    // One request cannot wait behind another request's probe.
    static class ConnectionApiRecovery
    {
        /// <summary>
        /// IP candidates race first, then domains. Only if both fail while the round is live, and
        /// no refresh has yet run this round, does the refresh callback get up to 5 s. Both races
        /// then repeat with the failure list cleared. It returns null on no winner, a failed
        /// refresh or an expired round.
        /// </summary>
        internal static async Task<string> SelectAsync(ConnectionAttemptPolicy round, int id,
            Func<IEnumerable<string>> ips, Func<IEnumerable<string>> domains,
            Func<string, CancellationToken, Task<bool>> probe, Func<CancellationToken, Task<bool>> refreshFromOss)
        {
            var endpoint = await RaceAsync(round, id, ips(), probe)
                ?? await RaceAsync(round, id, domains(), probe);
            if (endpoint != null || !round.IsLive(id) || !round.BeginOssRecovery()) return endpoint;
            bool refreshed;
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(round.Token(id)))
            {
                // For example, with 3000 ms left the refresh is cut off at 3000 ms.
                stop.CancelAfter(Math.Min(5000, round.RemainingMilliseconds(id)));
                try { refreshed = await round.AwaitAsync(refreshFromOss(stop.Token), id, 5000); }
                catch (OperationCanceledException) { return null; }
                catch (TimeoutException) { return null; }
                finally { stop.Cancel(); }
            }
            if (!refreshed || !round.IsLive(id)) return null;
            // The refreshed list gives every endpoint a fresh chance.
            round.AcceptNewApiList();
            endpoint = await RaceAsync(round, id, ips(), probe)
                ?? await RaceAsync(round, id, domains(), probe);
            return endpoint;
        }
        /// <summary>
        /// Probes every candidate at once and returns the first that answers true. Blank, already
        /// failed and duplicate entries are dropped; Distinct here is case-sensitive, unlike the
        /// failure set. The whole race is limited to 4 s or the remaining time, and a probe that
        /// throws counts as a miss.
        /// </summary>
        static async Task<string> RaceAsync(ConnectionAttemptPolicy round, int id,
            IEnumerable<string> candidates, Func<string, CancellationToken, Task<bool>> probe)
        {
            if (!round.IsLive(id)) return null;
            var ordered = candidates.Where(x => !string.IsNullOrWhiteSpace(x) && !round.ApiFailed(x))
                .Distinct().ToList();
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(round.Token(id)))
            {
                stop.CancelAfter(Math.Min(4000, round.RemainingMilliseconds(id)));
                var jobs = ordered.Select(async endpoint =>
                {
                    try { return await probe(endpoint, stop.Token).ConfigureAwait(false) ? endpoint : null; }
                    catch { return null; }
                }).ToList();
                try
                {
                    while (jobs.Count != 0 && round.IsLive(id) && !stop.IsCancellationRequested)
                    {
                        // A 4000 ms stage timeout or a cancelled attempt ends the race through the
                        // catch blocks below, returning null.
                        var first = await round.AwaitAsync(Task.WhenAny(jobs), id, 4000);
                        jobs.Remove(first);
                        // The task is already complete, so this only reads its endpoint or null.
                        var endpoint = await first;
                        if (endpoint != null && round.IsLive(id) && !stop.IsCancellationRequested)
                            return endpoint;
                    }
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { }
                finally
                {
                    // Cancelling here stops probes that are still running once a winner is found
                    // or the race gives up.
                    stop.Cancel();
                    foreach (var job in jobs) ConnectionAttemptPolicy.Observe(job);
                }
            }
            return null;
        }
    }
    // One request owns one endpoint pipeline; old requests cannot borrow its fallback list.
    static class ConnectionConfigurationPipeline
    {
        /// <summary>
        /// Loops over endpoints until a valid configuration arrives. Each request is limited to the
        /// node budget or the round's remaining time. Timeouts, cancellations and errors that
        /// networkFailure accepts mark the endpoint failed and start recovery; other exceptions
        /// reach the caller. It ends with OperationCanceledException when the request is no longer
        /// current, and with ConnectionApiUnavailable when no endpoint is left.
        /// </summary>
        internal static async Task<string> RequestAsync(ConnectionAttemptPolicy round, int id,
            string currentApi, Func<bool> current, Func<string, CancellationToken, Task<string>> requestConfig,
            Func<string, bool> validReply, Func<Exception, bool> networkFailure,
            Func<IEnumerable<string>> ips, Func<IEnumerable<string>> domains,
            Func<string, CancellationToken, Task<bool>> probe, Func<CancellationToken, Task<bool>> refresh,
            Action<string> acceptWinner)
        {
            string api = currentApi;
            while (current() && round.IsLive(id))
            {
                try
                {
                    using (var requestStop = CancellationTokenSource.CreateLinkedTokenSource(round.Token(id)))
                    {
                        requestStop.CancelAfter(Math.Min(ConnectionAttemptPolicy.NodeBudgetMs,
                            round.RemainingMilliseconds(id)));
                        var configResult = await round.AwaitAsync(
                            requestConfig(api, requestStop.Token), id, ConnectionAttemptPolicy.NodeBudgetMs);
                        // A cancelled request must not advance the shared API endpoint.
                        if (!current() || !round.IsLive(id)) throw new OperationCanceledException();
                        if (validReply(configResult)) return configResult;
                        // Whether a malformed reply leads to recovery depends on what
                        // networkFailure returns for this exception.
                        throw new HttpRequestException("Malformed configuration response");
                    }
                }
                catch (Exception error)
                {
                    // Staleness is checked before anything else, so an obsolete request never
                    // marks the endpoint failed.
                    if (!current() || !round.IsLive(id)) throw new OperationCanceledException();
                    if (!(error is TimeoutException) && !(error is OperationCanceledException)
                        && !networkFailure(error)) throw;
                }
                // The failed endpoint is left out of the races until a refreshed list clears the
                // set.
                round.FailApi(api);
                api = await ConnectionApiRecovery.SelectAsync(round, id, ips, domains, probe, refresh);
                // A request obsoleted while API recovery was in flight must not adopt its winner.
                if (!current() || !round.IsLive(id)) throw new OperationCanceledException();
                if (api == null) throw new ConnectionApiUnavailable();
                // The winner is handed to the caller before the loop retries the configuration
                // request against it.
                acceptWinner(api);
            }
            throw new OperationCanceledException();
        }
    }
    // Only actual Core evidence proves node availability; configuration selection alone does not.
    static class ConnectionNodeSelection
    {
        /// <summary>
        /// The only scopes accepted for Automatic selection; the match is exact and case-sensitive.
        /// </summary>
        static readonly string[] Regions = { "asia", "europe", "north_america", "vip", "iplc" };

        /// <summary>
        /// Manual requests send only the auto-select flag. For Automatic, scope "asia" with tried
        /// {3, 7} adds "&amp;selection_region=asia&amp;exclude_serverids=3%2C7".
        /// </summary>
        internal static string Query(ConnectionAttemptPolicy round, bool automatic)
        {
            if (!automatic) return "&gps_auto_select=0";
            if (!Regions.Contains(round.Scope))
            {
                throw new ArgumentException("Unsupported automatic selection scope");
            }
            return "&gps_auto_select=0&server_selection_source=auto"
                + "&selection_region=" + Uri.EscapeDataString(round.Scope)
                + "&exclude_serverids=" + Uri.EscapeDataString(round.FailedNodeIds);
        }
        /// <summary>
        /// False when the server reports that candidates are exhausted. Manual mode uses the
        /// requested id if none is returned, and a returned id must equal the request. Automatic
        /// mode needs a returned positive id that is neither the excluded id nor one already tried.
        /// This parse uses default integer rules, so it is looser than the one in Confirm.
        /// </summary>
        internal static bool TryActual(JObject response, bool automatic, int requested,
            ConnectionAttemptPolicy round, out int actual)
        {
            actual = 0;
            string reason = (string)response["server_selection_reason"]
                ?? (string)response["selection_reason"];
            if (reason == "auto_candidates_exhausted") return false;
            var actualToken = response["selected_serverid"];
            if (actualToken == null && !automatic) actual = requested;
            else if (actualToken == null || !int.TryParse(
                actualToken.ToString(), out actual)) return false;
            return actual > 0 && (!automatic ? actual == requested
                : actual != ConnectionPresentation.FreeServerId && !round.HasTried(actual));
        }
    }
}
