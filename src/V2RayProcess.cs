using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Renmenia.Globals;

namespace Renmenia
{
    /// <summary>
    /// The proxy core (xray). It reads its configuration from standard input, finds the geo files
    /// in GeoFileManager's folder, and its output goes to OutputDataReceivedEvent.
    /// </summary>
    internal sealed class V2RayProcess
    {
        private readonly object gate = new object();
        private Process core;
        private string corePath;

        internal LanProxyService Sharing { get; } = new LanProxyService(WindowsLanEnvironment.Discover, WindowsLanEnvironment.Firewall,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "lan-proxy.txt"));
        internal DesktopCoreTraffic Traffic { get; } = new DesktopCoreTraffic();
        internal event OutputDataReceivedEventHandler OutputDataReceivedEvent;

        internal bool IsRunning { get { lock (gate) return core != null && !core.HasExited; } }

        /// <summary>
        /// Adds the traffic counters and, where the config allows, the LAN sharing inbounds, then
        /// starts the core. Returns whether it is running.
        /// </summary>
        internal bool StartV2ray(string corePath, string json)
        {
            DesktopTrafficConfig plan = null;
            // An inbound whose port is a range string makes Prepare throw; the core then runs
            // without traffic counters.
            try { plan = DesktopTrafficConfig.Prepare(json); } catch { }
            this.corePath = corePath;
            LanCoreStartResult started = LanCoreStartup.Start(plan?.Json ?? json, Launch, KillV2ray, () => IsRunning, () => Thread.Sleep(500));
            Sharing.SetCore(started.Inbounds, () => IsRunning, started.Reason);
            Traffic.Bind(corePath, plan, () => IsRunning);
            return IsRunning;
        }

        private void Launch(string json)
        {
            var process = new Process { StartInfo = new ProcessStartInfo {
                FileName = corePath, Arguments = "run -c stdin:", WorkingDirectory = Path.GetDirectoryName(corePath),
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } };
            process.StartInfo.EnvironmentVariables["XRAY_LOCATION_ASSET"] = GeoFileManager.GeoDirectory;
            process.OutputDataReceived += Forward;
            process.ErrorDataReceived += Forward;
            process.Start();
            lock (gate) core = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            byte[] config = new UTF8Encoding(false).GetBytes(json);
            process.StandardInput.BaseStream.Write(config, 0, config.Length);
            process.StandardInput.Close();
        }

        private void Forward(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null) OutputDataReceivedEvent?.Invoke(e.Data);
        }

        internal void KillV2ray()
        {
            Process process;
            lock (gate) { process = core; core = null; }
            try { if (process != null && !process.HasExited) { process.Kill(); process.WaitForExit(1000); } } catch { }
            Traffic.Stop();
            Sharing.SetCore(null, null);
        }

        internal void ReloadV2ray(string json)
        {
            KillV2ray();
            StartV2ray(corePath, json);
        }
    }
}
