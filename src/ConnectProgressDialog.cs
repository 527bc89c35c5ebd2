/*
 * A modal WPF window that runs one connect attempt as soon as it loads and reports the outcome
 * through its properties. ConnectAsync fills a ConnectionRecord step by step. It reads the server
 * address from the outbound config, picks a port with FreePort, points the config's HTTP inbound
 * at that port and starts the core. It then probes through the core with ProbeAsync, and only
 * after that points the system proxy at the port. Each awaited step goes through the round's
 * AwaitAsync with this request id. The finished and stale flags are shared with OnClosing and
 * CancelAsStale and decide whether the window may close.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;

namespace Renmenia
{
    /// <summary>
    /// Connects while the user waits: picks a local port, starts the core on it, checks Google
    /// through it and then sets the system proxy. Every wait ends with the attempt's budget, and
    /// each attempt goes into ConnectionHistory.
    /// </summary>
    internal sealed class ConnectProgressDialog : Window
    {
        /// <summary>
        /// The probe counts as passed only on status 204 No Content; any other status returns false
        /// at once rather than being retried.
        /// </summary>
        private const string ProbeUrl = "https://www.google.com/generate_204";
        private readonly V2RayProcess core;
        private readonly SysProxy proxy;
        private readonly string proxyIp, proxyRange, corePath, appDir, v2rayConfig;
        /// <summary>
        /// finished is set once ConnectAsync has recorded the attempt, and stale is set by
        /// CancelAsStale; either one lets OnClosing accept a close.
        /// </summary>
        private bool finished, stale;

        internal int RequestId { get; }
        internal bool Succeeded { get; private set; }
        internal bool RetryRequested { get; private set; }
        internal int ActivePort { get; private set; }
        internal ConfigV2RayJson UpdatedV2rayJson { get; private set; }

        internal ConnectProgressDialog(V2RayProcess core, SysProxy proxy, string proxyIp, string proxyRange,
            string corePath, string appDir, string v2rayConfig, int requestId)
        {
            this.core = core; this.proxy = proxy; this.proxyIp = proxyIp; this.proxyRange = proxyRange;
            this.corePath = corePath; this.appDir = appDir; this.v2rayConfig = v2rayConfig; RequestId = requestId;
            Title = Global.GetTitle();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = new TextBlock { Margin = new Thickness(24), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Text = (string)Application.Current.Resources["connecting"] + "\n" + Global.ServerLocation?.Location };
            // No close button: the attempt's budget ends the dialog.
            ModernWindow.Apply(this, false, true);
            // Showing the dialog is what begins the attempt, because ConnectAsync is started from
            // Loaded.
            Loaded += async delegate { await ConnectAsync(); };
        }

        /// <summary>
        /// Closes without a result; the request it served is no longer current.
        /// </summary>
        internal void CancelAsStale()
        {
            // Setting stale before Close lets OnClosing accept the close while the attempt still
            // runs. ConnectAsync then skips its feedback and its own Close, and skips the proxy
            // step if it has not reached it yet.
            stale = true;
            Succeeded = false;
            RetryRequested = false;
            Close();
        }

        private async Task ConnectAsync()
        {
            var clock = Stopwatch.StartNew();
            var record = new ConnectionRecord { StartTime = DateTime.Now, ServerName = Global.ServerLocation?.Location, RoutingEnabled = Global.user_routing_mode == 1 };
            // The round is read into a local once, so replacing Global.ConnectionRound later does
            // not change which round this attempt reports to.
            ConnectionAttemptPolicy round = Global.ConnectionRound;
            // message is the text shown if the next step fails, and each step sets it before
            // running. A failure before it is first set, while reading the config or picking the
            // port, shows no feedback.
            string message = null;
            try
            {
                record.ServerId = round.ActualNode(RequestId);
                // The server comes from the first outbound's first vnext entry; a missing part
                // leaves the address null and the port 0 instead of throwing.
                JToken server = JObject.Parse(v2rayConfig)["outbounds"]?.First?["settings"]?["vnext"]?.First;
                record.ServerAddr = (string)server?["address"];
                record.ServerPort = (int?)server?["port"] ?? 0;
                int port = FreePort();
                record.LocalPort = port;
                // PortOk is set only after FreePort returns, since FreePort throws when even a
                // system-picked port cannot be opened.
                record.PortOk = true;
                // The port is written into a fresh parse of v2rayConfig, and that copy stays in
                // UpdatedV2rayJson so the caller receives the config with the chosen port.
                UpdatedV2rayJson = new ConfigV2RayJson(v2rayConfig);
                string json = UpdatedV2rayJson.SetPortInMemory(port);
                message = (string)Application.Current.Resources["notice_download_v2ray"];
                // StartAsync gets a liveness check for this request, a callback that starts the
                // core with the rewritten json, and a callback that removes the proxy and kills
                // the core.
                record.XrayOk = await round.AwaitAsync(Global.ConnectionCore.StartAsync(RequestId, () => Global.IsLiveConnectRequest(RequestId),
                    () => core.StartV2ray(corePath, json), () => { proxy.RemoveProxy(); core.KillV2ray(); }), RequestId);
                if (!record.XrayOk) throw new InvalidOperationException("core did not start");
                message = UiText.Get("connect_err_google_unreachable");
                // The probe gets the round's token for this request, so its retry loop ends when
                // that token is cancelled.
                record.GoogleOk = await round.AwaitAsync(ProbeAsync(port, round.Token(RequestId)), RequestId);
                if (!record.GoogleOk) throw new InvalidOperationException("probe failed");
                // The request is checked again just before the system proxy changes, so an attempt
                // replaced during the probe leaves the proxy as it was.
                if (stale || !Global.IsLiveConnectRequest(RequestId)) throw new OperationCanceledException();
                if (proxyRange == "PAC") proxy.SetPacProxy("http://" + proxyIp + ":" + port + "/");
                else proxy.SetAllProxy(proxyIp + ":" + port);
                ActivePort = port;
                Succeeded = true;
            }
            catch (Exception ex)
            {
                record.FailReason = ex.GetType().Name + ": " + ex.Message;
                FileLogger.Log("VPN", "ConnectProgressDialog: attempt failed requestId=" + RequestId + " reason=" + record.FailReason);
                // An automatic round with time left moves on to its next server instead of
                // stopping here.
                RetryRequested = !stale && round != null && round.Automatic && round.RoundRemainingMilliseconds > 0;
                // Feedback appears only when the attempt will not retry, was not cancelled, has an
                // owner to attach to, and failed at a step that had set a message.
                if (!stale && !RetryRequested && !(ex is OperationCanceledException) && Owner != null && message != null)
                    ClientFeedbackOverlay.Show(Owner, message, null);
            }
            record.Succeeded = Succeeded;
            record.Duration = clock.Elapsed;
            // Success and failure alike add one record to the history.
            ConnectionHistory.Add(record);
            // This must come before Close, or OnClosing would cancel the close.
            finished = true;
            if (!stale) Close();
        }

        /// <summary>
        /// The port in V2RaySConfig.xml when it is free, otherwise one the system picks.
        /// </summary>
        private int FreePort()
        {
            // The preferred port comes from the app's settings file. An unparsable value leaves it
            // at 0, which already asks the system for a free port.
            var settings = new V2RaySconfig();
            settings.LoadFile(Path.Combine(appDir, "V2RaySConfig.xml"));
            int.TryParse(settings.ReadPort(), out int preferred);
            var probe = new TcpListener(IPAddress.Loopback, preferred);
            // Binding is the test. If the preferred port is taken, Start throws SocketException
            // and a listener on port 0 takes one from the system.
            try { probe.Start(); }
            catch (SocketException) { probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); }
            // The listener is only a check and is stopped before the port is returned, so the core
            // can bind that port itself.
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }

        /// <summary>
        /// The core needs a moment before it listens, so refused requests are repeated until the
        /// token ends the attempt.
        /// </summary>
        private async Task<bool> ProbeAsync(int port, CancellationToken token)
        {
            // Every request goes through the core's HTTP inbound at proxyIp and the chosen port.
            using (var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(proxyIp, port), UseProxy = true }))
            {
                // The loop ends only with a response, with the token's cancellation (GetAsync or
                // Task.Delay then throw), or with an exception other than HttpRequestException.
                while (true)
                {
                    try
                    {
                        using (HttpResponseMessage response = await client.GetAsync(ProbeUrl, token))
                            return response.StatusCode == HttpStatusCode.NoContent;
                    }
                    catch (HttpRequestException) { await Task.Delay(500, token); }
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Alt+F4 does not end a running attempt either.
            if (!finished && !stale) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
