/*
 * Runs a relay on a discovered network address that is handed the local core's HTTP and SOCKS
 * ports, and starts it only while sharing is enabled, a VPN is connected in a supported mode, the
 * core is alive, a network is found and the firewall check is not blocked. A one-second timer and
 * network-change events drive Refresh, which rereads the persisted on/off flag, checks each
 * condition, probes the core's loopback ports and then creates or keeps the relay. The setters and
 * Refresh share state under one lock. Every Stop bumps a revision, so slow work done outside the
 * lock and callbacks from replaced relays are discarded. The flag persists in the file at
 * preferencePath and the port in a ".port" file next to it.
 */
using System;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Renmenia.Globals
{
    sealed class LanProxyService : IDisposable
    {
        internal const int DefaultPort = 1082;
        /// <summary>
        /// Guards all mutable state below except refreshing; Stop and every state change run with
        /// it held.
        /// </summary>
        readonly object gate = new object();
        readonly Func<LanNetwork> discover;
        readonly Func<string> firewall;
        readonly string preferencePath;
        readonly LanRelayFactory createRelay;
        readonly Timer timer;
        LanTcpRelay relay;
        LanNetwork network;
        LanCoreInbounds core;
        Func<bool> coreAlive;
        bool enabled;
        bool supportedMode = true;
        bool vpn;
        bool disposed;
        /// <summary>
        /// Set while a disable is applied in memory but not yet written; if SavePreference throws
        /// it stays set, and Refresh then ignores a stale "1" in the file until it reads "0".
        /// </summary>
        bool unsavedOptOut;
        Func<bool> fullyDisconnected;
        /// <summary>
        /// Bumped by every Stop and by enable or VPN changes; Refresh and listener callbacks
        /// compare it to discard work begun before a change.
        /// </summary>
        long revision;
        /// <summary>
        /// Counts SetCore calls that supply a liveness callback.
        /// </summary>
        long coreGeneration;
        /// <summary>
        /// Changes when the enabled flag, port or traffic counter change as a caller sees them;
        /// ResetTraffic and Refresh use it as an optimistic check.
        /// </summary>
        long controlRevision;
        int port = DefaultPort;
        SessionTraffic traffic = new SessionTraffic();
        string state = "disabled";
        string reason;
        string firewallState = "lan_proxy_firewall_unknown";
        string coreReason;
        internal long CoreGeneration { get { lock (gate) return coreGeneration; } }
        internal LanProxyService(Func<LanNetwork> discover,
            Func<string> firewall,
            string preferencePath,
            LanRelayFactory createRelay = null)
        {
            this.discover = discover;
            this.firewall = firewall;
            this.preferencePath = preferencePath;
            this.createRelay = createRelay ?? CreateRelay;
            // A failed read (null) counts as disabled here; a missing file is created as "1", so a
            // fresh install starts enabled.
            this.enabled = ReadEnabledPreference(out bool installedDefault) == true;
            if (installedDefault) controlRevision++;
            try
            {
                // A missing or unparsable port file leaves DefaultPort, and errors are swallowed.
                if (TryParsePort(File.ReadAllText(preferencePath + ".port"), out int saved)) port = saved;
            }
            catch { }
            state = enabled ? "waiting_vpn":"disabled";
            // The first tick comes after one second and then every second; other methods call
            // timer.Change(0, 1000) to force an immediate Refresh.
            timer = new Timer(_ => Refresh(), null, 1000, 1000);
            NetworkChange.NetworkAddressChanged += NetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        }
        internal LanProxySnapshot Snapshot
        {
            get
            {
                lock (gate)
                {
                    // A running state is rechecked on read, so if the relay stopped or the core
                    // died the snapshot reports failed instead of a stale running.
                    if (state == "running"
                        && (relay == null || !relay.IsRunning || !CoreAlive()))
                    {
                        Stop("failed", "lan_proxy_engine_unavailable");
                    }
                    // TrafficOwner, TrafficSession and TrafficRevision let a caller pass them back
                    // to ResetTraffic, which refuses if anything changed since this snapshot.
                    return new LanProxySnapshot {
                        Enabled = !disposed && enabled,
                        State = state,
                        Address = state == "running" ? network?.Address.ToString():null,
                        Reason = reason,
                        Firewall = firewallState,
                        Port = port,
                        CanEditPort = CanEditPort(),
                        SessionBytes = disposed ? (long?)null:traffic.Bytes,
                        TrafficOwner = disposed ? null:this,
                        TrafficSession = disposed ? null:traffic,
                        TrafficRevision = controlRevision };
                }
            }
        }
        internal void ConfigurePortEditing(Func<bool> isFullyDisconnected)
        {
            lock (gate) fullyDisconnected = isFullyDisconnected;
        }
        internal bool ResetTraffic(object expectedOwner,
                                   object expectedSession,
                                   long expectedRevision)
        {
            lock (gate)
            {
                // A new session, another reset, or a port or enable change since the snapshot
                // makes the call return false without clearing anything.
                if (disposed || expectedOwner != this
                    || expectedSession != traffic || expectedRevision != controlRevision)
                {
                    return false;
                }
                traffic.Reset();
                controlRevision++;
                return true;
            }
        }
        bool CanEditPort()
        {
            // Editing needs no VPN, no live core and a registered callback that reports full
            // disconnection; a throwing callback denies editing.
            try { return !disposed && !vpn && coreAlive?.Invoke() != true &&
                         fullyDisconnected != null && fullyDisconnected(); }
            catch { return false; }
        }
        /// <summary>
        /// Accepts ASCII digits only, so signs, spaces and empty text fail; checking against 65535
        /// after each digit stops overflow on long input. For "08080" the value builds 0, 8, 80,
        /// 808, 8080 and succeeds, while "0" and "70000" fail.
        /// </summary>
        internal static bool TryParsePort(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if (c < '0' || c > '9') return false;
                else { value = value * 10 + c - '0'; if (value > 65535) return false; }
            return value > 0;
        }
        internal string TrySetPort(string text)
        {
            lock (gate)
            {
                // Ports only change while disconnected, and a relay exists only while a VPN is
                // connected, so the new port is used when Refresh next creates a relay.
                if (!CanEditPort()) return "lan_proxy_port_disconnect";
                if (!TryParsePort(text, out int value)) return "lan_proxy_port_invalid";
                // Saving comes first so a failed write leaves the in-memory port unchanged.
                try { SavePreference(preferencePath + ".port", value.ToString(CultureInfo.InvariantCulture)); }
                catch { return "lan_proxy_port_save_failed"; }
                if (port != value) controlRevision++;
                port = value;
                return null;
            }
        }
        internal string CurrentAddress()
        {
            // discover runs outside the lock because it may be slow, so the disposed check and the
            // relay check take separate lock sections.
            lock (gate) { if (disposed) return null; }
            LanNetwork current = null;
            try { current = discover(); } catch { }
            lock (gate)
            {
                // If the network identity no longer matches the one the relay was built on, the
                // relay is stopped and Refresh is forced to rebuild it; the discovered address is
                // returned either way.
                if (!disposed && relay != null && current?.Identity != network?.Identity)
                {
                    Stop(enabled && vpn ? "waiting_network":enabled ? "waiting_vpn":"disabled");
                    timer.Change(0, 1000);
                }
            }
            return current?.Address.ToString();
        }
        /// <summary>
        /// Writes a sibling ".new" file and then swaps it in with File.Replace or File.Move, so
        /// readers never see a partial write; exceptions reach the caller.
        /// </summary>
        static void SavePreference(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string next = path + ".new";
            File.WriteAllText(next, value);
            if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
        }
        /// <summary>
        /// Returns true only when the trimmed file text is "1", null when an existing file cannot
        /// be read, and false when the file can be neither created nor reread.
        /// </summary>
        bool? ReadEnabledPreference(out bool installedDefault)
        {
            installedDefault = false;
            try { return File.ReadAllText(preferencePath).Trim() == "1"; }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch { return null; }
            // For a missing file or folder, the file is created holding the default "1"; CreateNew
            // fails if another writer created it first, and the catch then rereads what that
            // writer left.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(preferencePath)));
                using (FileStream f = new FileStream(preferencePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    f.WriteByte((byte)'1');
                    f.Flush();
                }
                installedDefault = true;
                return true;
            }
            catch
            {
                try { return File.ReadAllText(preferencePath).Trim() == "1"; }
                catch { return false; }
            }
        }
        /// <summary>
        /// Disabling is applied before the save, with unsavedOptOut set, so sharing stops even when
        /// the write throws; enabling takes effect only after a successful save, and in both cases
        /// the exception reaches the caller.
        /// </summary>
        internal void SetEnabled(bool value)
        {
            lock (gate)
            {
                if (disposed) return;
                bool previous = enabled;
                if (!value)
                {
                    if (previous) controlRevision++;
                    enabled = false;
                    unsavedOptOut = true;
                    Stop("disabled");
                }
                SavePreference(preferencePath, value ? "1":"0");
                unsavedOptOut = false;
                // A repeated enable still rewrites the file but changes nothing else.
                if (previous == value) return;
                enabled = value;
                if (enabled)
                {
                    controlRevision++;
                    // Re-enabling starts a fresh byte counter.
                    traffic = new SessionTraffic();
                }
                revision++;
                if (!enabled) Stop("disabled"); else state = vpn ? "starting":"waiting_vpn";
                timer.Change(0, 1000);
            }
        }
        /// <summary>
        /// A connect transition starts a new traffic session. Each combination that cannot run
        /// stops the relay with its state, while a runnable one leaves the state for the forced
        /// Refresh to advance.
        /// </summary>
        internal void SetVpn(bool connected, bool xrayMode = true)
        {
            lock (gate)
            {
                if (disposed) return;
                if (vpn == connected && supportedMode == xrayMode) return;
                if (connected && !vpn) traffic = new SessionTraffic();
                vpn = connected;
                supportedMode = xrayMode;
                revision++;
                if (!enabled) Stop("disabled");
                else if (!vpn) Stop("waiting_vpn");
                else if (!supportedMode) Stop("failed", "lan_proxy_mode_unsupported");
                timer.Change(0, 1000);
            }
        }
        /// <summary>
        /// The old relay is stopped first because it was built for the previous core's ports. A
        /// null alive callback means no core, and unavailableReason is what Refresh reports while
        /// the core is missing or dead.
        /// </summary>
        internal void SetCore(LanCoreInbounds inbounds, Func<bool> alive, string unavailableReason = null)
        {
            lock (gate)
            {
                if (disposed) return;
                Stop(enabled ? (alive != null && vpn ? "starting":"waiting_vpn"):"disabled");
                if (alive != null)
                {
                    coreGeneration++;
                    traffic = new SessionTraffic();
                }
                core = inbounds;
                coreAlive = alive;
                coreReason = unavailableReason;
                timer.Change(0, 1000);
            }
        }
        /// <summary>
        /// An address or availability change may make the relay's address stale, so the relay is
        /// torn down and Refresh rediscovers at once.
        /// </summary>
        void NetworkChanged(object sender, EventArgs e)
        {
            lock (gate)
            {
                if (disposed) return;
                Stop(enabled && vpn ? "waiting_network":enabled ? "waiting_vpn":"disabled");
                timer.Change(0, 1000);
            }
        }
        void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) { NetworkChanged(sender, e); }
        /// <summary>
        /// Holds 1 while a Refresh runs, so overlapping timer ticks and forced refreshes return at
        /// once instead of waiting.
        /// </summary>
        int refreshing;
        internal void Refresh()
        {
            if (Interlocked.Exchange(ref refreshing, 1) != 0) return;
            try
            {
                long expected, listenerRevision;
                LanCoreInbounds target;
                long refreshRevision;
                bool installedDefault;
                bool? preference;
                LanNetwork candidate;
                string firewallResult;
                bool coreReady;
                lock (gate)
                {
                    if (disposed) return;
                    // Captured so that a caller's change during the unlocked file read below
                    // discards this pass.
                    refreshRevision = controlRevision;
                }
                preference = ReadEnabledPreference(out installedDefault);
                lock (gate)
                {
                    if (disposed) return;
                    // For example, SetEnabled(false) from an enabled state during the read bumps
                    // controlRevision, so a stale "1" read here is dropped instead of applied.
                    if (controlRevision != refreshRevision) return;
                    if (preference == false) unsavedOptOut = false;
                    // A failed read (null) changes nothing. While an opt-out is unsaved, a
                    // leftover "1" in the file cannot re-enable sharing. installedDefault means the
                    // file was just recreated with the default, which forces a fresh session.
                    if (preference.HasValue && (!unsavedOptOut || !preference.Value)
                        && (enabled != preference.Value || installedDefault))
                    {
                        // Applying a file change counts as a control change, and the Stop restarts
                        // the relay even when only installedDefault is set.
                        controlRevision++;
                        bool restored = !enabled && preference.Value;
                        enabled = preference.Value;
                        if (restored) traffic = new SessionTraffic();
                        Stop(enabled ? (vpn ? "starting":"waiting_vpn"):"disabled");
                    }
                    if (!enabled) { Stop("disabled"); return; }
                    if (!vpn) { Stop("waiting_vpn"); return; }
                    if (!supportedMode) { Stop("failed", "lan_proxy_mode_unsupported"); return; }
                    if (core == null || !CoreAlive()) { Stop("failed", coreReason ?? "lan_proxy_engine_unavailable"); return; }
                    // The work below runs unlocked, so revision and core are captured and the
                    // result is applied only if no Stop or setter ran in the meantime.
                    expected = revision;
                    target = core;
                }

                // These calls may block, since the loopback probes wait up to 250 ms each; an
                // exception from discover or firewall lands in the generic catch as engine
                // unavailable.
                candidate = discover();
                firewallResult = firewall();
                coreReady = candidate != null && LoopbackReady(target.HttpPort) && LoopbackReady(target.SocksPort);

                lock (gate)
                {
                    if (disposed || revision != expected) return;
                    if (candidate == null) { Stop("waiting_network"); return; }
                    if (!coreReady) { Stop("failed", "lan_proxy_engine_unavailable"); return; }
                    // The firewall result is stored only after the network and core checks pass.
                    firewallState = firewallResult;
                    if (firewallState == "lan_proxy_firewall_blocked")
                    {
                        Stop("failed", firewallState);
                        return;
                    }
                    // An existing relay on the same network identity is kept as it is.
                    if (relay != null && candidate.Identity == network?.Identity) return;
                    // Stop disposes any old relay and bumps revision, and listenerRevision is
                    // taken afterwards so that only this relay's failure callback matches.
                    Stop("starting");
                    network = candidate;
                    listenerRevision = revision;
                    // The relay adds its bytes to the session object that is current at creation.
                    SessionTraffic sessionTraffic = traffic;
                    // createRelay runs under the lock, and a SocketException from it is reported
                    // below as lan_proxy_port_unavailable.
                    relay = createRelay(candidate, port, target, () => ListenerFailed(listenerRevision), sessionTraffic.Add);
                    state = "running";
                }
            }
            catch (SocketException)
            {
                // Failures change state only while sharing is enabled and a VPN is connected.
                lock (gate) if (!disposed && enabled && vpn) Stop("failed", "lan_proxy_port_unavailable");
            }
            catch (Exception)
            {
                lock (gate) if (!disposed && enabled && vpn) Stop("failed", "lan_proxy_engine_unavailable");
            }
            finally
            {
                Volatile.Write(ref refreshing, 0);
            }
        }

        /// <summary>
        /// A missing or throwing liveness callback counts as dead.
        /// </summary>
        bool CoreAlive()
        {
            try { return coreAlive != null && coreAlive(); }
            catch { return false; }
        }

        static bool LoopbackReady(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    var connect = client.ConnectAsync(IPAddress.Loopback, port);
                    connect.ContinueWith(t => { var _ = t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    return connect.Wait(250) && client.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Default factory, which builds a LanTcpRelay from the discovered address, the configured
        /// port, both core ports, the network's Contains test, the failure callback and the byte
        /// counter.
        /// </summary>
        static LanTcpRelay CreateRelay(LanNetwork candidate, int port, LanCoreInbounds core, Action failed, Action<int> countedBytes)
        {
            return new LanTcpRelay(candidate.Address, port, core.HttpPort, core.SocksPort, candidate.Contains,
                failed, 15000, 300000, countedBytes);
        }
        /// <summary>
        /// Ignored once any Stop or setter has bumped revision since this relay was created, so a
        /// replaced relay cannot fail the current one.
        /// </summary>
        void ListenerFailed(long listenerRevision)
        {
            lock (gate)
                if (!disposed && revision == listenerRevision) Stop("failed", "lan_proxy_port_unavailable");
        }
        /// <summary>
        /// Callers hold gate. Bumping revision voids in-flight Refresh passes and listener
        /// callbacks, and passing no failure clears the previous reason.
        /// </summary>
        void Stop(string nextState, string failure = null)
        {
            revision++;
            relay?.Dispose();
            relay = null;
            network = null;
            state = nextState;
            reason = failure;
        }
        /// <summary>
        /// A second call returns at once. A tick already in progress sees disposed at its next lock
        /// and returns, and unsubscribing from the static NetworkChange events detaches the service
        /// from them.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                timer.Dispose();
                Stop("disabled");
                NetworkChange.NetworkAddressChanged -= NetworkChanged;
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            }
        }

        /// <summary>
        /// Byte counter shared with relay threads, so every access is atomic, and non-positive
        /// counts are ignored. Replacing the instance starts a new session, which ResetTraffic
        /// detects by reference.
        /// </summary>
        sealed class SessionTraffic
        {
            long bytes;
            internal long Bytes { get { return Interlocked.Read(ref bytes); } }
            internal void Add(int count) { if (count > 0) Interlocked.Add(ref bytes, count); }
            internal void Reset() { Interlocked.Exchange(ref bytes, 0); }
        }
    }
}
