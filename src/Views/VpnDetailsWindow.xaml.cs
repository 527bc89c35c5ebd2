/*
 * Shows the routing-mode switch and opens the LAN sharing window, reusing one LanProxyService.
 * While loaded, a one-second timer copies RoutingModeSettings into the switch. The updating flag
 * keeps those programmatic changes from being treated as user input in Routing_Changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Renmenia.Globals;

namespace Renmenia.Views
{
    public partial class VpnDetailsWindow
    {
        private readonly LanProxyService service;
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Set while RefreshRouting writes IsChecked, so the Changed handler it fires does not call
        /// SetEnabled again.
        /// </summary>
        private bool updating;
        internal VpnDetailsWindow(LanProxyService service)
        {
            InitializeComponent();
            this.service = service;
            timer.Tick += delegate { RefreshRouting(); };
            Loaded += delegate { RefreshRouting(); timer.Start(); };
            // The timer stops on Unloaded and restarts on the next Loaded.
            Unloaded += delegate { timer.Stop(); };
        }
        private void Sharing_Click(object sender, RoutedEventArgs e)
        {
            // Finds the window hosting this control so it can own the modal sharing dialog.
            var owner = Window.GetWindow(this);
            new LanProxyWindow(service) { Owner = owner }.ShowDialog();
        }

        private void RefreshRouting()
        {
            updating = true;
            RoutingCard.Visibility = Visibility.Visible;
            RoutingSwitch.ToolTip = GeoFileManager.ShouldShowRoutingToggle ? null : UiText.Get("native_share_loading");
            RoutingSwitch.IsEnabled = RoutingModeSettings.CanEdit;
            RoutingSwitch.IsChecked = RoutingModeSettings.Enabled;
            updating = false;
        }

        private void Routing_Changed(object sender, RoutedEventArgs e)
        {
            if (updating || !IsLoaded) return;
            RoutingModeSettings.SetEnabled(RoutingSwitch.IsChecked == true);
            // Refreshing after the change lets the switch show the value RoutingModeSettings
            // actually holds.
            RefreshRouting();
        }
    }
}
