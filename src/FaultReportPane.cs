/*
 * Builds a support-ticket form that collects a description, optional attachments and, in
 * diagnostic or recovery mode, a contact email, then sends them to the server. In diagnostic mode
 * the first Loaded event exports a log zip into a private temp folder, and the zip is sent
 * alongside the user's files. Submit checks the input and limits, then uploads each file and posts
 * a create or reply ticket. A recovery submit is handed to ClientAccountRecovery instead. Uploads
 * are cached by file version and the request id is reused, so a retry with unchanged content
 * repeats no finished upload and sends the same ticket request. The flags preparing, sending and
 * accepted gate input, and Cleanup deletes the zip once the control is unloaded and idle.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FontAwesome.WPF;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;
using Renmenia.Views;

namespace Renmenia
{
    internal sealed class FaultReportPane : UserControl
    {
        private readonly ProfileWindow owner;
        private readonly string replyTo;
        private readonly Action completed;
        private readonly bool recovery;
        private readonly bool diagnostics;
        private readonly TextBox contact = new TextBox { MinHeight = 38, FontSize = 14, Padding = new Thickness(9), Margin = new Thickness(0, 8, 0, 6) };
        private string verifiedEmail;
        private readonly WrapPanel filesPanel = new WrapPanel();
        private readonly TextBox description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 130, MaxLength = 20000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12), FontSize = 14 };
        private readonly ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Height = 6, Margin = new Thickness(0, 12, 0, 0) };
        private readonly List<string> files = new List<string>();
        /// <summary>
        /// Maps a file version key from Version to the file_id the server returned, so a retry
        /// after a failure skips files that already finished uploading.
        /// </summary>
        private readonly Dictionary<string, string> uploaded = new Dictionary<string, string>();
        /// <summary>
        /// Holds one upload request id per file version, kept across retries so a repeated upload
        /// of the same unchanged file sends the same id.
        /// </summary>
        private readonly Dictionary<string, string> uploadRequests = new Dictionary<string, string>();
        /// <summary>
        /// Each button starts with the shared blue style; attach is restyled later as a borderless
        /// text link.
        /// </summary>
        private readonly Button attach = ActionButton("auth_attach_files"), send = ActionButton("auth_send"), email = ActionButton("fault_email_button");
        private CancellationTokenSource cancellation;
        /// <summary>
        /// preparing covers the zip export and sending covers a submit; both block Submit and delay
        /// Cleanup. Once accepted is set, SetEnabled keeps input locked for good.
        /// </summary>
        private bool initialized, preparing, sending, accepted, preserveDiagnostics;
        /// <summary>
        /// requestId is sent with every ticket attempt and is replaced only when the fingerprint of
        /// title, body and file versions changes between attempts.
        /// </summary>
        private string requestId = Guid.NewGuid().ToString("N"), fingerprint, diagnosticPath;
        private readonly string tempDirectory = Path.Combine(Path.GetTempPath(), "Zalrilio-report-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// With no arguments the pane is a plain diagnostic report: a red theme, the banner, the
        /// default description and a required contact email. Passing includeDiagnostics false with
        /// recovery true gives the account recovery form.
        /// </summary>
        internal FaultReportPane(ProfileWindow owner = null, bool includeDiagnostics = true, string replyTo = null, Action completed = null, bool recovery = false)
        {
            this.owner = owner;
            this.replyTo = replyTo;
            this.completed = completed;
            this.recovery = recovery;
            diagnostics = includeDiagnostics;
            var panel = new StackPanel { Margin = new Thickness(18) };
            if (includeDiagnostics)
            {
                panel.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Image/zalrilio_banner_white.png")), Width = 220, Height = 54, Margin = new Thickness(0, 0, 0, 12), Stretch = System.Windows.Media.Stretch.Uniform });
                panel.Children.Add(new TextBlock { Text = UiText.Get("fault_startup_action"), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), FontSize = 15 });
                panel.Children.Add(new TextBlock { Text = "ⓘ " + UiText.Get("fault_diagnostics_collected"), Foreground = new SolidColorBrush(Color.FromArgb(205, 255, 255, 255)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), FontSize = 13 });
                description.Text = UiText.Get("fault_default_description");
            }
            description.MinHeight = 190;
            var descriptionFrame = new Grid();
            descriptionFrame.Children.Add(description);
            var hint = new TextBlock { Text = UiText.Get(recovery ? "recovery_hint" : "auth_ticket_body"), Foreground = new SolidColorBrush(Color.FromRgb(199, 199, 204)), Margin = new Thickness(7), IsHitTestVisible = false, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
            // The placeholder hint sits over the text box in the same Grid and shows only while
            // the box is empty. It starts hidden in diagnostic mode because the default
            // description fills the box.
            hint.Visibility = description.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            descriptionFrame.Children.Add(hint);
            description.TextChanged += (s, e) => hint.Visibility = description.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetHelpText(description, UiText.Get("auth_ticket_body"));
            panel.Children.Add(descriptionFrame);
            var attachmentLabel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            attachmentLabel.Children.Add(new ImageAwesome { Icon = FontAwesomeIcon.Paperclip, Width = 13, Height = 13, Foreground = ClientUi.Blue, Margin = new Thickness(0,0,7,0) });
            attachmentLabel.Children.Add(new TextBlock { Text = UiText.Get("auth_attach_files"), VerticalAlignment = VerticalAlignment.Center });
            attach.Content = attachmentLabel;
            panel.Children.Add(filesPanel);
            // The contact field appears only in the modes where Submit checks it as an email;
            // other tickets use the account email fetched on load.
            if (includeDiagnostics || recovery)
            {
                AutomationProperties.SetName(contact, UiText.Get("fault_contact_email"));
                var contactFrame = new Grid();
                contactFrame.Children.Add(contact);
                var contactHint = new TextBlock { Text = UiText.Get("fault_contact_email"), IsHitTestVisible = false, Margin = new Thickness(10, 16, 10, 0), Foreground = recovery || includeDiagnostics ? new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)) : new SolidColorBrush(Color.FromRgb(170, 170, 175)) };
                contactFrame.Children.Add(contactHint);
                contact.TextChanged += (s, e) => contactHint.Visibility = contact.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                panel.Children.Add(contactFrame);
            }
            attach.Background = Brushes.Transparent; attach.Foreground = ClientUi.Blue; attach.BorderThickness = new Thickness(0); attach.Padding = new Thickness(0,7,4,7);
            if (recovery || includeDiagnostics)
            {
                Background = ClientUi.Red;
                description.Foreground = contact.Foreground = Brushes.White;
                description.Background = contact.Background = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255));
                hint.Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255));
                attach.Foreground = Brushes.White;
            }
            var bottom = new Grid(); bottom.ColumnDefinitions.Add(new ColumnDefinition()); bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            attach.HorizontalAlignment = HorizontalAlignment.Left;
            send.MinWidth = 100;
            Grid.SetColumn(send, 1);
            bottom.Children.Add(attach);
            bottom.Children.Add(send);
            panel.Children.Add(bottom); panel.Children.Add(progress); panel.Children.Add(status); panel.Children.Add(email);
            email.Visibility = Visibility.Collapsed;
            attach.Click += (s, e) => AddFiles();
            send.Click += async (s, e) => await Submit();
            email.Click += (s, e) => Mail();
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Loaded can fire again when the control is re-attached, so the diagnostic zip is
            // built only on the first load after each Cleanup.
            Loaded += async (s, e) =>
            {
                // Once the zip export ends, success or not, preparing is cleared and the controls
                // are enabled again. If the control was unloaded in the meantime, Cleanup runs
                // then, since Unloaded skipped it while preparing was set.
                if (initialized) return;
                initialized = true;
                if (!includeDiagnostics)
                {
                    SetEnabled(true);
                    // Looks up the signed-in account's email for ordinary tickets; any failure is
                    // ignored and leaves verifiedEmail null, which later makes the ticket carry no
                    // contact email and show the generic receipt.
                    if (!recovery) try { var me = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "auth_me", new JObject(), "GET"); verifiedEmail = (string)me["account"]?["email"]; } catch { }
                    return;
                }
                // The form stays disabled while the logs are zipped on a worker thread, so Submit
                // cannot run before diagnosticPath points at a finished file.
                preparing = true; SetEnabled(false);
                try
                {
                    Directory.CreateDirectory(tempDirectory);
                    diagnosticPath = Path.Combine(tempDirectory, "Zalrilio_FaultReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                    // A null result from the export is treated as failure: a message is shown, but
                    // the path is kept and Submit adds the zip only if the file exists.
                    if (await Task.Run(() => FileLogger.ExportLogsToZip(diagnosticPath)) == null) status.Text = UiText.Get("report_fault_fail");
                }
                catch { status.Text = UiText.Get("report_fault_fail"); }
                finally { preparing = false; SetEnabled(true); RenderFiles(); if (!IsLoaded) Cleanup(); }
            };
            // Hiding the pane in the middle of a send cancels the uploads; the ticket call itself
            // runs without this token.
            IsVisibleChanged += (s, e) => { if (!IsVisible && sending) cancellation?.Cancel(); };
            // Cleanup is delayed while a send or export is running; those paths call it from their
            // own finally once they see IsLoaded is false.
            Unloaded += (s, e) => { cancellation?.Cancel(); if (!sending && !preparing) Cleanup(); };
        }
        private static TextBlock Label(string key) => new TextBlock { Text = UiText.Get(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 7), Foreground = Brushes.DimGray, FontSize = 13 };
        private static Button ActionButton(string key) => new Button { Content = UiText.Get(key), MinHeight = 42, Margin = new Thickness(0, 8, 0, 4), Background = new SolidColorBrush(Color.FromRgb(0,122,255)), Foreground = Brushes.White };
        /// <summary>
        /// accepted overrides the argument, so after a successful send the buttons stay disabled
        /// and the description stays read-only.
        /// </summary>
        private void SetEnabled(bool enabled) { attach.IsEnabled = send.IsEnabled = enabled && !accepted; description.IsReadOnly = !enabled || accepted; }
        /// <summary>
        /// Builds a key from path, size and last write time, e.g. "C:\a.png|1024|T" for a 1024-byte
        /// file written at tick T, so editing a file between retries gives it a new key and forces
        /// a fresh upload.
        /// </summary>
        private string Version(string path) { var info = new FileInfo(path); return path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks; }
        private void RenderFiles()
        {
            filesPanel.Children.Clear();
            foreach (var file in files)
            {
                // selected copies the loop variable so each tile's remove handler removes its own
                // file.
                var selected = file; var tile = new Grid { Width = 88, Height = 88, Margin = new Thickness(0,0,10,10), ToolTip = Path.GetFileName(file) };
                tile.Children.Add(new System.Windows.Controls.Border { Background = new SolidColorBrush(Color.FromRgb(0xec,0xf0,0xf6)), CornerRadius = new CornerRadius(10) });
                var extension = Path.GetExtension(file).ToLowerInvariant();
                // Shows ZIP for zips, a play sign for the listed video types and DOC for
                // everything else; images get this label too, covered by the thumbnail when it
                // loads.
                TextBlock label = new TextBlock { Text = extension == ".zip" ? "ZIP" : new[] { ".mp4", ".mov", ".mkv", ".webm", ".avi" }.Contains(extension) ? "▶" : "DOC", FontSize = 19, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
                tile.Children.Add(label);
                if (new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" }.Contains(extension))
                {
                    // OnLoad reads the whole image at once and Freeze makes it immutable, so the
                    // file is not left open; decoding at 160 pixels wide keeps memory small for an
                    // 88-pixel tile. Any decode error leaves just the text label.
                    try { var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = 160; bitmap.UriSource = new Uri(file); bitmap.EndInit(); bitmap.Freeze(); tile.Children.Add(new Image { Source = bitmap, Stretch = Stretch.UniformToFill, Margin = new Thickness(4), ClipToBounds = true }); } catch { }
                }
                AutomationProperties.SetName(tile, Path.GetFileName(file));
                // Remove buttons are disabled during a send and after acceptance, which is why
                // Submit and its finally call RenderFiles again.
                var remove = new Button { Content = new ImageAwesome { Icon = FontAwesomeIcon.Close, Width = 10, Height = 10, Foreground = Brushes.Black }, Style = Application.Current.TryFindResource("SheetClose") as Style, Width = 24, Height = 24, MinHeight = 24, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsEnabled = !sending && !accepted, Background = Brushes.White, Foreground = Brushes.DimGray };
                AutomationProperties.SetName(remove, UiText.Get("auth_remove_attachment"));
                // Only user files are listed here; the diagnostic zip never appears as a tile and
                // cannot be removed.
                remove.Click += (s, e) => { files.Remove(selected); RenderFiles(); };
                tile.Children.Add(remove);
                filesPanel.Children.Add(tile);
            }
        }
        private void AddFiles()
        {
            var dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = true, Title = UiText.Get("auth_attach_files") };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // Duplicates are skipped by exact path match, so the same file picked twice is listed
            // once.
            foreach (var item in dialog.FileNames) if (!files.Contains(item)) files.Add(item);
            RenderFiles();
        }
        private async Task Submit()
        {
            if (sending || preparing || accepted) return;
            // The title is the body with every whitespace run collapsed to one space, e.g. "App
            // crash\n\n on start" becomes "App crash on start", then cut to its first 80
            // characters.
            string body = description.Text.Trim(), title = Regex.Replace(body, @"\s+", " ");
            if (title.Length > 80) title = title.Substring(0, 80);
            // A submit needs text or at least one user file; the diagnostic zip alone does not
            // count.
            if (title.Length == 0 && files.Count == 0)
            {
                status.Text = UiText.Get("auth_ticket_body");
                ClientFeedbackOverlay.Show(Window.GetWindow(this), status.Text);
                return;
            }
            string contactEmail = contact.Text.Trim();
            if ((diagnostics || recovery) && !Regex.IsMatch(contactEmail, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            {
                ClientFeedbackOverlay.Show(Window.GetWindow(this), UiText.Get("fault_invalid_email"));
                return;
            }
            // The diagnostic zip is added after the user's files, only in diagnostic mode and only
            // if the export produced the file.
            var selected = files.Concat(diagnostics && diagnosticPath != null && File.Exists(diagnosticPath) ? new[] { diagnosticPath } : new string[0]).ToArray();
            long total = 0;
            try
            {
                // Limits are at most 10 files, each between 1 byte and 200 MiB, and 500 MiB in
                // total; three 190 MiB files each pass, but their 570 MiB total is refused.
                if (selected.Length > 10) throw new ClientV2Failure("FILE_COUNT_LIMIT");
                foreach (var file in selected)
                {
                    var info = new FileInfo(file);
                    if (!info.Exists || info.Length <= 0 || info.Length > 200L * 1024 * 1024) throw new ClientV2Failure("FILE_TOO_LARGE");
                    total += info.Length;
                }
                if (total > 500L * 1024 * 1024) throw new ClientV2Failure("FILE_TOO_LARGE");
            }
            catch (ClientV2Failure error)
            {
                status.Text = UiText.Get(error.Code == "FILE_COUNT_LIMIT" ? "auth_file_count_limit" : "auth_file_limit");
                ClientFeedbackOverlay.Show(Window.GetWindow(this), status.Text);
                return;
            }
            catch { status.Text = UiText.Get("auth_file_limit"); return; }
            // An empty title can only occur here when files are attached, so it falls back to a
            // fixed localized subject.
            if (title.Length == 0) title = UiText.Get(recovery ? "forgot_password" : "auth_new_ticket");
            // Each submit gets a new token source, so a cancel from an earlier attempt does not
            // stop this one.
            cancellation?.Dispose(); cancellation = new CancellationTokenSource(); var token = cancellation.Token;
            sending = true; SetEnabled(false); RenderFiles(); email.Visibility = Visibility.Collapsed; progress.Visibility = Visibility.Visible; progress.Value = 0;
            status.Visibility = Visibility.Visible; status.Foreground = Brushes.DimGray;
            try
            {
                if (recovery)
                {
                    // A recovery request takes the whole file list in one call and skips the
                    // upload cache and fingerprint below; success locks the form and leaves it to
                    // the overlay's callback.
                    await ClientAccountRecovery.SendAsync(contactEmail, body, selected, requestId, new Progress<double>(value => progress.Value = value), token);
                    accepted = true;
                    progress.Visibility = status.Visibility = Visibility.Collapsed;
                    ClientFeedbackOverlay.Show(Window.GetWindow(this), UiText.Format("recovery_banner", contactEmail), () => completed?.Invoke());
                    return;
                }
                // If the title, body or any file version differs from the last attempt, requestId
                // is renewed so the server sees a new request; an unchanged retry keeps the old
                // id.
                string fingerprint = title + "\n" + body + "\n" + string.Join("\n", selected.Select(Version));
                if (this.fingerprint != null && this.fingerprint != fingerprint) requestId = Guid.NewGuid().ToString("N");
                this.fingerprint = fingerprint;
                long uploadedBytes = 0; var ids = new JArray();
                foreach (var file in selected)
                {
                    token.ThrowIfCancellationRequested(); string key = Version(file), id;
                    if (!uploaded.TryGetValue(key, out id))
                    {
                        // The upload request id is created the first time a file version is
                        // uploaded and reused on each later try of that version.
                        if (!uploadRequests.TryGetValue(key, out string uploadRequest)) uploadRequests[key] = uploadRequest = Guid.NewGuid().ToString("N");
                        long offset = uploadedBytes, length = new FileInfo(file).Length;
                        // Overall progress fills 0 to 95, leaving the rest for the ticket call.
                        // With total 100 MB, a 40 MB file already sent and a 60 MB file half done,
                        // (40 + 0.5 × 60) / 100 × 95 = 66.5, shown as 66%.
                        Progress<double> report = new Progress<double>(value => { progress.Value = Math.Min(95, (offset + value * length) / Math.Max(1, total) * 95); status.Text = UiText.Get("fault_sending") + " " + ((int)progress.Value) + "%"; });
                        id = (string)(await Task.Run(() => ClientV2Session.Shared.UploadAsync(Global.APP_API_URL, file, uploadRequest, report, token)))["file_id"];
                        // A reply without a file_id counts as a failed upload, so nothing is
                        // cached and the next attempt uploads the file again.
                        if (string.IsNullOrEmpty(id)) throw new ClientV2Failure("UPLOAD_RECEIPT_MISSING");
                        uploaded[key] = id;
                    }
                    // Cached files still add their size to uploadedBytes, so progress for later
                    // files starts from the right offset.
                    ids.Add(id); uploadedBytes += new FileInfo(file).Length;
                }
                token.ThrowIfCancellationRequested(); progress.Value = 95; status.Text = UiText.Get("fault_sending") + " 95%";
                // Diagnostic tickets use the typed contact and others use the account email. The
                // flag for the full snapshot is true only when the zip is part of this send.
                var ticket = new JObject { ["subject"] = title, ["body"] = body, ["contact_email"] = diagnostics ? contactEmail : verifiedEmail, ["request_id"] = requestId, ["file_ids"] = ids, ["diagnostics"] = new JObject { ["full_probe_snapshot_in_diagnostic_zip"] = diagnosticPath != null && selected.Contains(diagnosticPath), ["probe_report_count"] = ClientProbes.Snapshot().Count, ["app_version"] = "20.20.0", ["build_no"] = "2500" } };
                if (replyTo != null) ticket["ticket_id"] = replyTo;
                // The ticket call gets no cancel token, so once every upload is done, hiding or
                // unloading the pane no longer stops the ticket.
                var result = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, replyTo == null ? "ticket_create" : "ticket_reply", ticket, "POST", false, CancellationToken.None);
                var number = (string)result["ticket_no"];
                // A new ticket needs both accepted true and a ticket number, while a reply needs
                // only accepted.
                if (((bool?)result["accepted"]) != true || (replyTo == null && string.IsNullOrEmpty(number))) throw new ClientV2Failure("TICKET_RECEIPT_MISSING");
                accepted = true;
                progress.Value = 100;
                progress.Visibility = status.Visibility = Visibility.Collapsed;
                string account = diagnostics ? contactEmail : verifiedEmail;
                string message = string.IsNullOrEmpty(account) ? UiText.Get("fault_received") : UiText.Format("recovery_banner", account);
                email.Visibility = Visibility.Collapsed;
                // The receipt overlay is shown only while the pane is visible; its callback checks
                // again and then runs completed or, if none was given, opens the owner's ticket
                // list.
                if (IsVisible) ClientFeedbackOverlay.Show(Window.GetWindow(this), message, () => { if (IsVisible) { if (completed != null) completed(); else owner?.ShowMyTickets(); } });
                FileLogger.Log("Support", "Ticket accepted number=" + number + " attachments=" + selected.Length);
            }
            catch (OperationCanceledException) { if (IsVisible) status.Text = UiText.Get("auth_cancel"); }
            catch (Exception error)
            {
                // Server failures add the message for their code; other exceptions show only the
                // general failure text.
                status.Foreground = Brushes.Firebrick; status.FontSize = 15; status.FontWeight = FontWeights.SemiBold; status.Text = UiText.Get("fault_failed") + (error is ClientV2Failure ? "\n" + ClientAuthText.Message(((ClientV2Failure)error).Code) : "");
                // After any failure the email button is offered as a fallback.
                email.Visibility = Visibility.Visible;
                if (IsVisible) ClientFeedbackOverlay.Show(Window.GetWindow(this), status.Text);
                FileLogger.Log("Support", "Ticket submission failed type=" + error.GetType().Name);
            }
            finally
            {
                sending = false;
                // The progress bar stays visible after an accepted ticket and is hidden in every
                // other outcome.
                if (!accepted) progress.Visibility = Visibility.Collapsed;
                SetEnabled(true);
                RenderFiles();
                // This finally runs Cleanup when the control was unloaded during the send, since
                // the Unloaded handler skipped it then.
                if (!IsLoaded) Cleanup();
            }
        }
        private void Mail()
        {
            // After the mail fallback has been used, Cleanup stops deleting the diagnostic zip.
            preserveDiagnostics = true;
            // The mail body holds the description plus the user files' paths, one per line; the
            // files are not attached and the zip path is not listed.
            string emailBody = description.Text + "\n\n" + string.Join("\n", files);
            // Subject and body are percent-encoded so line breaks and symbols survive in the
            // mailto link; a failure to open a mail handler shows a message.
            string mailto = "mailto:support@helpdesk.example?subject=" + Uri.EscapeDataString(UiText.Get("report_fault_title")) + "&body=" + Uri.EscapeDataString(emailBody);
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailto) { UseShellExecute = true }); }
            catch { status.Text = UiText.Get("fault_no_mail"); }
        }
        private void Cleanup()
        {
            // With preserveDiagnostics set, nothing is deleted and initialized stays true, so
            // later loads do not build a new zip.
            if (preserveDiagnostics) return;
            // The zip is deleted below, so a later re-attach builds it again.
            initialized = false;
            // The temp folder is removed only when it is empty after the zip is deleted; any file
            // system error is ignored.
            try { if (diagnosticPath != null && File.Exists(diagnosticPath)) File.Delete(diagnosticPath); if (Directory.Exists(tempDirectory) && Directory.GetFileSystemEntries(tempDirectory).Length == 0) Directory.Delete(tempDirectory); } catch { }
        }
    }
}
