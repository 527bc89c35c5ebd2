using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;

namespace Renmenia.Views
{
    /// <summary>
    /// The help chat, carried by the support tickets: it shows the conversation of the newest
    /// ticket still open, oldest message first, with the support form under it to reply. With no
    /// open ticket the form starts a new one. Opening the chat marks the support replies read.
    /// </summary>
    internal sealed class ChatWindow : Window
    {
        private static ChatWindow current;
        internal static event Action<int> UnreadChanged;
        private readonly StackPanel feed = new StackPanel { Margin = new Thickness(18, 12, 18, 0) };
        private readonly ContentControl form = new ContentControl();

        private ChatWindow()
        {
            Title = UiText.Get("chat_title");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var panel = new StackPanel();
            panel.Children.Add(feed);
            panel.Children.Add(form);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            ModernWindow.Apply(this, true, false);
            Closed += (s, e) => current = null;
            Load();
        }

        internal static void Open()
        {
            // Tickets need an account session; without one the support link opens in the browser.
            if (Global.AuthenticatedGuest || !ClientV2Session.Shared.State.HasCredentials)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Global.URL_SUPPORT) { UseShellExecute = true }); }
                catch (Exception ex) { FileLogger.Error("Support", "Support link failed", ex); }
                return;
            }
            if (current == null) { current = new ChatWindow(); current.Show(); }
            current.Activate();
        }

        /// <summary>
        /// Called after sign-in: refreshes the session token ahead of the first chat call, and the
        /// unread count with it.
        /// </summary>
        internal static async void WarmUpToken()
        {
            try { await TicketUnreadState.RefreshAsync(); }
            catch (Exception ex) { FileLogger.Error("Support", "Chat warm-up failed", ex); }
        }

        private async void Load()
        {
            feed.Children.Clear();
            form.Content = null;
            feed.Children.Add(new ClientEightDotLoading());
            try
            {
                JObject list = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "ticket_list", new JObject(), "GET");
                // Status 3 is closed and takes no replies. updated_utc is ISO 8601, so it sorts as text.
                string id = (string)((list["tickets"] as JArray) ?? new JArray()).Where(t => ((int?)t["status"] ?? 0) != 3)
                    .OrderByDescending(t => (string)t["updated_utc"]).FirstOrDefault()?["id"];
                feed.Children.Clear();
                if (id != null)
                {
                    JObject ticket = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "ticket_get", new JObject { ["ticket_id"] = id }, "GET");
                    long seen = 0;
                    foreach (JToken reply in ((ticket["replies"] as JArray) ?? new JArray()).OrderBy(r => (long?)r["id"] ?? 0))
                    {
                        bool mine = (string)reply["sender_type"] == "user";
                        feed.Children.Add(Bubble((string)reply["content"] ?? "", (string)reply["created_utc"], mine));
                        if ((string)reply["sender_type"] == "admin") seen = Math.Max(seen, (long?)reply["id"] ?? 0);
                    }
                    if (seen > 0) await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "ticket_mark_read", new JObject { ["ticket_id"] = id, ["reply_id"] = seen }, "POST");
                }
                form.Content = new FaultReportPane(null, false, id, Load);
                await TicketUnreadState.RefreshAsync();
                UnreadChanged?.Invoke(TicketUnreadState.Count);
            }
            catch (Exception error)
            {
                feed.Children.Clear();
                feed.Children.Add(new TextBlock { Text = UiText.Get("auth_tickets_load_failed"), TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 7, 0, 9) });
                if (error is ClientV2Failure failure && failure.RequiresLogin) Communication.HandleCredentialFailure(failure);
            }
        }

        /// <summary>
        /// One message: the user's on the right in blue, support's on the left in grey. The
        /// diagnostics the app appends to a report are left out, as on the ticket page.
        /// </summary>
        private static Border Bubble(string content, string created, bool mine)
        {
            int diagnostics = content.IndexOf("--- App diagnostics", StringComparison.Ordinal);
            if (diagnostics >= 0) content = content.Substring(0, diagnostics).Trim();
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
            text.Children.Add(new TextBlock { Text = DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime time) ? time.ToLocalTime().ToString("g") : created ?? "", FontSize = 11, Foreground = ClientUi.Secondary, Margin = new Thickness(0, 4, 0, 0) });
            return new Border
            {
                Child = text, MaxWidth = 440, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(12),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = new SolidColorBrush(mine ? Color.FromRgb(220, 239, 255) : Color.FromRgb(242, 242, 247))
            };
        }
    }

    /// <summary>
    /// Keeps the help button's badge current while the chat is closed. It rides on the main
    /// window's ticket_unread poll (TicketUnreadState) and passes each new count on.
    /// </summary>
    internal static class ChatPollManager
    {
        private static bool started;
        internal static event Action<int> UnreadChanged;

        internal static void StartIdlePoll()
        {
            if (started) return;
            started = true;
            TicketUnreadState.Changed += () => UnreadChanged?.Invoke(TicketUnreadState.Count);
            UnreadChanged?.Invoke(TicketUnreadState.Count);
        }
    }
}
