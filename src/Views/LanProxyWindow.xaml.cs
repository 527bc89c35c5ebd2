/*
 * Lets the user turn LAN proxy sharing on or off, view its status and address, change the port and
 * reset session traffic, all through a LanProxyService. Refresh reads service.Snapshot and the
 * current address and rewrites every field. It runs each second from the timer, on load, on
 * activation and after every user action, so the window reflects the service rather than keeping
 * its own state. Errors come back as localization keys and are shown in message boxes. The sharing
 * area is rebuilt as a NativeSharePane that wraps the original status panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Renmenia.Globals;

namespace Renmenia.Views
{
    public partial class LanProxyWindow
    {
        private readonly LanProxyService service;
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Owner, session and revision are saved by each Refresh and passed back to ResetTraffic,
        /// so a reset applies to the traffic figures that were last displayed.
        /// </summary>
        private object trafficOwner;
        private object trafficSession;
        private long trafficRevision;
        private NativeSharePane sharePane;
        internal LanProxyWindow(LanProxyService service)
        {
            InitializeComponent();
            this.service = service;
            // Runs in the constructor so sharePane exists before the Closed handler disposes it.
            InstallNativeSharing();
            timer.Tick += delegate { Refresh(); };
            Loaded += delegate { Refresh(); timer.Start(); };
            Activated += delegate { Refresh(); };
            // Stopping the timer on close keeps ticks from refreshing a closed window.
            Closed += delegate { timer.Stop(); sharePane.Dispose(); };
        }

        private void Refresh()
        {
            var address = service.CurrentAddress();
            var snapshot = service.Snapshot;
            SharingSwitch.IsChecked = snapshot.Enabled;
            // The snapshot state becomes the suffix of the status key, so each state needs a
            // matching "lan_proxy_" entry.
            StatusText.Text = UiText.Get("lan_proxy_" + snapshot.State);
            ReasonText.Text = snapshot.Reason == null ? "" : UiText.Get(snapshot.Reason);
            var port = snapshot.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // With no address, the not-connected text also appears in the HTTP and SOCKS examples,
            // because they read AddressText.Text.
            AddressText.Text = address ?? UiText.Get("lan_proxy_not_connected");
            PortText.Text = port;
            PortEditor.IsEnabled = snapshot.CanEditPort;
            trafficOwner = snapshot.TrafficOwner;
            trafficSession = snapshot.TrafficSession;
            trafficRevision = snapshot.TrafficRevision;
            // Reset is offered only when the session shows traffic above zero and the owner and
            // session to reset are known.
            ResetTrafficButton.IsEnabled = snapshot.SessionBytes.HasValue && snapshot.SessionBytes.Value > 0
                && trafficOwner != null && trafficSession != null;
            HttpExample.Text = UiText.Format("lan_proxy_example_http", UiText.Ltr(AddressText.Text), UiText.Ltr(port));
            SocksExample.Text = UiText.Format("lan_proxy_example_socks", UiText.Ltr(AddressText.Text), UiText.Ltr(port));
            // The literal "1082" in the localized firewall text is replaced with the port
            // currently configured.
            FirewallText.Text = UiText.Get(snapshot.Firewall).Replace("1082", UiText.Ltr(port));
            // Null or negative counts show as 0. Units are decimal: 1,500,000,000 bytes shows as
            // 1.50 GB, and 2,345,678 bytes shows as 2.35 MB.
            long bytes = Math.Max(0, snapshot.SessionBytes ?? 0);
            bool useGb = bytes >= 1000000000L;
            string value = (bytes / (useGb ? 1000000000m : 1000000m)).ToString("F2", System.Globalization.CultureInfo.CurrentCulture);
            TrafficText.Text = UiText.Format("lan_proxy_session_traffic", UiText.Ltr(value), useGb ? "GB" : "MB");
        }

        /// <summary>
        /// Opens the editor with the current port preselected, or shows an error when the service
        /// does not allow editing.
        /// </summary>
        private void PortRow_Click(object sender, RoutedEventArgs e)
        {
            var snapshot = service.Snapshot;
            if (!snapshot.CanEditPort) { PortError("lan_proxy_port_disconnect"); return; }
            PortInput.Text = snapshot.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            PortEditor.Visibility = Visibility.Visible;
            PortInput.Focus();
            PortInput.SelectAll();
        }

        private void SavePort_Click(object sender, RoutedEventArgs e)
        {
            // Checked again because the connection may have dropped since the editor opened.
            // TrySetPort returns null on success, otherwise a localization key for the error.
            if (!service.Snapshot.CanEditPort) { PortError("lan_proxy_port_disconnect"); return; }
            var error = service.TrySetPort(PortInput.Text);
            if (error != null) { PortError(error); return; }
            PortEditor.Visibility = Visibility.Collapsed;
            Refresh();
        }

        private void CancelPort_Click(object sender, RoutedEventArgs e)
        {
            PortEditor.Visibility = Visibility.Collapsed;
        }

        private void PortError(string key)
        {
            MessageBox.Show(this, UiText.Get(key), UiText.Get("lan_proxy_title"));
        }

        private void ResetTraffic_Click(object sender, RoutedEventArgs e)
        {
            // Acts only if the button is enabled in the last refreshed state; Refresh runs either
            // way.
            if (ResetTrafficButton.IsEnabled)
                service.ResetTraffic(trafficOwner, trafficSession, trafficRevision);
            Refresh();
        }

        private void Switch_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked has already toggled by the time the click arrives; if the user cancels the
            // warning, Refresh puts the switch back from the snapshot.
            bool enabled = SharingSwitch.IsChecked == true;
            if (enabled && MessageBox.Show(this, UiText.Get("lan_proxy_enable_warning"), UiText.Get("lan_proxy_title"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                Refresh();
                return;
            }
            // If the preference cannot be saved, a message is shown and the following Refresh
            // displays the state the service actually holds.
            try { service.SetEnabled(enabled); }
            catch { MessageBox.Show(this, UiText.Get("lan_proxy_preference_failed"), UiText.Get("lan_proxy_title")); }
            Refresh();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void InstallNativeSharing()
        {
            string username = Global.LoggedShowInUser ?? "";
            string legacyIdentity = Global.LoggedInUser;
            string legacyId = Global.LoggedUserId;
            // The XAML status panel is removed from SharingHost before it is handed to the pane,
            // because a WPF element can have only one parent.
            var statusPanel = SharingHost.Children[0];
            SharingHost.Children.Clear();
            // The callback tells the pane whether the same user is still logged in by comparing
            // the three values captured here.
            sharePane = new NativeSharePane(statusPanel, username, legacyId,
                () => Global.LoggedShowInUser == username && Global.LoggedInUser == legacyIdentity && Global.LoggedUserId == legacyId);
            SharingHost.Children.Add(sharePane);
        }
    }
}
