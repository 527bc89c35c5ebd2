using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Renmenia.Globals;

namespace Renmenia.Views
{
    /// <summary>
    /// In-app browser for the server's pages (rating, network test). When the WebView2 runtime is
    /// missing and cannot be installed, or the view does not start in time, the page opens in the
    /// system browser instead.
    /// </summary>
    internal sealed class BrowserWindow : Window
    {
        private readonly WebView2 view = new WebView2();

        private BrowserWindow(string url, Window owner, string title)
        {
            Owner = owner;
            Title = title ?? Global.GetTitle();
            Width = 960;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = view;
            Closed += (s, e) => view.Dispose();
            Loaded += async (s, e) =>
            {
                try
                {
                    // The profile lives under LocalAppData: the program folder may not be writable.
                    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "WebView2");
                    var environment = await UiLoadDeadline.Run(CoreWebView2Environment.CreateAsync(null, data), "browser_environment");
                    await UiLoadDeadline.Run(view.EnsureCoreWebView2Async(environment), "browser_init");
                    // Without a given title the page's own title is shown.
                    if (title == null) view.CoreWebView2.DocumentTitleChanged += (o, a) => Title = view.CoreWebView2.DocumentTitle;
                    view.CoreWebView2.Navigate(url);
                }
                catch (Exception ex)
                {
                    FileLogger.Error("WebView", "Browser window failed; opening system browser", ex);
                    // A window the user closed while it loaded stays closed.
                    if (!IsVisible) return;
                    Close();
                    External(url);
                }
            };
        }

        internal static async void Open(string url, Window owner)
        {
            if (await WebView2RuntimeInstaller.EnsureInstalledAsync()) new BrowserWindow(url, owner, null).Show();
            else External(url);
        }

        internal static async void OpenModal(string url, Window owner, string title)
        {
            if (await WebView2RuntimeInstaller.EnsureInstalledAsync()) new BrowserWindow(url, owner, title).ShowDialog();
            else External(url);
        }

        private static void External(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { FileLogger.Error("WebView", "System browser failed", ex); }
        }
    }
}
