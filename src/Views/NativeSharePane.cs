/*
 * Builds a three-tab sharing panel from the LAN content passed in, an account pane and an invite
 * pane, and makes the invite tab usable only once the account state allows it. The two panes are
 * wired to each other: a changed invite publishes or invalidates the public invite cache and then
 * forces account reauthentication, while account mutations ask the invite pane whether account
 * operations are safe. On Loaded the panel hooks the host window's activation to refresh invites
 * and starts a one-second identity check. It then initializes invite safety before starting the
 * account pane. Dispose runs once, and the closed flag stops load steps still in flight.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Renmenia.Globals;
using Renmenia.Globals.NativeInvite;

namespace Renmenia.Views
{
    internal sealed class NativeSharePane : DockPanel, IDisposable
    {
        private readonly WebsiteSharingPane account;
        private readonly NativeInvitePane invite;
        private readonly Func<bool> current;
        private readonly DispatcherTimer identityTimer =
            new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private bool closed;
        private Window host;

        /// <summary>
        /// The closed check matters because the handler is removed only in Dispose, so an
        /// activation already queued could still arrive.
        /// </summary>
        async void Foreground(object sender, EventArgs e) { if (!closed) await invite.RefreshVisibleAsync(); }

        internal NativeSharePane(UIElement lan, string username, string accountId, Func<bool> current)
        {
            this.current = current;
            account = new WebsiteSharingPane(username, accountId, current);
            // A null summary invalidates this account's cached public invite, and any other value
            // publishes it. Reauthentication is marshalled to the UI thread, and Unwrap makes the
            // await cover the async call itself rather than just its scheduling.
            invite = new NativeInvitePane(accountId, username, current,
                async summary =>
                {
                    if (summary == null) NativeInvitePublicCache.Invalidate(accountId, current);
                    else NativeInvitePublicCache.Publish(summary, current);
                    await Dispatcher.InvokeAsync(() => account.RequireReauthenticationAsync()).Task.Unwrap();
                },
                () => account.PrepareInviteChangeAsync());
            account.MutationSafe = () => invite.AccountOperationsSafe;
            var tabs = new TabControl { Style = (Style)FindResource("ShareTabs"), SelectedIndex = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            foreach (var it in new[] { Tab("lan", lan), Tab("account", account), Tab("invite", new Grid()) }) tabs.Items.Add(it);
            // This relies on Tab's layout, where the description is child 0 and the content is
            // child 1. It yields the empty Grid of the third tab, and reordering Tab's children
            // breaks this cast.
            var inviteGrid = (Grid)((DockPanel)((TabItem)tabs.Items[2]).Content).Children[1];
            var gate = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20), FontSize = 15 };
            inviteGrid.Children.Add(invite); inviteGrid.Children.Add(gate);
            // If the state is still null, the account is Busy and current() is true, the invite is
            // shown with actions disabled. A "member" role instead shows the gate with the
            // forbidden text.
            Action updateGate = () =>
            {
                bool child = (string)account.CurrentState?["role"] == "member";
                bool enabled = account.CurrentState != null && !child && current();
                gate.Text = UiText.Get(child ? "native_share_child_forbidden" : account.Failed ? "web_load_failed" : "native_share_loading");
                bool showGate = enabled || (!child && account.CurrentState == null && account.Busy && current());
                invite.ActionsAllowed = enabled;
                gate.Visibility = showGate ? Visibility.Collapsed : Visibility.Visible;
                invite.Visibility = showGate ? Visibility.Visible : Visibility.Collapsed;
                invite.SetActive(tabs.SelectedIndex == 2 && showGate);
            };
            account.StateRendered += (state, busy) => updateGate();
            tabs.SelectionChanged += (s, e) =>
            {
                // SelectionChanged bubbles up from nested selectors such as controls inside the
                // LAN content, so only the tab control's own changes count.
                if (e.Source != tabs) return;
                updateGate();
                // Switching to any non-LAN tab retries a failed account load, unless a load is
                // already running.
                if (tabs.SelectedIndex != 0 && account.Failed && !account.Busy) RefreshAccount();
            };
            Children.Add(tabs);
            identityTimer.Tick += (s, e) =>
            {
                // Once the identity is no longer current, the whole pane is torn down and
                // disabled, and that also stops this timer.
                if (!current()) { Dispose(); IsEnabled = false; return; }
                account.UpdateSafety();
            };
            Loaded += async (s, e) =>
            {
                if (closed) return;
                host = Window.GetWindow(this);
                // Removing the handler before adding it keeps repeated Loaded events from
                // subscribing twice.
                if (host != null) { host.Activated -= Foreground; host.Activated += Foreground; }
                identityTimer.Start();
                // Invite safety is set up before the account starts. Each await is followed by a
                // closed check because Dispose may have run meanwhile.
                await invite.InitializeAccountSafetyAsync();
                if (closed) return;
                await account.StartAsync();
                if (closed) return;
                account.UpdateSafety();
                updateGate();
            };
        }

        private async void RefreshAccount() => await account.Refresh(true);

        private static TabItem Tab(string key, UIElement content)
        {
            var root = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var description = new TextBlock { Text = UiText.Get("native_share_" + key + "_description"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(description, Dock.Top);
            root.Children.Add(description); root.Children.Add(content);
            var tab = new TabItem { Style = (Style)Application.Current.FindResource("ShareTab"), Header = UiText.Get("native_share_" + key), MinHeight = 36, Padding = new Thickness(12, 4, 12, 4), Content = root };
            return tab;
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so both the timer tick and the owner can call Dispose.
            if (closed) return;
            closed = true;
            if (host != null) host.Activated -= Foreground;
            identityTimer.Stop();
            invite.Dispose();
            account.Dispose();
        }
    }
}
