/*
 * Builds a scrolling account menu for a ProfileWindow and the account subpages it opens: change or
 * set password, signed-in devices, support tickets and account deletion. Each subpage follows the
 * same sequence. It shows a fresh panel through Page or ShowAccountContent, which bumps
 * generation, and captures that value as its epoch. It then shows a loading indicator, awaits a
 * call on the shared ClientV2Session, and drops the result if generation has moved on in the
 * meantime. Errors go to Feedback, which hands login failures to the credential handler and shows
 * an overlay for everything else. The ticket detail page also watches which support replies have
 * been on screen and reports the highest one as read. Sign-out, device revocation and deletion are
 * gated on the Connected status of the global list view model.
 */
using System.Linq;

namespace Renmenia.Views
{
    /// <summary>
    /// A ScrollViewer whose content is a three-row grid: the menu group on top, a stretching middle
    /// row, and a footer holding the sign-out and delete actions.
    /// </summary>
    sealed class AccountManagementPane : System.Windows.Controls.ScrollViewer
    {
        /// <summary>
        /// Hosts every subpage through ShowAccountContent and is the parent for confirmations and
        /// feedback overlays.
        /// </summary>
        readonly global::Renmenia.Views.ProfileWindow owner;
        /// <summary>
        /// When true, ShowTickets shows its page with no back action instead of going through Page,
        /// whose back action defaults to the account menu.
        /// </summary>
        readonly bool standaloneTickets;
        /// <summary>
        /// Top row of the root grid; created through Panel, so it carries the shared 18-unit
        /// margin.
        /// </summary>
        readonly System.Windows.Controls.StackPanel content = Panel();
        /// <summary>
        /// Label of the password row, kept so the Loaded handler can retitle it once auth_me
        /// answers.
        /// </summary>
        System.Windows.Controls.TextBlock passwordLabel;
        /// <summary>
        /// Page counter. It is incremented whenever a subpage is shown, and loaders compare their
        /// captured epoch against it. For example, if devices is opened (1) and then tickets (2)
        /// before the devices call returns, the devices loader sees 1 != 2 and leaves its panel
        /// alone.
        /// </summary>
        int generation;

        /// <summary>
        /// Evaluated on every read, so each check sees the current status; true only when the view
        /// model exists and is Connected or Connecting.
        /// </summary>
        static bool Connected => global::Renmenia.Global.FilteredListviewModel != null
            && (global::Renmenia.Global.FilteredListviewModel.ConnectionStatus == global::Renmenia.ConnectionStatus.Connected
                || global::Renmenia.Global.FilteredListviewModel.ConnectionStatus == global::Renmenia.ConnectionStatus.Connecting);

        internal AccountManagementPane(global::Renmenia.Views.ProfileWindow owner, bool standaloneTickets = false)
        {
            this.owner = owner;
            this.standaloneTickets = standaloneTickets;
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            // Row 0 sizes to the menu, row 1 takes all remaining space, and row 2 sizes to the
            // footer. The stretching middle row is what pushes the footer down.
            System.Windows.Controls.Grid root = new System.Windows.Controls.Grid();
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            // Keep the account actions pinned to the bottom when the viewport is taller than the menu.
            root.SetBinding(System.Windows.FrameworkElement.MinHeightProperty,
                new System.Windows.Data.Binding("ViewportHeight") { Source = this });
            root.Children.Add(content);
            System.Windows.Controls.StackPanel footer = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(18, 0, 18, 18)
            };
            // Placing the footer in row 2 leaves the star row between it and the menu.
            System.Windows.Controls.Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            Content = root;
            System.Windows.Controls.StackPanel core = new System.Windows.Controls.StackPanel();
            content.Children.Add(global::Renmenia.Globals.ClientUi.Group(core));
            // Receives the border out value from Row; the menu rows have no use for it.
            System.Windows.Controls.Border ignored;
            // The label is captured in passwordLabel so that Loaded can switch it between the set
            // and change wording.
            core.Children.Add(global::Renmenia.Globals.ClientUi.Row(global::Renmenia.Globals.UiText.Get("auth_change_password"), ShowPassword,
                FontAwesome.WPF.FontAwesomeIcon.Lock, out passwordLabel, out ignored));
            System.Windows.Controls.TextBlock value;
            // This row does not open a subpage here; it runs the view model's ShowRecordCommand
            // directly.
            core.Children.Add(global::Renmenia.Globals.ClientUi.Row(global::Renmenia.Globals.UiText.Get("transaction"),
                () => global::Renmenia.Global.FilteredListviewModel.ShowRecordCommand.Execute(null), FontAwesome.WPF.FontAwesomeIcon.History, out value, out ignored));
            core.Children.Add(global::Renmenia.Globals.ClientUi.Row(global::Renmenia.Globals.UiText.Get("auth_devices"), ShowDevices, FontAwesome.WPF.FontAwesomeIcon.Desktop, out value, out ignored));
            core.Children.Add(global::Renmenia.Globals.ClientUi.Row(global::Renmenia.Globals.UiText.Get("auth_my_tickets"), ShowTickets, FontAwesome.WPF.FontAwesomeIcon.Comments, out value, out ignored));
            // The confirmation's action runs the view model's LogoutCommand with the owner window,
            // but only while Connected is false.
            System.Windows.Controls.Button signOut = global::Renmenia.Globals.ClientUi.Primary(
                global::Renmenia.Globals.UiText.Get("auth_sign_out_current"), () => global::Renmenia.Globals.ClientUi.Confirm(owner,
                    global::Renmenia.Globals.UiText.Get("auth_sign_out_current"), global::Renmenia.Globals.UiText.Get("auth_confirm_sign_out"),
                    global::Renmenia.Globals.UiText.Get("auth_sign_out_current"), async () =>
                    {
                        // Connected is checked again at confirm time because the status may have
                        // changed while the dialog was open.
                        if (!Connected)
                        {
                            global::Renmenia.Global.FilteredListviewModel.LogoutCommand.Execute(owner);
                        }

                        // Awaiting an already-completed task lets the lambda satisfy the async
                        // delegate shape; it finishes synchronously.
                        await System.Threading.Tasks.Task.CompletedTask;
                    }, null, false), global::Renmenia.Globals.ClientUi.Red);
            signOut.Margin = new System.Windows.Thickness(0, 10, 0, 0);
            // Computed once at construction, so the button does not follow later status changes on
            // its own; the handler re-checks instead.
            signOut.IsEnabled = !Connected;
            footer.Children.Add(signOut);
            System.Windows.Controls.TextBlock danger = new System.Windows.Controls.TextBlock
            {
                Margin = new System.Windows.Thickness(0, 18, 0, 0),
                TextAlignment = System.Windows.TextAlignment.Left,
                FontSize = 13
            };
            // The delete link follows the same once-computed Connected rule as the sign-out
            // button; ShowDelete checks again when clicked.
            System.Windows.Documents.Hyperlink deleteLink = new System.Windows.Documents.Hyperlink(
                new System.Windows.Documents.Run(global::Renmenia.Globals.UiText.Get("delete_account")))
            { Foreground = global::Renmenia.Globals.ClientUi.Red, IsEnabled = !Connected };
            deleteLink.Click += (s, e) => ShowDelete();
            danger.Inlines.Add(deleteLink);
            footer.Children.Add(danger);
            // Runs each time the pane is loaded into the tree. It asks auth_me for password_mode,
            // and "set" switches the label to the set-password wording. Any other value, or a
            // missing one, keeps the change-password text.
            Loaded += async (s, e) =>
            {
                try
                {
                    Newtonsoft.Json.Linq.JObject state = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "auth_me", new Newtonsoft.Json.Linq.JObject(), "GET");
                    passwordLabel.Text = global::Renmenia.Globals.UiText.Get((string)state["password_mode"] == "set" ? "auth_set_password" : "auth_change_password");
                }
                catch
                {
                    // The menu remains usable; the operation screen reports failures.
                }
            };
        }

        /// <summary>
        /// Every subpage and the menu itself start from one of these 18-margin stack panels.
        /// </summary>
        static System.Windows.Controls.StackPanel Panel() => new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };

        /// <summary>
        /// Wrapping black text block, 15 points by default, with 7 units above and 9 below.
        /// </summary>
        static System.Windows.Controls.TextBlock Text(string value, int size = 15) => new System.Windows.Controls.TextBlock
        {
            Text = value,
            FontSize = size,
            Foreground = System.Windows.Media.Brushes.Black,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 7, 0, 9)
        };

        /// <summary>
        /// Maps any exception to user feedback; an exception that is not a ClientV2Failure gets the
        /// generic auth_unavailable text.
        /// </summary>
        void Feedback(System.Exception error)
        {
            global::Renmenia.Globals.ClientV2Failure failure = error as global::Renmenia.Globals.ClientV2Failure;
            // Comparing with true also covers a null failure, so non-ClientV2 errors skip this
            // branch.
            if (failure?.RequiresLogin == true)
            {
                global::Renmenia.Globals.Communication.HandleCredentialFailure(failure);
                return;
            }

            // A ClientV2Failure is turned into text by its Code through ClientAuthText; anything
            // else gets the generic unavailable message.
            global::Renmenia.Globals.ClientFeedbackOverlay.Show(owner,
                failure is null ? global::Renmenia.Globals.UiText.Get("auth_unavailable") : global::Renmenia.Globals.ClientAuthText.Message(failure.Code), null);
        }

        /// <summary>
        /// Bumps generation before showing anything, so loaders from the previous page see a stale
        /// epoch. The panel is wrapped in its own ScrollViewer, the title is passed as a text key,
        /// and back falls back to ShowAccountManagement.
        /// </summary>
        void Page(System.Windows.Controls.StackPanel panel, string title, System.Action back = null)
        {
            ++generation;
            owner.ShowAccountContent(new System.Windows.Controls.ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            }, title, back ?? owner.ShowAccountManagement);
        }

        /// <summary>
        /// True only when the epoch is still the newest page and both the panel and the owner
        /// window are visible. Read tracking relies on this so hidden pages never mark replies.
        /// </summary>
        bool Current(int epoch, System.Windows.Controls.StackPanel panel) => epoch == generation
            && panel.IsVisible && owner.IsVisible;

        /// <summary>
        /// Loads auth_devices and renders one row per device; clicking an active row offers to
        /// revoke that device.
        /// </summary>
        async void ShowDevices()
        {
            System.Windows.Controls.StackPanel panel = Panel();
            Page(panel, "auth_devices");
            // Read after Page has incremented generation, so this is the number that identifies
            // this page.
            int epoch = generation;
            global::Renmenia.Globals.ClientEightDotLoading loading = new global::Renmenia.Globals.ClientEightDotLoading();
            panel.Children.Add(loading);
            try
            {
                Newtonsoft.Json.Linq.JObject payload = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "auth_devices", new Newtonsoft.Json.Linq.JObject(), "GET");
                if (epoch != generation) return;
                // Clear also removes the loading indicator.
                panel.Children.Clear();
                System.Windows.Controls.StackPanel group = new System.Windows.Controls.StackPanel();
                panel.Children.Add(global::Renmenia.Globals.ClientUi.Group(group));
                // A missing or non-array devices value is treated as an empty list, which ends in
                // the auth_empty text below.
                foreach (Newtonsoft.Json.Linq.JToken device in (payload["devices"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray())
                {
                    // Title fallback is device_name, then platform, then the fixed string.
                    string title = (string)device["device_name"] ?? (string)device["platform"] ?? "Zalrilio";
                    bool current = (bool?)device["current"] ?? false;
                    // The current device's name gets a " · " and the current-device text appended.
                    string name = title + (current ? " · " + global::Renmenia.Globals.UiText.Get("auth_current_device") : "");
                    System.Action revoke = () =>
                    {
                        // Same condition as row.IsEnabled, re-checked at click time. Only status 1
                        // devices can be revoked, and the current device cannot be revoked while
                        // Connected.
                        if (((int?)device["status"] ?? 0) != 1 || (current && Connected)) return;
                        global::Renmenia.Globals.ClientUi.Confirm(owner, global::Renmenia.Globals.UiText.Get("auth_revoke"),
                            global::Renmenia.Globals.UiText.Format("auth_revoke_confirm", title),
                            global::Renmenia.Globals.UiText.Get("auth_revoke"), async () =>
                        {
                            try
                            {
                                Newtonsoft.Json.Linq.JObject result = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "auth_revoke_device",
                                    new Newtonsoft.Json.Linq.JObject { ["auth_id"] = (string)device["auth_id"] }, "POST");
                                // The server reports whether the revoked session was this client's
                                // own.
                                if ((bool?)result["current"] == true)
                                {
                                    // Mirror the server revocation immediately so later calls cannot race
                                    // the actual logout and reuse the newly invalid access token.
                                    global::Renmenia.Globals.ClientV2Session.Shared.Invalidate("DEVICE_AUTH_REVOKED");
                                    // Routed like any login failure, so the same credential
                                    // handling that Feedback uses for RequiresLogin takes over.
                                    global::Renmenia.Globals.Communication.HandleCredentialFailure(
                                        new global::Renmenia.Globals.ClientV2Failure("DEVICE_AUTH_REVOKED", null));
                                    return;
                                }
                                // Revoking another device reloads the list as a new page with a
                                // new generation.
                                ShowDevices();
                            }
                            catch (System.Exception ex)
                            {
                                Feedback(ex);
                            }
                        }, null, true);
                    };
                    System.Windows.Controls.TextBlock title_ui;
                    System.Windows.Controls.Border border;
                    // The icon is picked by case-insensitive substring of platform, checked in
                    // order: "iOS" matches ios and "macOS" matches mac, both giving Apple;
                    // "Android" gives Android; anything else, including a missing platform, gives
                    // Desktop.
                    System.Windows.Controls.Button row = global::Renmenia.Globals.ClientUi.Row(name, revoke,
                        ((string)device["platform"] ?? "").ToLowerInvariant().Contains("ios") ? FontAwesome.WPF.FontAwesomeIcon.Apple
                        : ((string)device["platform"] ?? "").ToLowerInvariant().Contains("mac") ? FontAwesome.WPF.FontAwesomeIcon.Apple
                        : ((string)device["platform"] ?? "").ToLowerInvariant().Contains("android") ? FontAwesome.WPF.FontAwesomeIcon.Android
                        : FontAwesome.WPF.FontAwesomeIcon.Desktop, out title_ui, out border);
                    // Row's title TextBlock is expected to sit directly in a Grid. It is swapped
                    // for a two-line stack placed in column 1, the column the title occupied.
                    System.Windows.Controls.Grid row_grid = (System.Windows.Controls.Grid)title_ui.Parent;
                    System.Windows.Controls.StackPanel text = new System.Windows.Controls.StackPanel();
                    text.Children.Add(Text(name));
                    // The secondary line is the platform, a line break, then last_seen_at in local
                    // time.
                    System.Windows.Controls.TextBlock value = Text((string)device["platform"] + "\n" + LocalDate((string)device["last_seen_at"]), 12);
                    value.Foreground = global::Renmenia.Globals.ClientUi.Secondary;
                    text.Children.Add(value);
                    row_grid.Children.Remove(title_ui);
                    System.Windows.Controls.Grid.SetColumn(text, 1);
                    row_grid.Children.Add(text);
                    // Disabled rows mirror the guard inside revoke, so an inactive or in-use
                    // device cannot be clicked.
                    row.IsEnabled = ((int?)device["status"] ?? 0) == 1
                        && (!current || !Connected);
                    group.Children.Add(row);
                }

                // The empty text appears only when the loop added no rows.
                if (group.Children.Count == 0) panel.Children.Add(Text(global::Renmenia.Globals.UiText.Get("auth_empty")));
            }
            catch (System.Exception error)
            {
                // On failure only the indicator is removed, leaving an empty page with its back
                // action.
                panel.Children.Remove(loading);
                Feedback(error);
            }
        }

        /// <summary>
        /// Shown from the menu row and used as the back action of a ticket's detail page.
        /// </summary>
        internal async void ShowTickets()
        {
            System.Windows.Controls.StackPanel panel = Panel();
            // In standalone mode the page is shown with a null back action. Generation is still
            // bumped by hand so stale loaders are dropped as with Page.
            if (standaloneTickets)
            {
                ++generation;
                owner.ShowAccountContent(new System.Windows.Controls.ScrollViewer
                {
                    Content = panel,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
                }, "auth_my_tickets", null);
            }
            else Page(panel, "auth_my_tickets");
            int epoch = generation;
            // The New ticket button is added before loading starts, so it stays available whether
            // or not the list arrives.
            panel.Children.Add(global::Renmenia.Globals.ClientUi.Primary(global::Renmenia.Globals.UiText.Get("auth_new_ticket"), () => owner.ShowNewTicket(), null));
            global::Renmenia.Globals.ClientEightDotLoading loading = new global::Renmenia.Globals.ClientEightDotLoading();
            panel.Children.Add(loading);
            try
            {
                Newtonsoft.Json.Linq.JObject result = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "ticket_list", new Newtonsoft.Json.Linq.JObject(), "GET");
                if (epoch != generation) return;
                // Only the indicator is removed here, keeping the New ticket button at the top.
                panel.Children.Remove(loading);
                System.Windows.Controls.StackPanel group = new System.Windows.Controls.StackPanel();
                panel.Children.Add(global::Renmenia.Globals.ClientUi.Group(group));
                Newtonsoft.Json.Linq.JArray tickets = (result["tickets"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray();
                // For an empty list the message is placed after the empty group.
                if (tickets.Count == 0) panel.Children.Add(Text(global::Renmenia.Globals.UiText.Get("auth_no_tickets")));
                foreach (Newtonsoft.Json.Linq.JToken ticket in tickets)
                {
                    System.Windows.Controls.TextBlock title_ui;
                    System.Windows.Controls.Border border;
                    // Each row opens the detail page for its own ticket id; the foreach variable
                    // is captured per iteration.
                    System.Windows.Controls.Button row = global::Renmenia.Globals.ClientUi.Row((string)ticket["subject"], () => ShowTicket((string)ticket["id"]),
                        FontAwesome.WPF.FontAwesomeIcon.Comment, out title_ui, out border);
                    // A missing unread count shows as 0.
                    global::Renmenia.Globals.ClientUi.Badge(border, (int?)ticket["unread"] ?? 0);
                    System.Windows.Controls.Grid grid = (System.Windows.Controls.Grid)title_ui.Parent;
                    System.Windows.Controls.StackPanel text = new System.Windows.Controls.StackPanel();
                    text.Children.Add(Text((string)ticket["subject"]));
                    text.Children.Add(Status((int?)ticket["status"] ?? 0));
                    // The secondary line reads ticket number · last update in local time.
                    System.Windows.Controls.TextBlock value = Text((string)ticket["ticket_no"] + " · " + LocalDate((string)ticket["updated_utc"]), 12);
                    value.Foreground = global::Renmenia.Globals.ClientUi.Secondary;
                    text.Children.Add(value);
                    grid.Children.Remove(title_ui); System.Windows.Controls.Grid.SetColumn(text, 1); grid.Children.Add(text);
                    group.Children.Add(row);
                }
                // After the list is built, the shared unread state is refreshed so any unread
                // indicators can reflect the new counts.
                await global::Renmenia.Globals.TicketUnreadState.RefreshAsync();
            }
            catch (System.Exception error)
            {
                panel.Children.Remove(loading);
                // A stale page is left silent: no failure text and no overlay.
                if (epoch != generation) return;
                // Keep the page and "New ticket" action available after a backend failure.
                panel.Children.Add(Text(global::Renmenia.Globals.UiText.Get("auth_tickets_load_failed")));
                Feedback(error);
            }
        }

        /// <summary>
        /// Parses with invariant culture and treats values without an offset as UTC, then formats
        /// them in local time using the current culture's short "g" pattern. Unparseable input is
        /// returned unchanged, and null becomes "".
        /// </summary>
        static string LocalDate(string value)
        {
            return System.DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out System.DateTime time) ? time.ToLocalTime().ToString("g") : value ?? "";
        }
        /// <summary>
        /// state is clamped into 0..3 before indexing, so -1 shows pending and 7 shows closed.
        /// State 2 is green, 1 is blue, and everything else is secondary.
        /// </summary>
        static System.Windows.Controls.TextBlock Status(int state)
        {
            string[] keys = { "auth_ticket_pending", "auth_ticket_processing", "auth_ticket_resolved", "auth_ticket_closed" };
            System.Windows.Controls.TextBlock text = Text(global::Renmenia.Globals.UiText.Get(keys[System.Math.Max(0, System.Math.Min(3, state))]), 14);
            text.Foreground = state == 2 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 160, 80))
                : state == 1 ? global::Renmenia.Globals.ClientUi.Blue : global::Renmenia.Globals.ClientUi.Secondary;
            return text;
        }

        /// <summary>
        /// Splits body into plain runs and clickable links for each http or https match, keeping
        /// the text between matches in order.
        /// </summary>
        static System.Windows.Controls.TextBlock LinkedText(string body)
        {
            System.Windows.Controls.TextBlock text = Text("");
            int previous = 0;
            // A match runs until whitespace or an angle bracket, so trailing punctuation such as a
            // period becomes part of the link.
            System.Text.RegularExpressions.Regex link = new System.Text.RegularExpressions.Regex(@"https?://[^\s<>]+");
            foreach (System.Text.RegularExpressions.Match match in link.Matches(body ?? ""))
            {
                // body is not null inside the loop, because a null body produces no matches.
                text.Inlines.Add(new System.Windows.Documents.Run((body).Substring(previous, match.Index - previous)));
                System.Uri uri;
                // A match that does not form an absolute http or https Uri is added as plain text.
                if (System.Uri.TryCreate(match.Value, System.UriKind.Absolute, out uri)
                    && (uri.Scheme == "https" || uri.Scheme == "http"))
                {
                    System.Windows.Documents.Hyperlink link_ui = new System.Windows.Documents.Hyperlink(
                        new System.Windows.Documents.Run(match.Value))
                    { Foreground = global::Renmenia.Globals.ClientUi.Blue, NavigateUri = uri };
                    link_ui.RequestNavigate += (s, e) =>
                    {
                        try
                        {
                            // Opens the address through the shell, which hands it to the default
                            // handler.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                            {
                                UseShellExecute = true
                            });
                        }
                        catch
                        {
                            // Ignore links the shell cannot open.
                        }

                        // Marks navigation handled so the hyperlink does nothing further after the
                        // shell call.
                        e.Handled = true;
                    };
                    text.Inlines.Add(link_ui);
                }
                else text.Inlines.Add(new System.Windows.Documents.Run(match.Value));
                // Moves past the match so the next plain run starts after it.
                previous = match.Index + match.Length;
            }

            // Adds the text after the last link, or the whole body when there were no matches.
            text.Inlines.Add(new System.Windows.Documents.Run((body ?? "").Substring(previous)));
            return text;
        }

        /// <summary>
        /// Shows one ticket's status, replies and attachments; back returns to the ticket list.
        /// </summary>
        internal async void ShowTicket(string id)
        {
            System.Windows.Controls.StackPanel panel = Panel();
            Page(panel, "auth_my_tickets", ShowTickets);
            int epoch = generation;
            global::Renmenia.Globals.ClientEightDotLoading loading = new global::Renmenia.Globals.ClientEightDotLoading();
            panel.Children.Add(loading);
            try
            {
                Newtonsoft.Json.Linq.JObject payload = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "ticket_get",
                    new Newtonsoft.Json.Linq.JObject { ["ticket_id"] = id }, "GET");
                if (epoch != generation) return;
                // Removes the loading indicator along with anything else on the page.
                panel.Children.Clear();
                // A missing ticket object becomes an empty one, so its fields render as blank text
                // and status 0.
                Newtonsoft.Json.Linq.JObject ticket = (payload["ticket"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
                System.Windows.Controls.TextBlock number = Text((string)ticket["ticket_no"], 12);
                number.Foreground = global::Renmenia.Globals.ClientUi.Secondary;
                panel.Children.Add(number);
                System.Windows.Controls.DockPanel header = new System.Windows.Controls.DockPanel();
                // Reply opens a FaultReportPane bound to this ticket id. Both its completion
                // callback and its back action reload this detail page.
                System.Windows.Controls.Button reply = global::Renmenia.Globals.ClientUi.Primary(
                    global::Renmenia.Globals.UiText.Get("auth_reply"), () => owner.ShowAccountContent(new FaultReportPane(owner, false, id,
                        () => ShowTicket(id), false), "auth_reply", () => ShowTicket(id)), null);
                reply.MinHeight = 36; reply.Margin = new System.Windows.Thickness(12, 0, 0, 0);
                // Disabled for status 3, which Status renders as closed.
                reply.IsEnabled = ((int?)ticket["status"] ?? 0) != 3;
                // The reply button is docked right and added first; the status text, as the last
                // child, fills the remaining width.
                System.Windows.Controls.DockPanel.SetDock(reply, System.Windows.Controls.Dock.Right);
                header.Children.Add(reply);
                header.Children.Add(Status((int?)ticket["status"] ?? 0));
                panel.Children.Add(header);
                // Replies are ordered newest first by numeric id; a reply without an id counts as
                // 0 and sinks to the end.
                Newtonsoft.Json.Linq.JToken[] replies = ((payload["replies"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray())
                    .OrderByDescending(r => (long?)(r["id"]) ?? 0)
                    .ToArray();
                // Because of the descending order, the first admin entry is the newest support
                // reply.
                Newtonsoft.Json.Linq.JToken latestAdmin = replies.FirstOrDefault(r => (string)r["sender_type"] == "admin");
                panel.Children.Add(Text(latestAdmin == null ? global::Renmenia.Globals.UiText.Get("auth_ticket_awaiting_reply")
                    : global::Renmenia.Globals.UiText.Get("auth_ticket_latest_reply") + " " + LocalDate((string)latestAdmin["created_utc"]), 13));
                panel.Children.Add(Text(global::Renmenia.Globals.UiText.Get("auth_ticket_progress"), 13));
                System.Collections.Generic.List<System.Tuple<System.Windows.FrameworkElement, long>> visibleReplies
                    = new System.Collections.Generic.List<System.Tuple<System.Windows.FrameworkElement, long>>();
                System.Windows.Controls.StackPanel feed = new System.Windows.Controls.StackPanel();
                panel.Children.Add(global::Renmenia.Globals.ClientUi.Group(feed));
                foreach (Newtonsoft.Json.Linq.JToken source in replies)
                {
                    System.Windows.Controls.StackPanel item = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14, 10, 14, 10) };
                    string content = (string)source["content"] ?? "";
                    // Everything from this marker onward is cut from the displayed text, and the
                    // remainder is trimmed.
                    const string diagnosticMarker = "--- App diagnostics";
                    int diag = content.IndexOf(diagnosticMarker, System.StringComparison.Ordinal);
                    item.Children.Add(LinkedText(diag < 0 ? content : content.Substring(0, diag).Trim()));
                    // Sender "admin" is labelled as support, "user" as the user's own message, and
                    // any other sender as progress; the local timestamp follows.
                    System.Windows.Controls.TextBlock meta = Text(global::Renmenia.Globals.UiText.Get((string)source["sender_type"] == "admin"
                        ? "auth_ticket_support_reply"
                        : (string)source["sender_type"] == "user" ? "auth_ticket_my_message"
                        : "auth_ticket_progress") + " · " + LocalDate((string)source["created_utc"]), 12);
                    meta.Foreground = (string)source["sender_type"] == "admin" ? global::Renmenia.Globals.ClientUi.Blue : global::Renmenia.Globals.ClientUi.Secondary;
                    item.Children.Add(meta);
                    // Only admin replies are tracked for read marking, each paired with its id.
                    if ((string)source["sender_type"] == "admin")
                        visibleReplies.Add(System.Tuple.Create<System.Windows.FrameworkElement, long>(item, (long?)source["id"] ?? 0L));
                    feed.Children.Add(new System.Windows.Controls.Border
                    {
                        Child = item,
                        BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 229, 234)),
                        BorderThickness = new System.Windows.Thickness(0, 0, 0, 1)
                    });
                }
                // A missing attachments value is treated as no attachments, and the section is
                // skipped.
                Newtonsoft.Json.Linq.JArray files = (payload["attachments"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray();
                if (files.Count > 0)
                {
                    panel.Children.Add(Text(global::Renmenia.Globals.UiText.Get("auth_ticket_attachments"), 13));
                    System.Windows.Controls.WrapPanel thumbnails = new System.Windows.Controls.WrapPanel(); panel.Children.Add(thumbnails);
                    foreach (Newtonsoft.Json.Linq.JToken file in files)
                    {
                        // Name fallback is name, then original_name, then "FILE".
                        string name = (string)file["name"] ?? (string)file["original_name"] ?? "FILE";
                        // Placeholder tile showing the upper-cased extension, for example
                        // "report.pdf" gives PDF; a name without an extension leaves that line
                        // empty.
                        System.Windows.Controls.Border tile = new System.Windows.Controls.Border
                        {
                            Width = 68, Height = 68, Margin = new System.Windows.Thickness(0, 0, 9, 9),
                            CornerRadius = new System.Windows.CornerRadius(8),
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 228, 234)),
                            ClipToBounds = true,
                            ToolTip = name,
                            Child = new System.Windows.Controls.TextBlock
                            {
                                Text = "▤\n" + System.IO.Path.GetExtension(name).TrimStart('.').ToUpperInvariant(),
                                TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                Foreground = global::Renmenia.Globals.ClientUi.Secondary
                            }
                        };
                        global::Renmenia.Globals.RoundClip.SetRadius(tile, 8);
                        thumbnails.Children.Add(tile);
                        // Not awaited: each tile fills itself in whenever its preview arrives,
                        // subject to its own epoch check.
                        Preview(tile, (string)file["file_id"], epoch);
                    }
                }
                // acknowledged holds the highest reply id already reported for this page, and
                // marking blocks overlapping requests; both live in the closures of this page
                // only.
                long acknowledged = 0;
                bool marking = false;
                // Declared before assignment so scrollChanged and the handler itself can refer to
                // it.
                System.EventHandler viewportChanged = null;
                System.Windows.Controls.ScrollViewer observedViewport = null;
                // Adapts ScrollViewer's event signature to the shared check.
                System.Windows.Controls.ScrollChangedEventHandler scrollChanged = (s, e) => { viewportChanged?.Invoke(s, System.EventArgs.Empty); };
                viewportChanged = async (s, e) =>
                {
                    // Skipped while a mark request is in flight, or when this page is stale or
                    // hidden.
                    if (marking || !Current(epoch, panel)) return;
                    // Walks up the visual tree to the nearest ScrollViewer, which is the one the
                    // panel was wrapped in by Page.
                    System.Windows.DependencyObject current = panel;
                    System.Windows.Controls.ScrollViewer viewer = null;
                    while (current != null)
                    {
                        if (current is System.Windows.Controls.ScrollViewer found) { viewer = found; break; }
                        current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                    }
                    // No usable viewport yet; a later layout pass retries.
                    if (viewer == null || viewer.ViewportHeight <= 0) return;
                    // Subscribes to ScrollChanged once per viewer, moving the subscription if the
                    // panel ends up in a different one.
                    if (!ReferenceEquals(observedViewport, viewer))
                    {
                        if (observedViewport != null) observedViewport.ScrollChanged -= scrollChanged;
                        observedViewport = viewer;
                        viewer.ScrollChanged += scrollChanged;
                    }
                    // Starts from the acknowledged id, so the reported value can only grow.
                    long seen = acknowledged;
                    foreach (System.Tuple<System.Windows.FrameworkElement, long> entry in visibleReplies)
                    {
                        if (!entry.Item1.IsVisible) continue;
                        try
                        {
                            // The reply's own rectangle is mapped into viewer coordinates and
                            // clipped to the viewer's visible area.
                            System.Windows.Rect bounds = new System.Windows.Rect(0, 0,
                                entry.Item1.ActualWidth, entry.Item1.ActualHeight);
                            bounds = System.Windows.Rect.Intersect(
                                entry.Item1.TransformToAncestor(viewer).TransformBounds(bounds),
                                new System.Windows.Rect(0, 0, viewer.ActualWidth, viewer.ActualHeight));
                            // Avoid marking a reply that is only briefly touching the bottom edge.
                            if (!bounds.IsEmpty
                                && bounds.Height >= System.Math.Min(44d, entry.Item1.ActualHeight * 0.6d))
                                seen = System.Math.Max(seen, entry.Item2);
                        }
                        catch (System.InvalidOperationException)
                        {
                            // The visual has just been removed from the ticket page.
                        }
                    }

                    // Nothing newer than what has already been reported.
                    if (seen <= acknowledged) return;
                    marking = true;
                    try
                    {
                        // Reports only the highest visible reply id.
                        await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "ticket_mark_read",
                            new Newtonsoft.Json.Linq.JObject { ["ticket_id"] = id, ["reply_id"] = seen }, "POST");
                        // acknowledged advances only after a successful call, so a failed call is
                        // retried on the next layout or scroll.
                        acknowledged = seen;
                        // Unread state is refreshed only if the page is still current and visible.
                        if (Current(epoch, panel)) await global::Renmenia.Globals.TicketUnreadState.RefreshAsync();
                    }
                    catch
                    {
                        // The next real scroll can retry; viewing the thread itself remains usable.
                    }
                    finally
                    {
                        // Cleared in finally so a failed call does not block later checks.
                        marking = false;
                    }
                };
                // LayoutUpdated runs after layout passes, including those triggered when preview
                // images replace tiles, so visibility is re-checked as content settles.
                panel.LayoutUpdated += viewportChanged;
                // Loaded gives a check as soon as the panel enters the tree.
                panel.Loaded += (s, e) => viewportChanged?.Invoke(s, System.EventArgs.Empty);
                // ContextIdle runs one more check after pending layout and rendering work.
                panel.Dispatcher.BeginInvoke(new System.Action(() => viewportChanged?.Invoke(panel, System.EventArgs.Empty)), System.Windows.Threading.DispatcherPriority.ContextIdle);
                // Unloading detaches the layout and scroll subscriptions so a closed page stops
                // reporting.
                panel.Unloaded += (s, e) =>
                {
                    panel.LayoutUpdated -= viewportChanged;
                    if (observedViewport != null) observedViewport.ScrollChanged -= scrollChanged;
                };
            }
            catch (System.Exception error)
            {
                panel.Children.Remove(loading);
                // Only the current page reports its failure.
                if (epoch == generation)
                    Feedback(error);
            }
        }

        /// <summary>
        /// Replaces a tile's placeholder with a server-side JPEG preview when one is available.
        /// </summary>
        async System.Threading.Tasks.Task Preview(System.Windows.Controls.Border tile, string id, int epoch)
        {
            // Files without an id keep their placeholder.
            if (string.IsNullOrEmpty(id)) return;
            try
            {
                Newtonsoft.Json.Linq.JObject response = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "support_file_get",
                    new Newtonsoft.Json.Linq.JObject { ["file_id"] = id, ["preview"] = "1" }, "POST");
                string preview = (string)response["preview_jpeg"];
                // Skips stale pages, empty previews, and base64 text over 64000 characters, which
                // is about 48000 bytes of image.
                if (epoch != generation || string.IsNullOrEmpty(preview) || preview.Length > 64000) return;
                byte[] bytes = System.Convert.FromBase64String(preview);
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
                {
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    // OnLoad makes EndInit read the whole stream, so disposing the stream
                    // afterwards is fine; Freeze makes the bitmap immutable.
                    image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = stream; image.EndInit(); image.Freeze();
                    // UniformToFill crops the image to fill the square tile.
                    tile.Child = new System.Windows.Controls.Image
                    {
                        Source = image,
                        Stretch = System.Windows.Media.Stretch.UniformToFill
                    };
                }
            }
            catch
            {
                // Keep the extension marker when no preview can be shown.
            }
        }

        /// <summary>
        /// Builds the password form after reading password_mode from auth_me; "set" means the
        /// account has no current password to confirm.
        /// </summary>
        internal async void ShowPassword()
        {
            System.Windows.Controls.StackPanel panel = Panel();
            Page(panel, "auth_change_password");
            int epoch = generation;
            global::Renmenia.Globals.ClientEightDotLoading loader = new global::Renmenia.Globals.ClientEightDotLoading();
            panel.Children.Add(loader);
            try
            {
                Newtonsoft.Json.Linq.JObject state = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "auth_me", new Newtonsoft.Json.Linq.JObject(), "GET");
                if (epoch != generation) return;
                panel.Children.Clear();
                // In the initial case the old-password field is omitted, and the title switches to
                // the set-password wording.
                bool initial = (string)state["password_mode"] == "set";
                owner.SetAccountTitle(initial ? "auth_set_password" : "auth_change_password");
                System.Windows.Controls.StackPanel group = new System.Windows.Controls.StackPanel();
                panel.Children.Add(global::Renmenia.Globals.ClientUi.Group(group));
                // Appends a label and a password box to the group and returns the box, so field
                // order follows call order.
                System.Func<string, System.Windows.Controls.PasswordBox> add = key =>
                {
                    System.Windows.Controls.TextBlock label = Text(global::Renmenia.Globals.UiText.Get(key), 13);
                    label.Foreground = global::Renmenia.Globals.ClientUi.Secondary;
                    label.Margin = new System.Windows.Thickness(12, 9, 12, 0);
                    group.Children.Add(label);
                    System.Windows.Controls.PasswordBox box = new System.Windows.Controls.PasswordBox
                    {
                        MinHeight = 38, Padding = new System.Windows.Thickness(10, 5, 10, 5), Margin = new System.Windows.Thickness(10, 0, 10, 5),
                        FontSize = 16
                    };
                    group.Children.Add(box); return box;
                };
                System.Windows.Controls.PasswordBox old = initial ? null : add("auth_old_password");
                System.Windows.Controls.PasswordBox next = add("auth_new_password"), confirm = add("auth_confirm_password");
                System.Windows.Controls.TextBlock rule = Text(global::Renmenia.Globals.UiText.Get("auth_password_rule_display"), 13);
                rule.Foreground = global::Renmenia.Globals.ClientUi.Secondary; panel.Children.Add(rule);
                System.Windows.Controls.Button send = null;
                send = global::Renmenia.Globals.ClientUi.Primary(global::Renmenia.Globals.UiText.Get("auth_password_confirmation"), async () =>
                {
                    // Any failure shows the rule text: the two entries differ, PasswordValid
                    // rejects the new one, or an old password is required but empty.
                    if (next.Password != confirm.Password || !PasswordValid(next.Password) || (old != null && string.IsNullOrEmpty(old.Password)))
                    {
                        global::Renmenia.Globals.ClientFeedbackOverlay.Show(owner, global::Renmenia.Globals.UiText.Get("auth_password_rule"), null);
                        return;
                    }
                    // The button stays disabled until finally, so a double click cannot submit
                    // twice.
                    send.IsEnabled = false;
                    global::Renmenia.Globals.ClientEightDotLoading progress = new global::Renmenia.Globals.ClientEightDotLoading();
                    panel.Children.Add(progress);
                    try
                    {
                        // The initial flag selects set versus change; old is null in the initial
                        // case.
                        await global::Renmenia.Globals.ClientV2Session.Shared.ChangePasswordAsync(global::Renmenia.Global.APP_API_URL, initial, next.Password, old?.Password);
                        // Clears the globally held password after a successful change.
                        global::Renmenia.Global.Password = "";
                        // The overlay's callback returns to the account menu.
                        global::Renmenia.Globals.ClientFeedbackOverlay.Show(owner, global::Renmenia.Globals.UiText.Get("auth_password_changed"), owner.ShowAccountManagement);
                    }
                    catch (System.Exception error)
                    {
                        Feedback(error);
                    }
                    finally
                    {
                        panel.Children.Remove(progress);
                        send.IsEnabled = true;
                    }
                }, null);
                panel.Children.Add(send);
            }
            catch (System.Exception error)
            {
                panel.Children.Remove(loader);
                Feedback(error);
            }
        }

        /// <summary>
        /// Counts code points rather than UTF-16 units. "abc😀de" has 7 units but counts 6 (3 + 1 +
        /// 2), meeting the minimum, and takes 9 UTF-8 bytes.
        /// </summary>
        static bool PasswordValid(string value)
        {
            // Count a surrogate pair as one character; control characters
            // and unpaired surrogates are rejected.
            int visible = 0;
            // ++visible runs once per iteration, after any extra ++i that consumed a low
            // surrogate, so a pair counts once.
            for (int i = 0; i < value.Length; ++i, ++visible)
            {
                if (char.IsControl(value[i])) return false;
                if (char.IsHighSurrogate(value[i])) { if (i + 1 >= value.Length || !char.IsLowSurrogate(value[++i])) return false; }
                else if (char.IsLowSurrogate(value[i])) return false;
            }

            // Accepts 6 to 100 code points and at most 400 UTF-8 bytes. For example, 100 four-byte
            // characters use exactly 400 bytes and pass.
            return visible >= 6 && visible <= 100
                && System.Text.Encoding.UTF8.GetByteCount(value) <= 400;
        }

        /// <summary>
        /// Asks for confirmation, plus the current password when the account has one, then sends
        /// the legacy deletion action.
        /// </summary>
        async void ShowDelete()
        {
            // Not available while Connected; the confirmation action checks this again.
            if (Connected) return;
            try
            {
                Newtonsoft.Json.Linq.JObject state = await global::Renmenia.Globals.ClientV2Session.Shared.CallAsync(global::Renmenia.Global.APP_API_URL, "auth_me", new Newtonsoft.Json.Linq.JObject(), "GET");
                // A password is required unless password_mode is "set"; a missing field also
                // counts as required.
                bool required = (string)state["password_mode"] != "set";
                // The box, or null, is handed to Confirm alongside the warning.
                System.Windows.Controls.PasswordBox password = required ? new System.Windows.Controls.PasswordBox
                {
                    MinHeight = 38, Padding = new System.Windows.Thickness(10), FontSize = 16
                } : null;
                global::Renmenia.Globals.ClientUi.Confirm(owner, global::Renmenia.Globals.UiText.Get("delete_account"),
                    global::Renmenia.Globals.UiText.Get("auth_delete_warning"), global::Renmenia.Globals.UiText.Get("delete_account"), async () =>
                {
                    // Re-checked because the status may change while the dialog is open.
                    if (Connected) return;
                    if (required && string.IsNullOrEmpty(password.Password))
                    {
                        global::Renmenia.Globals.ClientFeedbackOverlay.Show(owner, global::Renmenia.Globals.UiText.Get("auth_old_password"), null);
                        return;
                    }
                    try
                    {
                        // Sends del_account with the user id, device IMEI, password ("" when none)
                        // and enc set to "0".
                        string response = await global::Renmenia.Globals.ClientV2Session.Shared.SendLegacyActionAsync(global::Renmenia.Global.APP_API_URL, "del_account",
                            new Newtonsoft.Json.Linq.JObject { ["userid"] = global::Renmenia.Globals.ClientV2Session.Shared.State.UserId,
                                ["confirm_delete"] = "1", ["imei"] = global::Renmenia.Globals.DeviceIdentity.GetImei(), ["psw"] = password?.Password ?? "", ["enc"] = "0" });
                        Newtonsoft.Json.Linq.JArray reply;
                        // The reply is read as a JSON array, or is decrypted with
                        // AesCbcDecryptBase64 and then parsed when it is not plain JSON.
                        try { reply = Newtonsoft.Json.Linq.JArray.Parse(response); }
                        catch { reply = Newtonsoft.Json.Linq.JArray.Parse(global::Renmenia.Globals.Communication.AesCbcDecryptBase64(response, "YOUR_AES_KEY_16B", "YOUR_AES_IV_16BY")); }
                        // The first element's result must be "success". Otherwise its error_code,
                        // or DELETE_NOT_CONFIRMED, is raised and shown through Feedback. An empty
                        // array throws on indexing and ends in the same catch.
                        if ((string)reply[0]?["result"] != "success") throw new global::Renmenia.Globals.ClientV2Failure((string)reply[0]?["error_code"] ?? "DELETE_NOT_CONFIRMED", null);
                        // Only reached on success: the view model returns the owner window to
                        // login.
                        global::Renmenia.Global.FilteredListviewModel.ReturnToLogin(owner);
                    }
                    catch (System.Exception error)
                    {
                        Feedback(error);
                    }
                }, password, true);
            }
            catch (System.Exception error)
            {
                // Covers a failed auth_me lookup, in which case no confirmation is shown.
                Feedback(error);
            }
        }
    }
}
