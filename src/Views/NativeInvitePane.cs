/*
 * A WPF scroll pane for one account's invite code. It shows the code, link, share message, QR
 * image, rewards and invite history, and it can change the code or resolve and cancel a pending
 * change. The pane builds its controls once, then regroups them into cards. All server work goes
 * through NativeInviteSession via Run, which re-renders afterwards. Render rebuilds the dynamic
 * parts from session state only when a state fingerprint changes. A generation counter, bumped by
 * SetActive and Dispose, lets late async results see that the pane was hidden or disposed and drop
 * their effects. A one-second timer keeps retry countdowns current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FontAwesome.WPF;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;
using Renmenia.Globals.NativeInvite;
namespace Renmenia.Views;

internal sealed class NativeInvitePane : ScrollViewer, IDisposable
{
    private readonly NativeInviteSession session;
    private readonly NativeInvitePendingStore pendingStore;
    private readonly string accountId;
    /// <summary>
    /// Returns whether this pane's account is still the current one; every async continuation
    /// rechecks it before touching the UI.
    /// </summary>
    private readonly Func<bool> current;
    private readonly StackPanel body = new StackPanel();
    private readonly StackPanel summary = new StackPanel();
    private readonly StackPanel history = new StackPanel();
    private readonly StackPanel rewards = new StackPanel();
    private readonly Button authenticate;
    private readonly Button refresh;
    private readonly Button more;
    private readonly Button resolve;
    private readonly Button cancelPending;
    private readonly StackPanel feedbackRow = new StackPanel { Orientation = Orientation.Horizontal };
    private readonly ImageAwesome feedbackSpinner = new ImageAwesome
    {
        Icon = FontAwesomeIcon.Spinner, Width = 16, Height = 16, Margin = new Thickness(8,0,0,0),
        VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
    };
    private readonly TextBlock feedback = Text(), historyFeedback = Text();
    private readonly TextBox code = new TextBox
    {
        MinHeight = 36, MaxLength = 30, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0,8,0,4)
    };
    private readonly Button change;
    private readonly StackPanel codeEditor = new StackPanel();
    private readonly Button changeEntry;
    private readonly Border changeCard;
    /// <summary>
    /// Maps a copy button key to the time its recent-copy mark expires; only unexpired keys count
    /// toward the render fingerprint.
    /// </summary>
    private readonly Dictionary<string, DateTime> copied = new Dictionary<string, DateTime>();
    /// <summary>
    /// Ticks each second while active, so the retry countdown and copy marks update even without
    /// session events.
    /// </summary>
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    private DockPanel commands;
    private Border rewardsCard, actionsCard, historyCard;
    private Window codeWindow;
    private bool active;
    private bool disposed;
    /// <summary>
    /// True from activation until EnterAsync finishes for that same generation; it suppresses
    /// commands and shows loading meanwhile.
    /// </summary>
    private bool entering;
    internal bool ActionsAllowed { get; set; } = true;
    /// <summary>
    /// Filled in by InitializeAccountSafetyAsync; both must be true before AccountOperationsSafe
    /// can be true.
    /// </summary>
    private bool safetyReady, accountSafe;
    /// <summary>
    /// generation invalidates UI-bound async work when the pane is hidden or disposed;
    /// safetyRevision makes only the newest pending-store read count.
    /// </summary>
    private int generation, safetyRevision;
    /// <summary>
    /// Fingerprint of the state last drawn by Render; a matching fingerprint skips the rebuild.
    /// </summary>
    private string lastPresentation;
    private Window credentialWindow, qrWindow;
    /// <summary>
    /// Requires a finished pending-store read with no pending change or sharing retirement, plus a
    /// live, idle session for the current account with no pending change.
    /// </summary>
    internal bool AccountOperationsSafe => safetyReady && accountSafe && !disposed && current() &&
        session != null && !session.Mutating && session.Pending == null;
    /// <summary>
    /// Builds the client, session and all controls. If construction throws InviteFailure, only a
    /// reauthentication label is shown, and session and the buttons stay null. SetActive and Render
    /// return early on a null session, so such a pane stays inert.
    /// </summary>
    internal NativeInvitePane(string accountId, string username, Func<bool> current, Func<InviteSummary, Task> retireSharing, Func<Task<IDisposable>> prepareSharing)
    {
        this.current = current; this.accountId = accountId;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        body.Margin = new Thickness(18); Content = body;
        try
        {
            var uiCulture = LocalePolicy.Resolve(System.Globalization.CultureInfo.CurrentUICulture.Name);
            // Chinese UI cultures keep their script variant and all others use only the language
            // part, e.g. a resolved "pt-BR" gives "pt".
            var culture = uiCulture == "zh-CN" ? "zh-Hans" :
                uiCulture == "zh-TW" ? "zh-Hant" : uiCulture.Split('-')[0];
            var client = new NativeInviteClient(accountId, culture, "pc_renmenia", "pc_zalrilio", "20.20.0",
                "2500", NativeInviteConfiguration.Enabled, null, null, (token) => FreshDeviceToken(token));
            pendingStore = new NativeInvitePendingStore(accountId, username, null, null);
            session = new NativeInviteSession(accountId, client, pendingStore, current, retireSharing, prepareSharing);
        }
        catch (InviteFailure)
        {
            body.Children.Add(Label("reauthentication_required"));
            return;
        }
        commands = new DockPanel();
        refresh = Button("refresh", FontAwesomeIcon.Refresh, () => LoadSummary(false));
        DockPanel.SetDock(refresh, Dock.Right); commands.Children.Add(refresh);
        authenticate = Button("authenticate", FontAwesomeIcon.Lock, Authenticate);
        commands.Children.Add(authenticate);
        body.Children.Add(commands);
        feedbackRow.Children.Add(feedback); feedbackRow.Children.Add(feedbackSpinner);
        body.Children.Add(feedbackRow);
        body.Children.Add(rewards);
        body.Children.Add(summary);
        AutomationProperties.SetName(code, UiText.Get("native_share_new_code"));
        changeEntry = Button("change_code", FontAwesomeIcon.Pencil, () => { OpenCodeEditor(); return Task.CompletedTask; });
        body.Children.Add(changeEntry);
        codeEditor.Children.Add(Label("new_code"));
        codeEditor.Children.Add(code);
        codeEditor.Children.Add(Label("code_hint"));
        // The change command confirms the current and requested codes, closes any QR sheet, then
        // asks the session to change. The summary is captured before the confirmation so the
        // request carries the code the user actually saw.
        change = ClientUi.Primary(UiText.Get("auth_password_confirmation"), async () =>
        {
            string next = code.Text; var expected = session.Summary;
            if (expected == null || !Confirm("confirm_change", UiText.Ltr(username) + "\n" + UiText.Ltr(expected.Code) + " -> " + UiText.Ltr(next))) return;
            qrWindow?.Close();
            await Run(() => session.ChangeAsync(next, false, false, expected, null));
            // Success is only announced when the session reports a confirmed, changed summary
            // whose code matches the requested text ignoring case, with no pending change left.
            if (current() && session.SummaryConfirmed && session.Failure == "changed_reauthenticate" && session.Pending == null &&
                (session.Summary?.Changed ?? false) && string.Equals(session.Summary.Code, next, StringComparison.OrdinalIgnoreCase))
                ClientFeedbackOverlay.Show(Window.GetWindow(this), UiText.Get("native_share_changed_reauthenticate"), null);
        }, null);
        codeEditor.Children.Add(change);
        code.TextChanged += (_, __) => UpdateCodeCommand();
        // Resolve and cancel both confirm the pending old and new codes and pass the pending
        // record back to ChangeAsync. They differ only in the fourth argument.
        resolve = Button("resolve", FontAwesomeIcon.Refresh, async () =>
        {
            var expected = session.Summary; var pending = session.Pending;
            if (pending == null || !Confirm("confirm_resolve", UiText.Ltr(username) + "\n" + UiText.Ltr(pending.ExpectedCode) + " -> " + UiText.Ltr(pending.NewCode))) return;
            qrWindow?.Close();
            await Run(() => session.ChangeAsync(null, true, false, expected, pending));
        });
        body.Children.Add(resolve);
        cancelPending = Button("cancel_pending", FontAwesomeIcon.Ban, async () =>
        {
            var expected = session.Summary; var pending = session.Pending;
            if (pending == null || !Confirm("confirm_cancel_pending", UiText.Ltr(username) + "\n" + UiText.Ltr(pending.ExpectedCode) + " -> " + UiText.Ltr(pending.NewCode))) return;
            qrWindow?.Close();
            await Run(() => session.ChangeAsync(null, true, true, expected, pending));
        });
        body.Children.Add(cancelPending);
        body.Children.Add(Label("history"));
        body.Children.Add(historyFeedback);
        body.Children.Add(history);
        more = Button("load_more", FontAwesomeIcon.ChevronDown, () => Run(session.LoadHistoryAsync));
        body.Children.Add(more);
        // A tick that finds the account is no longer current disposes the pane and renders once
        // more; that render hides everything because the pane is no longer visible.
        timer.Tick += (_, __) =>
        {
            if (!current()) { Dispose(); Render(); return; }
            Render();
        };
        var actionsPanel = new StackPanel();
        var historyPanel = new StackPanel();
        // Regroups by position. The order built above is commands, feedbackRow, rewards, summary,
        // changeEntry, resolve, cancelPending, history label, historyFeedback, history, more. This
        // gives start 3 and end 8, so Take(4) moves summary through cancelPending and Skip(7)
        // moves the history label through more. Adding a child between these points changes the
        // cut.
        int start = body.Children.IndexOf(summary), end = body.Children.IndexOf(historyFeedback);
        var actionChildren = body.Children.Cast<UIElement>().Skip(start).Take(end - start - 1).ToArray();
        var historyChildren = body.Children.Cast<UIElement>().Skip(end - 1).ToArray();
        body.Children.Remove(rewards);
        foreach (var child in actionChildren) { body.Children.Remove(child); actionsPanel.Children.Add(child); }
        foreach (var child in historyChildren) { body.Children.Remove(child); historyPanel.Children.Add(child); }
        // changeEntry gets its own card. codeEditor never joins body and is shown only inside the
        // code sheet opened by OpenCodeEditor.
        actionsPanel.Children.Remove(changeEntry);
        changeCard = Card(changeEntry);
        rewardsCard = Card(rewards);
        actionsCard = Card(actionsPanel);
        historyCard = Card(historyPanel);
        actionsCard.Padding = new Thickness(0); changeCard.Padding = new Thickness(0);
        body.Children.Add(rewardsCard); body.Children.Add(changeCard);
        body.Children.Add(actionsCard);
        body.Children.Add(historyCard);
        Render();
    }
    /// <summary>
    /// Supplies the access token to the invite client. It checks the signed-in account and
    /// credential state, calls auth_me, then checks again. The await may change the logged-in user
    /// or session state, so the token is read only after the second check. A ClientV2Failure that
    /// needs login becomes reauthentication_required with 401, and any other becomes network_error
    /// with 0.
    /// </summary>
    private async Task<string> FreshDeviceToken(CancellationToken cancellation)
    {
        var state = ClientV2Session.Shared.State;
        if (!current() || Global.AuthenticatedGuest || Global.LoggedUserId != accountId ||
            !state.Enrolled || !state.HasCredentials || state.UserId != accountId)
            throw new InviteFailure("reauthentication_required", 401);
        try { await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "auth_me", new JObject(),
            "GET", false, CancellationToken.None).ConfigureAwait(false); }
        catch (ClientV2Failure failure)
        {
            throw new InviteFailure(failure.RequiresLogin ? "reauthentication_required" : "network_error",
                failure.RequiresLogin ? 401 : 0);
        }
        // The auth_me call itself is not cancellable, so cancellation is honoured only once it
        // returns.
        cancellation.ThrowIfCancellationRequested();
        state = ClientV2Session.Shared.State;
        if (!current() || Global.AuthenticatedGuest || Global.LoggedUserId != accountId ||
            !state.Enrolled || !state.HasCredentials || state.UserId != accountId)
            throw new InviteFailure("reauthentication_required", 401);
        return state.AccessToken;
    }
    /// <summary>
    /// Opens the modal code-change sheet only when the pane is active, actions are allowed, the
    /// summary is confirmed and changeable, nothing is pending, and no sheet is already open.
    /// </summary>
    private void OpenCodeEditor()
    {
        var expected = session?.Summary;
        if (!active || !ActionsAllowed || !session.SummaryConfirmed || expected == null ||
            !expected.CanChange || expected.Changed || session.Pending != null || codeWindow != null)
            return;
        var content = new StackPanel { Margin = new Thickness(18) };
        content.Children.Add(Label("confirm_change"));
        content.Children.Add(Value(UiText.Ltr(expected.Code), 18));
        code.Clear();
        // codeEditor is borrowed into the sheet and detached again on close, because a WPF element
        // can have only one parent at a time and is reused for the next sheet.
        content.Children.Add(codeEditor);
        codeWindow = ClientUi.Sheet(Window.GetWindow(this), UiText.Get("native_share_change_code"), content, true, false, false, false);
        codeWindow.Closed += (_, __) =>
        {
            content.Children.Remove(codeEditor);
            codeWindow = null; code.Clear();
        };
        codeWindow.ShowDialog();
    }
    private static Border Card(UIElement content)
    {
        var border = new Border
        {
            Child = content, Padding = new Thickness(14), CornerRadius = new CornerRadius(12), Background = Brushes.White, Margin = new Thickness(0,0,0,12)
        };
        RoundClip.SetRadius(border, 12);
        return border;
    }
    /// <summary>
    /// Does nothing on repeat values, after disposal, or without a session. Both directions bump
    /// generation so in-flight work from the other state is ignored. Hiding closes every sheet and
    /// clears the typed code. Showing starts EnterAsync without awaiting it.
    /// </summary>
    internal void SetActive(bool value)
    {
        if (disposed || session == null || value == active) return;
        active = value; generation++;
        if (!value) { session.Deactivate(false); timer.Stop(); codeWindow?.Close(); credentialWindow?.Close(); qrWindow?.Close(); code.Clear(); }
        else { session.Activate(); entering = true; timer.Start(); Render(); _ = EnterAsync(); }
    }
    /// <summary>
    /// Skipped while entering or busy, so an outside refresh cannot overlap the entry sequence or
    /// another session call.
    /// </summary>
    internal Task RefreshVisibleAsync()
    {
        if (!active || disposed || entering || session.Busy) return Task.CompletedTask;
        return Run(session.RefreshAsync);
    }
    /// <summary>
    /// Entry sequence: initialize, then either authenticate with a captured proof or refresh once
    /// the retry time has passed. The proof characters are wiped in finally on every path. entering
    /// is cleared only if this activation is still current; a newer activation keeps its own
    /// entering flag.
    /// </summary>
    private async Task EnterAsync()
    {
        int ticket = generation; char[] proof = null;
        try
        {
            await Run(session.InitializeAsync);
            if (disposed || !active || ticket != generation || !current()) return;
            if (session.Configured && session.NeedsAuthentication)
                proof = NativeInviteEntryAuthentication.Capture(accountId, current);
            if (proof != null)
            {
                session.PrepareAuthentication(proof); Render();
                await Run(() => session.AuthenticateAsync(proof));
                return;
            }
            // A refresh is not attempted before RetryAt, so a rate-limited account waits for the
            // countdown.
            if (session.Configured && !session.NeedsAuthentication &&
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= session.RetryAt)
                await Run(session.RefreshAsync);
        }
        finally
        {
            if (proof != null) Array.Clear(proof, 0, proof.Length);
            if (!disposed && active && ticket == generation && current()) { entering = false; Render(); }
        }
    }
    /// <summary>
    /// Reads the pending journal off the UI thread and derives the account-safety flags. The
    /// unchecked increment lets the counter wrap instead of throwing. Only the latest read may
    /// write the flags. A failed read still marks the state ready but not safe, so
    /// AccountOperationsSafe stays false.
    /// </summary>
    internal async Task InitializeAccountSafetyAsync()
    {
        if (disposed || pendingStore == null || !current()) return;
        int ticket = unchecked(++safetyRevision);
        try
        {
            var journal = await Task.Run(() => pendingStore.Read());
            if (disposed || !current() || ticket != safetyRevision) return;
            safetyReady = true;
            accountSafe = journal.Pending == null && !journal.RetireSharing;
        }
        catch
        {
            if (!disposed && current() && ticket == safetyRevision)
            {
                safetyReady = true;
                accountSafe = false;
            }
        }
    }
    /// <summary>
    /// Authenticates when the session needs credentials, otherwise refreshes; any open QR sheet is
    /// closed first.
    /// </summary>
    private async Task LoadSummary(bool authenticateAfter)
    {
        qrWindow?.Close();
        if (session.NeedsAuthentication) await Authenticate();
        else await Run(session.RefreshAsync);
    }
    /// <summary>
    /// Common wrapper for session work. It runs work on the thread pool and renders right after
    /// starting it, so the view reflects the session state at that point. A failure shows a generic
    /// invalid-response message, but only for the same generation. The post-processing below still
    /// runs after a failure.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        if (!active || disposed || !current()) return;
        int ticket = generation;
        try
        {
            var task = Task.Run(work);
            Render();
            await task;
        }
        catch
        {
            if (active && ticket == generation) { feedback.Text = UiText.Get("native_share_invalid_response"); feedbackRow.Visibility = feedback.Visibility = Visibility.Visible; }
        }
        // Each await may outlive the activation, so the generation and current account are
        // rechecked before every UI-affecting step.
        if (disposed || !active || ticket != generation || !current()) return;
        await InitializeAccountSafetyAsync();
        if (disposed || !active || ticket != generation || !current()) return;
        // The summary is published only when confirmed and copyable, so the public cache never
        // receives an unconfirmed or rejected summary.
        if (session.SummaryConfirmed && session.CanCopy(session.Summary))
            NativeInvitePublicCache.Publish(session.Summary, current);
        if (session.Qr == null) qrWindow?.Close();
        Render();
        // History loads automatically once a confirmed summary exists and history is unstarted or
        // marked for refresh. A recorded history failure stops this automatic retry, leaving it to
        // the load-more button.
        if (session.SummaryConfirmed && session.Summary != null &&
            (!session.HistoryStarted || session.HistoryRefreshRequired) && session.HistoryFailure == null)
            LoadHistory(ticket);
    }
    /// <summary>
    /// Fire-and-forget history load. Exceptions are swallowed here because the session's
    /// HistoryFailure is what Render shows.
    /// </summary>
    private async void LoadHistory(int ticket)
    {
        try { await Task.Run(session.LoadHistoryAsync); }
        catch { }
        if (!disposed && active && ticket == generation && current()) Render();
    }
    /// <summary>
    /// Rebuilds the view from session state. It first joins every input it depends on into a
    /// fingerprint and returns if that fingerprint matches the last one.
    /// </summary>
    private void Render()
    {
        if (session == null) return;
        if (session.Qr == null) qrWindow?.Close();
        bool visible = active && !disposed && current();
        bool retry = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < session.RetryAt;
        // Summary, pending, history and QR enter the fingerprint by reference identity. Replacing
        // one of these objects forces a rebuild even when its contents are equal. The countdown
        // seconds are included so each timer tick with a new number redraws.
        string presentation = string.Join("|", visible, retry, active, entering, ActionsAllowed, session.Busy,
            session.Configured, session.SummaryConfirmed, session.NeedsAuthentication, session.SummaryLoading,
            session.HistoryLoading, session.HistoryStarted, session.HistoryCapped, session.Failure,
            session.QrFailure, session.HistoryFailure, session.Cursor, IdentityOf(session.Summary),
            IdentityOf(session.Pending), IdentityOf(session.History), IdentityOf(session.Qr),
            retry ? Math.Max(1, (session.RetryAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000 + 1) : 0,
            string.Join(",", copied.Where(entry => entry.Value > DateTime.UtcNow).Select(entry => entry.Key).OrderBy(key => key)));
        if (presentation == lastPresentation) return;
        lastPresentation = presentation;
        summary.Children.Clear(); history.Children.Clear(); rewards.Children.Clear();
        string failure = session.QrFailure ?? session.Failure;
        // Message precedence: nothing when hidden, loading while busy or entering without a
        // summary, then login required, then the QR failure before the general failure.
        feedback.Text = !visible ? "" : (session.Busy || entering) && session.Summary == null ? UiText.Get("native_share_loading") :
            session.NeedsAuthentication ? UiText.Get("native_share_login_required") : failure == null ? "" : Message(failure);
        // Countdown rounds up with a minimum of 1, e.g. 2500 ms left gives 2500/1000+1 = 3 seconds
        // and 999 ms gives 1.
        if (retry) feedback.Text += "\n" + UiText.Format("account_share_retry_after",
            Math.Max(1, (session.RetryAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000 + 1));
        if (session.Pending != null && visible) feedback.Text += "\n" + Message("pending");
        authenticate.IsEnabled = visible && !entering && !session.Busy && !retry && session.Configured;
        refresh.IsEnabled = visible && !session.Busy && !retry && session.Configured;
        var value = visible ? session.Summary : null;
        if (rewardsCard != null)
            rewardsCard.Visibility = actionsCard.Visibility = historyCard.Visibility = Visibility.Visible;
        // Authenticate and refresh are hidden while work runs and also once a summary is shown
        // with no failure or pending change; they reappear when there is something to recover
        // from.
        commands.Visibility = session.Busy || entering ||
            (value != null && session.Failure == null && session.Pending == null)
            ? Visibility.Collapsed : Visibility.Visible;
        codeEditor.Visibility = value != null && value.CanChange && !value.Changed ? Visibility.Visible : Visibility.Collapsed;
        if (changeCard != null) changeCard.Visibility = codeEditor.Visibility;
        // Once the summary reports the code as changed, an open editing sheet is closed because no
        // further change is offered.
        if (value != null && value.Changed) codeWindow?.Close();
        bool spinner = visible && (session.Busy || entering) && value == null;
        feedbackSpinner.Spin = spinner;
        feedbackSpinner.Visibility = spinner ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the feedback text at least 160 wide even before layout has given the pane a real
        // width.
        feedback.MaxWidth = Math.Max(160, ActualWidth - 40);
        feedbackRow.Visibility = string.IsNullOrWhiteSpace(feedback.Text) ? Visibility.Collapsed : Visibility.Visible;
        feedback.Visibility = string.IsNullOrWhiteSpace(feedback.Text) ? Visibility.Collapsed : Visibility.Visible;
        // With a summary, the rewards and live copy and QR actions are drawn. Otherwise a dash and
        // disabled placeholder rows keep the same layout.
        if (value != null)
        {
            rewards.Children.Add(Label("rewards"));
            foreach (var reward in value.Rewards)
                rewards.Children.Add(Value(UiText.Format("native_share_reward",
                    UiText.Get("native_share_plan_" + reward.Plan), reward.ReferrerDays, reward.ReferredDays), 14));
            rewards.Children.Add(Value(value.Terms, 14));
            var actions = new StackPanel();
            actions.Children.Add(CopyButton("copy_code", FontAwesomeIcon.Copy, value, value.Code));
            actions.Children.Add(CopyButton("copy_link", FontAwesomeIcon.Link, value, value.Url));
            actions.Children.Add(CopyButton("copy_message", FontAwesomeIcon.Clipboard, value, value.ShareText));
            var qr = Button("qr", FontAwesomeIcon.QrCode, ShowQr);
            qr.IsEnabled = ActionsAllowed && session.SummaryConfirmed;
            actions.Children.Add(qr);
            summary.Children.Add(actions);
        }
        else
        {
            rewards.Children.Add(Label("rewards")); rewards.Children.Add(Label("invite_description"));
            summary.Children.Add(Value("—", 18));
            var placeholders = new StackPanel();
            foreach (var key in new[] { "copy_code", "copy_link", "copy_message", "qr" })
            {
                var placeholder = Button(key, FontAwesomeIcon.Copy, () => Task.CompletedTask);
                placeholder.IsEnabled = false;
                placeholders.Children.Add(placeholder);
            }
            summary.Children.Add(placeholders);
        }
        // The code box, and with it the change entry and change command, is enabled only for a
        // confirmed, changeable summary with no pending change, no work running and no retry wait.
        code.IsEnabled = ActionsAllowed && session.SummaryConfirmed && value != null && value.CanChange && !value.Changed &&
            session.Pending == null && !session.Busy && !retry;
        if (changeEntry != null) changeEntry.IsEnabled = code.IsEnabled;
        UpdateCodeCommand();
        resolve.Visibility = cancelPending.Visibility = session.Pending == null ? Visibility.Collapsed : Visibility.Visible;
        resolve.IsEnabled = cancelPending.IsEnabled = visible && ActionsAllowed && session.SummaryConfirmed && session.Configured &&
            !session.NeedsAuthentication && !session.Busy && !retry;
        // History line precedence: loading, then failure, then capped, then an empty-history note
        // only after history has started.
        historyFeedback.Text = !visible ? "" : session.HistoryLoading || session.SummaryLoading ? UiText.Get("native_share_loading") :
            session.HistoryFailure != null ? Message(session.HistoryFailure) : session.HistoryCapped ? Message("history_capped") :
            session.HistoryStarted && session.History.Length == 0 ? Message("history_empty") : "";
        foreach (var record in visible ? session.History : Array.Empty<InviteRecord>())
        {
            // Statuses outside the known set are shown as unknown_status rather than looking up an
            // unexpected text key.
            string status = new[] { "pending_review", "granted", "rejected", "fraud_blocked", "revoked", "none" }.Contains(record.Status) ? record.Status : "unknown_status";
            history.Children.Add(Value(UiText.Format("native_share_record", UiText.Ltr(record.Username), UiText.Ltr(record.JoinedAt),
                UiText.Get(record.Paid ? "native_share_paid" : "native_share_unpaid"), Message(status), record.Days), 14));
        }
        // Load-more stays visible after a history failure so the user can retry, and otherwise
        // only while a cursor remains and the list is not capped.
        more.Visibility = value != null && (session.HistoryFailure != null || (session.Cursor != null && !session.HistoryCapped))
            ? Visibility.Visible : Visibility.Collapsed;
        more.IsEnabled = visible && !retry;
    }
    /// <summary>
    /// Builds a copy row bound to the summary it was drawn from. The click rechecks CanCopy against
    /// that captured summary, so a row left from an older summary copies nothing. After copying,
    /// the key is marked for two seconds and a render runs after the delay to drop the mark.
    /// </summary>
    private Button CopyButton(string key, FontAwesomeIcon icon, InviteSummary expected, string value)
    {
        var button = Button(key, icon, async () =>
        {
            if (!ActionsAllowed || !session.CanCopy(expected)) return;
            try { Clipboard.SetText(value, TextDataFormat.UnicodeText); ClientFeedbackOverlay.Show(Window.GetWindow(this), UiText.Get("native_share_copied"), null); copied[key] = DateTime.UtcNow.AddSeconds(2); await Task.Delay(2000); if (!disposed) Render(); }
            catch { feedback.Text = Message("copy_failed"); feedbackRow.Visibility = feedback.Visibility = Visibility.Visible; }
        });
        // When the row exposes its label through Tag inside a Grid, the label is swapped for a
        // title plus the copied value. The share message is shown as is; codes and links are
        // wrapped with UiText.Ltr.
        if (button.Tag is TextBlock label && label.Parent is Grid grid)
        {
            var text = new StackPanel();
            var title = Value(UiText.Get("native_share_" + key), 15); title.Margin = new Thickness(0,0,0,4); text.Children.Add(title);
            var link = Value(key == "copy_message" ? value : UiText.Ltr(value), 13);
            link.Foreground = ClientUi.Secondary; link.Margin = new Thickness(0);
            text.Children.Add(link);
            grid.Children.Remove(label); Grid.SetColumn(text, 1); grid.Children.Add(text);
        }
        button.IsEnabled = ActionsAllowed && session.CanCopy(expected);
        return button;
    }
    /// <summary>
    /// Copies only while the session accepts the given summary; a clipboard failure is shown in the
    /// feedback row.
    /// </summary>
    private Task Copy(InviteSummary expected, string value)
    {
        if (session.CanCopy(expected))
        {
            try { Clipboard.SetText(value, TextDataFormat.UnicodeText); }
            catch { feedback.Text = Message("copy_failed"); feedbackRow.Visibility = feedback.Visibility = Visibility.Visible; }
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Enables the change command only when the code box is enabled and the text is 4 to 30
    /// letters, digits, underscores or hyphens, anchored at both ends. The text must also differ
    /// from the current code ignoring case; "ab1" is too short, and "ABCD" against "abcd" counts as
    /// the same.
    /// </summary>
    private void UpdateCodeCommand()
    {
        var value = session.Summary;
        change.IsEnabled = code.IsEnabled && value != null && System.Text.RegularExpressions.Regex.IsMatch(code.Text, "\\A[A-Za-z0-9_-]{4,30}\\z") &&
            !string.Equals(value.Code, code.Text, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Loads the QR through Run, then shows it only if the activation, summary and PNG bytes are
    /// still valid.
    /// </summary>
    private async Task ShowQr()
    {
        qrWindow?.Close();
        int ticket = generation;
        await Run(session.LoadQrAsync);
        var expected = session.Summary; var png = session.Qr;
        if (!active || disposed || ticket != generation || expected == null || png == null || !session.CanCopy(expected)) return;
        try
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png, false))
            {
                // OnLoad decodes fully before the stream is disposed, and Freeze makes the bitmap
                // immutable before it is handed to the themed image.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            }
            // Decoding takes time, so copy permission and the exact PNG array reference are
            // checked again before the sheet opens.
            if (!session.CanCopy(expected) || png != session.Qr) return;
            qrWindow = ClientUi.Sheet(Window.GetWindow(this), UiText.Get("native_share_qr"), new Image
            { Source = ClientQRCode.Themed(image), Width = 280, Height = 280, Margin = new Thickness(20), Stretch = Stretch.Uniform }, true, false, false, false);
            qrWindow.Show();
        }
        catch { feedback.Text = Message("invalid_response"); feedbackRow.Visibility = feedback.Visibility = Visibility.Visible; }
    }
    /// <summary>
    /// Manual authentication. It captures a proof, reports login required when none is available,
    /// and wipes the proof characters after the attempt whether it succeeds or throws.
    /// </summary>
    private async Task Authenticate()
    {
        if (!active || disposed || !current() || session.Busy) return;
        var proof = NativeInviteEntryAuthentication.Capture(accountId, current);
        if (proof == null) { feedback.Text = UiText.Get("native_share_login_required"); feedbackRow.Visibility = feedback.Visibility = Visibility.Visible; return; }
        try { await Run(() => session.AuthenticateAsync(proof)); }
        finally { Array.Clear(proof, 0, proof.Length); }
    }
    /// <summary>
    /// Shows a modal confirmation sheet. It returns true only if the primary button was pressed;
    /// closing the sheet any other way leaves accepted false.
    /// </summary>
    private bool Confirm(string key, string detail)
    {
        bool accepted = false;
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(Value(UiText.Get("native_share_" + key) + "\n\n" + detail + "\n\n" + UiText.Get("native_share_code_hint"), 14));
        var sheet = ClientUi.Sheet(Window.GetWindow(this), UiText.Get("native_share_title"), body, true, false, true, false);
        body.Children.Add(ClientUi.Primary(UiText.Get("auth_password_confirmation"), () => { accepted = true; sheet.Close(); }, null));
        sheet.ShowDialog();
        return accepted;
    }
    /// <summary>
    /// Maps session codes to text keys. A few codes are redirected to shared messages, and anything
    /// outside the known list falls back to invalid_response, so an unexpected code never looks up
    /// a missing key.
    /// </summary>
    private static string Message(string code)
    {
        if (code == "reauthentication_required" || code == "invalid_credentials") return UiText.Get("native_share_login_required");
        if (code == "member_cannot_invite") return UiText.Get("native_share_child_forbidden");
        if (code == "same_code") return UiText.Get("native_share_code_hint");
        if (code == "resolve_account_operation_first") return UiText.Get("native_share_resolve_account_operation_first");
        var known = new[] { "unavailable", "reauthentication_required", "invalid_credentials", "invite_disabled",
            "code_change_used", "code_in_use", "code_conflict", "rate_limited", "invalid_request", "invalid_response",
            "storage_error", "network_error", "cancelled", "pending", "changed_reauthenticate", "operation_cancelled", "operation_rejected", "history_capped",
            "history_empty", "pending_review", "granted", "rejected", "fraud_blocked", "revoked", "none", "unknown_status", "copy_failed" };
        return UiText.Get("native_share_" + (known.Contains(code) ? code : "invalid_response"));
    }
    /// <summary>
    /// Uses the reference-based hash, so the fingerprint tracks object identity rather than value
    /// equality.
    /// </summary>
    private static int IdentityOf(object value) => value == null ? 0 : RuntimeHelpers.GetHashCode(value);
    private static TextBlock Text() => new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,6) };
    private static TextBlock Value(string value, double size = 14) { var text = Text(); text.Text = value; text.FontSize = size; return text; }
    private static TextBlock Label(string key) => Value(UiText.Get("native_share_" + key), 14);
    /// <summary>
    /// Creates a labelled row with tooltip and automation name. Exceptions from the action are
    /// swallowed so a failing click cannot escape the async handler.
    /// </summary>
    private static Button Button(string key, FontAwesomeIcon icon, Func<Task> action)
    {
        var button = ClientUi.Row(UiText.Get("native_share_" + key), async () =>
        {
            try { await action(); } catch { }
        }, icon, out var label, out var _);
        button.ToolTip = UiText.Get("native_share_" + key);
        AutomationProperties.SetName(button, UiText.Get("native_share_" + key));
        return button;
    }
    /// <summary>
    /// Idempotent teardown. Bumping generation and clearing active makes any still-running async
    /// work skip its UI updates; the timer, session and sheets are closed and cached content
    /// cleared.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; disposed = true; active = false; generation++;
        timer.Stop(); session?.Dispose(); codeWindow?.Close(); credentialWindow?.Close(); qrWindow?.Close(); code.Clear(); summary.Children.Clear(); history.Children.Clear();
    }
}
