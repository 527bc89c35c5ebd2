/*
 * Application startup and shutdown for a WPF client that drives an external xray proxy core.
 * OnStartup configures .NET networking, lets only one copy run through a named mutex, registers
 * global exception logging, and clears leftover core processes before WPF creates the startup
 * window. A second copy writes a Show value to the registry and exits at once without tearing
 * anything down. On exit, connections are disconnected and every process named xray or xray-win7
 * is killed. GetCoreProcesses is the single way the class finds those core processes.
 */
using Newtonsoft.Json;
using Microsoft.Win32;
using Renmenia.Globals;
using Renmenia.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Net.Http;

namespace Renmenia {
    public partial class App : Application {
        public const string appName = "Zalrilio 20.7.1";
        public const string appVersion = "20.7.1";

        /// <summary>
        /// Kept in a static field so the named mutex stays referenced, and owned by this process,
        /// for the whole run.
        /// </summary>
        private static Mutex instanceMutex;

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// The order matters: networking is set up first, the single-instance check runs before the
        /// rest of startup, and leftover cores are cleared before base.OnStartup creates the
        /// startup window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            FileLogger.Log("Startup", "S00 OnStartup entered");
            // === 启用 TLS 1.2 / TLS 1.3 ===
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            
            // 禁用 Expect-100 Continue
            System.Net.ServicePointManager.Expect100Continue = false;
            
            // 允许更多并发连接，避免连接池耗尽
            System.Net.ServicePointManager.DefaultConnectionLimit = 20;
            FileLogger.Log("Startup", "S01 ServicePointManager configured");
            
            // 生成一个Mutex互斥体
            Boolean createdNew;
            // The first process to create the mutex gets createdNew true and owns it. Any later
            // process using the same appName gets false.
            instanceMutex = new Mutex(true, App.appName, out createdNew);
            FileLogger.Log("Startup", string.Format("S02 Mutex acquired first={0}, appName={1}", createdNew, App.appName));
            // 当生成Mutex不为true的时候说明已有实例在运行
            if (!createdNew) {
                // --- 只允许单实例 ---
                FileLogger.Log("Startup", "S03 Existing instance detected; setting Show flag and shutting down");
                // Opened writable under the current user's hive. The Show value of 1 is the only
                // thing this copy leaves behind for the running copy.
                RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion", true);
                key.SetValue("Show", 1);
                // Ends at once: after Shutdown, OnExit would remove the system proxy and kill the
                // running instance's core.
                Environment.Exit(0);
            }


            // 启动日志
            FileLogger.Log("App", "=== Zalrilio v" + App.appVersion + " started ===");
            FileLogger.Log("App", "OS: " + Environment.OSVersion + ", CLR: " + Environment.Version + ", 64bit: " + Environment.Is64BitProcess);
            FileLogger.Log("Startup", "S04 LogDirectory=" + FileLogger.LogDirectory + ", CurrentDirectory=" + Environment.CurrentDirectory + ", BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory);

            // 注册全局异常处理
            this.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs ex) {
                FileLogger.Error("App", "DispatcherUnhandledException", ex.Exception);
                ex.Handled = true; // 防止崩溃退出
            };
            // This handler can only log. It does not stop the process from terminating, and it
            // also copes with thrown objects that are not Exception.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs ex) {
                Exception exObj = ex.ExceptionObject as Exception;
                if (exObj != null) FileLogger.Error("App", "UnhandledException", exObj);
                else FileLogger.Log("App", "UnhandledException (non-Exception): " + ex.ExceptionObject);
            };
            // Covers task exceptions that nobody awaited, which are otherwise reported only when
            // the task is finalized.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += delegate(object s, System.Threading.Tasks.UnobservedTaskExceptionEventArgs ex) {
                FileLogger.Error("App", "UnobservedTaskException", ex.Exception);
                ex.SetObserved(); // 防止 GC 触发崩溃
            };
            FileLogger.Log("Startup", "S05 Exception handlers registered");

            // 启动新进程前清理残留的 xray 进程（防止上一次意外退出后残留）
            FileLogger.Log("Startup", "S06 KillLeftoverXray begin");
            KillLeftoverXray();
            FileLogger.Log("Startup", "S07 KillLeftoverXray end");
            FileLogger.Log("Startup", "S08 initLanguage begin");
            initLanguage();
            FileLogger.Log("Startup", "S09 initLanguage end");
            FileLogger.Log("Startup", "S10 base.OnStartup begin; StartupUri should create SplashWindow");
            base.OnStartup(e);
            FileLogger.Log("Startup", "S11 base.OnStartup returned");
        }


        /// <summary>
        /// 启动新进程时，确保没有残留的 xray 进程存在。
        /// 如果有，先结束进程再继续启动。
        /// </summary>
        void KillLeftoverXray() {
            // With no matching process, startup continues at once without any dialog.
            Process[] procs = GetCoreProcesses();
            if (procs.Length == 0) return;

            bool ok = true;
            foreach (var p in procs) {
                try {
                    // Each process gets up to 3 seconds to exit. A timeout does not clear ok, but
                    // the recount below still catches a process that survived.
                    p.Kill();
                    p.WaitForExit(3000);
                } catch {
                    ok = false;
                }
            }

            // The user is asked only if a Kill threw or a core is still listed after the kill
            // loop.
            if (!ok || GetCoreProcesses().Length > 0) {
                var answer = MessageBox.Show(
                    "检测到上次残留的 xray-win7.exe/xray.exe 进程仍在运行，无法自动结束。\n\n请打开任务管理器（Ctrl+Shift+Esc），找到 xray-win7.exe 或 xray.exe 并结束它，然后点击[确定]。\n或点击[取消]退出程序。",
                    App.appName,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Exclamation);

                // Cancel ends with exit code 1. OK triggers a single recount: if any core remains,
                // an error is shown and the app exits. Otherwise startup goes on.
                if (answer == MessageBoxResult.Cancel) {
                    Environment.Exit(1);
                } else if (GetCoreProcesses().Length > 0) {
                    MessageBox.Show(
                        "xray-win7.exe/xray.exe 仍在运行，程序无法启动。请手动结束代理核心后重试。",
                        App.appName, MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(1);
                }
            }
        }



        /// <summary>
        /// Another copy or a core is already running: tells the user, then ends this copy.
        /// </summary>
        internal void RejectStartup(string reason) {
            FileLogger.Log("Startup", "Startup rejected reason=" + reason);
            new Views.AlreadyRunningDialog().ShowDialog();
            // Shutdown raises the Exit event, so OnExit still disconnects and kills any xray or
            // xray-win7 process, including ones this copy did not start.
            Shutdown();
        }

        /// <summary>
        /// 初始化语言
        /// </summary>
        public void initLanguage()
        {
            UiText.Initialize();
        }



        /// <summary>
        /// Runs on a normal shutdown but not after Environment.Exit, so the second-instance and
        /// leftover-core paths in OnStartup skip this cleanup.
        /// </summary>
        protected override void OnExit(ExitEventArgs e) {
            Console.WriteLine("Close App Event====Default");
            FileLogger.Log("App", "=== Application exiting ===");
            ManageConnection.WhenCloseDisconnect();
            // Kill does not wait for the process to end, and failures such as a process that
            // already exited are ignored. The one-second sleep below is the only wait.
            foreach (Process core in GetCoreProcesses()) {
                try { core.Kill(); } catch { }
            }
            // 给 xray 一点时间释放 listener 再退出
            Thread.Sleep(1000);
            base.OnExit(e);
        }

        /// <summary>
        /// Does the same disconnect, kill and wait as OnExit, but without logging and without
        /// calling the base class.
        /// </summary>
        private void Close_App(Object sender, ExitEventArgs e) {
            Console.WriteLine("Close App Event===Defined");
            ManageConnection.WhenCloseDisconnect();
            foreach (Process core in GetCoreProcesses()) {
                try { core.Kill(); } catch { }
            }
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Process names are matched without the .exe extension. The result is an empty array,
        /// never null, when no core is running.
        /// </summary>
        Process[] GetCoreProcesses() {
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(
                    Process.GetProcessesByName("xray-win7"),
                    Process.GetProcessesByName("xray")));
        }
    }
}
