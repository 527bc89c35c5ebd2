/*
 * Gathers Windows helpers for the app's startup and UI. It picks the first active, physical,
 * non-virtual Ethernet or Wi-Fi IPv4 network and summarizes firewall state. It races public
 * endpoints for the external IPv4 address and keeps a process-wide cache. It checks for the
 * WebView2 runtime and silently installs it from a bootstrapper beside the executable. It also
 * clips WPF elements to rounded corners and bounds awaited UI-loading tasks with a logged timeout.
 * Discover reads an adapter set refreshed in the background, so early calls can return null, and
 * GetCachedOrDefault only helps once FetchPublicIP or WarmUpPublicIP has stored a real result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Renmenia.Globals
{
    internal static class WindowsLanEnvironment
    {
        /// <summary>
        /// Holds physical adapter GUIDs without braces, compared case-insensitively. The background
        /// reader replaces the whole set and never changes a published one, so readers use the
        /// reference without locking.
        /// </summary>
        private static HashSet<string> physicalAdapters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A 0/1 flag, claimed by compare-exchange, that lets only one background read run at a
        /// time.
        /// </summary>
        private static int readingPhysicalAdapters;
        // Keep the normal path free of CIM roundtrips; refresh is deliberately coarse.
        private static long nextPhysicalRead;
        /// <summary>
        /// Walks adapters in ordinal Id order so the same adapter wins across calls. It returns the
        /// LanNetwork from the first preferred IPv4 address that LanNetwork.Create accepts, or null
        /// when none qualifies.
        /// </summary>
        internal static LanNetwork Discover()
        {
            HashSet<string> physical = PhysicalAdapters();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.Id, StringComparer.Ordinal))
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // NetworkInterface Ids carry braces, and trimming matches the brace-less CIM
                // GUIDs. Until the first background read publishes, the set is empty and every
                // adapter is skipped.
                if (!physical.Contains(nic.Id.Trim('{', '}'))) continue;
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                string identity = (nic.Name + " " + nic.Description).ToLowerInvariant();
                // A case-insensitive substring filter on name plus description. For example,
                // "Hyper-V Virtual Ethernet Adapter" contains "hyper-v" and is skipped even if CIM
                // marks it physical.
                string[] marker = { "vpn", "tap", "tun", "virtual", "hyper-v", "vmware", "loopback", "wwan", "cellular", "mobile", "rndis", "remote ndis" };
                if (marker.Any(identity.Contains)) continue;
                foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                {
                    // The Preferred state leaves out tentative, duplicate and deprecated
                    // addresses.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
                    { var value = LanNetwork.Create(nic.Id, ip.Address, ip.IPv4Mask); if (value != null) return value; }
                }
            }
            return null;
        }
        // CIM can stall; read it in the background and fail closed (no adapters)
        // until physical-adapter evidence is available.
        private static HashSet<string> PhysicalAdapters()
        {
            // Never waits. The time gate is checked first and the flag claimed second; a caller
            // that fails either just gets the current set, which may be stale or empty.
            if (Stopwatch.GetTimestamp() >= Interlocked.Read(ref nextPhysicalRead)
                && Interlocked.CompareExchange(ref readingPhysicalAdapters, 1, 0) == 0)
            {
                Task.Run(() =>
                {
                    // A failed read publishes an empty set, replacing any earlier adapters.
                    try { Volatile.Write(ref physicalAdapters, ReadPhysicalAdapters()); }
                    catch { Volatile.Write(ref physicalAdapters, new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
                    finally
                    {
                        // The next refresh is set one second after this read ends, on success or
                        // failure. It is written before the flag clears, so the next claimant sees
                        // the new deadline.
                        Interlocked.Exchange(ref nextPhysicalRead,
                            Stopwatch.GetTimestamp() + Stopwatch.Frequency);
                        Volatile.Write(ref readingPhysicalAdapters, 0);
                    }
                });
            }

            return Volatile.Read(ref physicalAdapters);
        }
        private static HashSet<string> ReadPhysicalAdapters()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows whose GUID is not a string fail the type test and are skipped.
            using (var query = new System.Management.ManagementObjectSearcher(
                "SELECT GUID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND NetEnabled = TRUE"))
            using (var rows = query.Get())
                foreach (System.Management.ManagementObject row in rows)
                    using (row)
                        if (row["GUID"] is string id) result.Add(id.Trim('{', '}'));
            return result;
        }
        /// <summary>
        /// Returns a key string: blocked when any active, enabled profile blocks all inbound
        /// traffic, review when an active profile is enabled but none blocks, and disabled when no
        /// active profile is enabled. Any missing ProgID or COM exception gives unknown.
        /// </summary>
        internal static string Firewall()
        {
            object manager = null;
            try
            {
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (type == null) return "lan_proxy_firewall_unknown";
                manager = Activator.CreateInstance(type);
                dynamic firewall = manager;
                int profiles = firewall.CurrentProfileTypes;
                bool enabledSeen = false;
                // Each value is one bit tested against the CurrentProfileTypes mask. For example,
                // a mask of 6 checks profiles 2 and 4 and skips 1.
                foreach (int profile in new[] { 1, 2, 4 })
                {
                    if ((profiles & profile) == 0) continue;
                    bool enabled = firewall.FirewallEnabled[profile];
                    if (!enabled) continue;
                    enabledSeen = true;
                    if ((bool)firewall.BlockAllInboundTraffic[profile])
                        return "lan_proxy_firewall_blocked";
                }
                return enabledSeen ? "lan_proxy_firewall_review" : "lan_proxy_firewall_disabled";
            }
            catch { return "lan_proxy_firewall_unknown"; }
            finally
            {
                // Releases the COM object on every exit path, including the early returns inside
                // the loop.
                if (manager != null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager);
            }
        }
    }
    public static class IPHelper
    {
        // 并发查询下列端点，首个返回合法 IPv4 的结果胜出；5秒总超时，线程安全缓存
        private static readonly string[] _endpoints = new[]
        {
            "https://ipecho.example/api/GetIP.ashx",
            "https://ip.3322.net/",
        };
        private static readonly System.Text.RegularExpressions.Regex _ipv4Regex =
            new System.Text.RegularExpressions.Regex(@"^(\d{1,3}\.){3}\d{1,3}$",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Guarded by _lock; null or empty means no successful fetch yet.
        /// </summary>
        private static string _cachedIP = null;
        private static readonly object _lock = new object();

        /// <summary>
        /// 并发查询 _endpoints 中的端点获取公网 IP，任一端点成功即返回；
        /// 所有端点均失败或超时则返回 "127.0.0.1"。整体最长等待 5 秒。
        /// </summary>
        public static string FetchPublicIP()
        {
            // The cache check and the later store are separate lock sections. Concurrent callers
            // on a cold cache therefore each query the endpoints, and the first one to store wins.
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cachedIP))
                    return _cachedIP;
            }

            string result       = null;
            object raceLock     = new object();
            bool   finished     = false;
            // Counts workers still running; the last to finish sets done, so the wait ends early
            // when every endpoint fails.
            int    remaining    = _endpoints.Length;

            using (var done = new ManualResetEventSlim(false))
            {
                foreach (var url in _endpoints)
                {
                    var localUrl = url;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            using (var wc = new WebClient())
                            {
                                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0";
                                string ip = wc.DownloadString(localUrl).Trim();

                                if (_ipv4Regex.IsMatch(ip))
                                {
                                    // finished under raceLock lets only the first valid answer set
                                    // result; later valid answers are dropped.
                                    lock (raceLock)
                                    {
                                        if (!finished)
                                        {
                                            finished = true;
                                            result   = ip;
                                            Console.WriteLine(
                                                "[IPHelper] 公网 IP 获取成功: {0} ← {1}", ip, localUrl);
                                            done.Set();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(
                                "[IPHelper] 端点失败: {0} — {1}", localUrl, ex.Message);
                        }
                        finally
                        {
                            if (Interlocked.Decrement(ref remaining) == 0)
                                done.Set();
                        }
                    });
                }

                // Returns on the first valid IP, when all workers have finished, or after five
                // seconds. Workers still in flight keep running on the pool.
                done.Wait(TimeSpan.FromSeconds(5));
            }

            string picked = result ?? "127.0.0.1";
            if (result == null)
                Console.WriteLine("[IPHelper] 所有端点失败，兜底使用 127.0.0.1");
            // The fallback is not cached, so a later call asks the endpoints again.
            if (result == null)
                return picked;

            // Only a real result gets here. The empty check keeps a value another concurrent call
            // already stored.
            lock (_lock)
            {
                if (string.IsNullOrEmpty(_cachedIP))
                    _cachedIP = picked;
            }

            return picked;
        }

        /// <summary>返回缓存 IP，无则返回 "127.0.0.1"（同步，不触发网络请求）。</summary>
        public static string GetCachedOrDefault()
        {
            lock (_lock)
            {
                return string.IsNullOrEmpty(_cachedIP) ? "127.0.0.1" : _cachedIP;
            }
        }

        /// <summary>
        /// 后台预热：非阻塞调用 FetchPublicIP，结果存入缓存。
        /// </summary>
        public static void WarmUpPublicIP()
        {
            Task.Run(() =>
            {
                try { FetchPublicIP(); }
                catch { /* 静默忽略预热异常 */ }
            });
        }

        /// <summary>清除缓存。</summary>
        public static void ClearCache()
        {
            lock (_lock)
            {
                _cachedIP = null;
            }
        }
    }
    /// <summary>WebView2 运行时引导器：检测运行时是否已安装，缺失时以管理员权限静默运行随程序附带的安装程序。
    /// Windows 8 及更早系统不安装，直接返回失败。</summary>
    internal static class WebView2RuntimeInstaller
    {
        private const string RuntimeClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string BootstrapperFileName = "MicrosoftEdgeWebview2Setup.exe";
        /// <summary>
        /// Checks the 64- and 32-bit views in both the machine and user hives; any non-empty "pv"
        /// value counts as installed.
        /// </summary>
        public static bool IsRuntimeInstalled()
        {
            return HasRuntime(RegistryHive.LocalMachine, RegistryView.Registry64)
                || HasRuntime(RegistryHive.LocalMachine, RegistryView.Registry32)
                || HasRuntime(RegistryHive.CurrentUser, RegistryView.Registry64)
                || HasRuntime(RegistryHive.CurrentUser, RegistryView.Registry32);
        }
        public static async Task<bool> EnsureInstalledAsync()
        {
            if (IsRuntimeInstalled()) return true;
            // Version numbers below 6.3 return false without running the installer.
            if (Environment.OSVersion.Version < new Version(6, 3))
            {
                FileLogger.Log("WebView", "Legacy Windows: runtime 109 required; browser fallback available");
                return false;
            }
            string installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BootstrapperFileName);
            if (!File.Exists(installerPath))
            {
                FileLogger.Log("UI", "WebView2 runtime missing and bootstrapper was not found: " + installerPath);
                return false;
            }
            try
            {
                FileLogger.Log("UI", "Starting WebView2 runtime bootstrapper: " + installerPath);
                // Waiting up to 120 s runs on the pool so the caller is not blocked, and
                // ConfigureAwait(true) resumes on the caller's context, such as the UI thread. If
                // elevation is declined, Process.Start throws and the catch returns false.
                await Task.Run(() =>
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo(installerPath, "/silent /install")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                    };
                    using (var process = System.Diagnostics.Process.Start(startInfo))
                    {
                        if (process != null)
                        {
                            if (!process.WaitForExit(120000))
                            {
                                FileLogger.Log("WebView", "Runtime installer exceeded 120s; leaving installer under user control");
                                // The installer is left running and not killed; the registry check
                                // below then decides the result.
                                return;
                            }
                            FileLogger.Log("UI", "WebView2 bootstrapper exit code: " + process.ExitCode);
                        }
                    }
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                FileLogger.Error("UI", "WebView2 runtime bootstrapper failed", ex);
                return false;
            }
            // The exit code is only logged; success is judged solely by the registry.
            bool installed = IsRuntimeInstalled();
            FileLogger.Log("UI", "WebView2 runtime installed after bootstrapper: " + installed);
            return installed;
        }
        /// <summary>
        /// A missing key gives null through ?. and so false; registry exceptions also give false.
        /// </summary>
        private static bool HasRuntime(RegistryHive hive, RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var clientKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + RuntimeClientGuid))
                    return !string.IsNullOrWhiteSpace(clientKey?.GetValue("pv") as string);
            }
            catch { return false; }
        }
    }
    public static class RoundClip
    {
        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.RegisterAttached("Radius", typeof(double), typeof(RoundClip),
                new PropertyMetadata(0.0, Changed));
        public static double GetRadius(DependencyObject item) { return (double)item.GetValue(RadiusProperty); }
        public static void SetRadius(DependencyObject item, double value) { item.SetValue(RadiusProperty, value); }
        /// <summary>
        /// Removing each handler before adding it keeps one subscription per element however often
        /// Radius changes. The handlers stay attached even after Radius returns to 0, which yields
        /// a square-cornered clip.
        /// </summary>
        private static void Changed(DependencyObject item, DependencyPropertyChangedEventArgs args)
        {
            var element = item as FrameworkElement;
            if (element == null) return;
            element.SizeChanged -= Resize; element.SizeChanged += Resize;
            element.Loaded -= Load; element.Loaded += Load;
            Update(element);
        }
        private static void Load(object sender, RoutedEventArgs e) { Update((FrameworkElement)sender); }
        private static void Resize(object sender, SizeChangedEventArgs e) { Update((FrameworkElement)sender); }
        private static void Update(FrameworkElement element)
        {
            // Zero size, before layout, is skipped, and Loaded or SizeChanged applies the clip
            // later. For example, a 200×100 element with Radius 8 gets a 200×100 clip with 8-unit
            // corners.
            if (element.ActualWidth > 0 && element.ActualHeight > 0)
                element.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0,0,element.ActualWidth,element.ActualHeight), GetRadius(element), GetRadius(element));
        }
    }
    internal static class UiLoadDeadline
    {
        /// <summary>
        /// Races the task against a delay of the given seconds, throwing TimeoutException(stage) if
        /// the delay wins; otherwise it returns the task's result or rethrows its exception.
        /// </summary>
        internal static async Task<T> Run<T>(Task<T> task, string stage, int seconds = 15)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            {
                // On timeout the task keeps running. This continuation reads its Exception so a
                // later fault is observed rather than left unobserved.
                task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                FileLogger.Log("WebView", stage + " timed_out elapsed_ms=" + watch.ElapsedMilliseconds);
                throw new TimeoutException(stage);
            }
            // Elapsed time is logged whether the task succeeded or threw.
            try { return await task; }
            finally { FileLogger.Log("WebView", stage + " elapsed_ms=" + watch.ElapsedMilliseconds); }
        }
        internal static async Task Run(Task task, string stage, int seconds = 15)
        {
            // Wraps the task in Complete to reuse the generic timeout path; its exceptions still
            // propagate.
            await Run(Complete(task), stage, seconds);
        }
        private static async Task<bool> Complete(Task task)
        {
            await task;
            return true;
        }
    }
}
