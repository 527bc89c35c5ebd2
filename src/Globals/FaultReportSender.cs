/*
 * Packages the local diagnostic logs into a zip, uploads it and files a support ticket for the
 * signed-in account. It shows a covering progress overlay while it works and a receipt sheet when
 * it is done. SendAsync runs confirmation, packaging, upload and ticket creation in order, and
 * checks EnsureCurrent after each await so that a logout or an account or device switch aborts the
 * send. Completed steps are kept in a static Job tied to account and device, so a retry reuses
 * them. A static flag keeps a second call from starting while one is running.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Renmenia.Globals
{
    internal static class FaultReportSender
    {
        internal static async Task SendAsync(Window owner)
        {
            if (sending) return;
            // Guests and sessions without credentials get a relogin prompt and no report.
            if (Global.AuthenticatedGuest || !ClientV2Session.Shared.State.HasCredentials)
            {
                ClientFeedbackOverlay.Show(owner, UiText.Get("auth_relogin"));
                return;
            }
            sending = true;
            Grid overlay = null, parent = null;
            try
            {
                // Nothing is packaged or sent unless the user confirms; returning here still runs
                // the finally block, which resets the sending flag.
                if (!ConfirmSubmission(owner))
                {
                    FileLogger.Log("Support", "Automatic report cancelled before packaging");
                    return;
                }
                var progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = 260, Height = 7, Foreground = ClientUi.Blue, Background = new SolidColorBrush(Color.FromRgb(229, 229, 234)), Margin = new Thickness(0, 10, 0, 0) };
                var note = new TextBlock { Text = UiText.Get("fault_sending") + " 0%", Foreground = Brushes.Black, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
                overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(105, 255, 255, 255)) };
                var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                panel.Children.Add(new ClientEightDotLoading());
                panel.Children.Add(progress); panel.Children.Add(note);
                overlay.Children.Add(panel);
                // The overlay is attached to the first Grid found in the window content; when none
                // is found, the send still proceeds without visible progress.
                parent = Root(owner?.Content as FrameworkElement);
                if (parent != null)
                {
                    // Spanning every row and column at the highest z-index makes the overlay cover
                    // the whole grid; Math.Max keeps each span at least 1 for grids with no
                    // definitions.
                    Grid.SetRowSpan(overlay, Math.Max(1, parent.RowDefinitions.Count));
                    Grid.SetColumnSpan(overlay, Math.Max(1, parent.ColumnDefinitions.Count));
                    Panel.SetZIndex(overlay, int.MaxValue);
                    parent.Children.Add(overlay);
                }

                var account = Global.LoggedUserId;
                var device = ClientV2Session.Shared.State.DeviceId;
                // A Job is reused only for the same account and device; otherwise the old zip is
                // deleted and a fresh Job gets new request and upload ids.
                if (pending == null || pending.Account != account || pending.Device != device)
                {
                    Cleanup();
                    pending = new Job { Account = account, Device = device };
                }
                var job = pending;
                var meInfo = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "auth_me", new JObject(), "GET");
                // Throws AUTH_REQUIRED if the session changed during the await, which lands in the
                // catch and aborts the send.
                EnsureCurrent(job);
                job.Email = (string)meInfo["account"]?["email"];
                if (!ValidEmail(job.Email)) throw new ClientV2Failure("CONTACT_EMAIL_REQUIRED");
                // Packaging is skipped when an earlier attempt of this Job already produced a zip
                // that still exists on disk.
                if (job.Path == null || !File.Exists(job.Path))
                {
                    job.Path = Path.Combine(Path.GetTempPath(), "Zalrilio_FaultReport_" + job.RequestId + ".zip");
                    var packaged = await Task.Run(() => FileLogger.ExportLogsToZip(job.Path)); EnsureCurrent(job);
                    if (packaged == null || !File.Exists(packaged) || new FileInfo(packaged).Length == 0) throw new ClientV2Failure("DIAGNOSTIC_PACK_FAILED");
                }
                // A stored file id means the upload already succeeded earlier, so only the ticket
                // step is retried, with the same UploadId as before.
                if (job.FileId == null)
                {
                    // Upload progress from 0 to 1 is scaled into 0 to 95 percent, leaving the last
                    // 5 for the ticket step; e.g. 0.5 gives 47.5, shown as 47%. Progress<T> posts
                    // the callback to the context captured here, so the controls are updated on
                    // the UI thread.
                    var report = new Progress<double>(value =>
                    {
                        progress.Value = Math.Min(95, value * 95);
                        note.Text = UiText.Get("fault_sending") + " " + ((int)progress.Value) + "%";
                    });
                    var uploaded = await Task.Run(() => ClientV2Session.Shared.UploadAsync(Global.APP_API_URL, job.Path, job.UploadId, report, System.Threading.CancellationToken.None)); EnsureCurrent(job);
                    job.FileId = (string)uploaded["file_id"];
                    if (string.IsNullOrEmpty(job.FileId)) throw new ClientV2Failure("UPLOAD_RECEIPT_MISSING");
                }
                progress.Value = 95; note.Text = UiText.Get("fault_sending") + " 95%";
                var body = new JObject
                {
                    ["subject"] = UiText.Get("fault_form_button"), ["body"] = UiText.Get("fault_manual_description"),
                    ["contact_email"] = job.Email, ["request_id"] = job.RequestId, ["file_ids"] = new JArray(job.FileId),
                    ["diagnostics"] = new JObject { ["full_probe_snapshot_in_diagnostic_zip"] = true, ["app_version"] = "20.20.0", ["build_no"] = "2500" }
                };
                var result = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "ticket_create", body, "POST"); EnsureCurrent(job);
                var number = (string)result["ticket_no"];
                // A missing or false accepted flag, or a blank ticket number, counts as failure,
                // and the Job and its upload are kept for a retry.
                if (!((bool?)result["accepted"]).GetValueOrDefault() || string.IsNullOrWhiteSpace(number)) throw new ClientV2Failure("TICKET_RECEIPT_MISSING");
                FileLogger.Log("Support", "Automatic report accepted account=" + account + " ticket_no=" + number + " attachment_count=1 request_id=" + job.RequestId);
                progress.Value = 100; note.Text = UiText.Get("fault_upload_complete") + " 100%";
                await Task.Delay(300);
                // Success deletes the zip and clears the Job, so the next report starts from
                // scratch.
                Cleanup();
                if (parent != null) parent.Children.Remove(overlay);
                overlay = null;
                ShowReceipt(owner, number);
                await TicketUnreadState.RefreshAsync();
            }
            catch (Exception error)
            {
                if (parent != null && overlay != null) parent.Children.Remove(overlay);
                overlay = null;
                var message = UiText.Get("fault_failed");
                // Only a missing or malformed account email gets its own message; every other
                // failure shows the generic one.
                if (error is ClientV2Failure failure && failure.Code == "CONTACT_EMAIL_REQUIRED") message = UiText.Get("fault_invalid_email");
                ClientFeedbackOverlay.Show(owner, message);
                FileLogger.Log("Support", "Automatic report failed type=" + error.GetType().Name + (error is ClientV2Failure clientFailure ? " code=" + clientFailure.Code : ""));
            }
            finally
            {
                if (parent != null && overlay != null) parent.Children.Remove(overlay);
                sending = false;
            }
        }
        /// <summary>
        /// Shows a modal confirmation sheet and returns true only if the send button closed it;
        /// cancel or any other close leaves confirmed false.
        /// </summary>
        private static bool ConfirmSubmission(Window owner)
        {
            var confirmed = false;
            Window sheet = null;
            var body = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
            body.Children.Add(new TextBlock { Text = UiText.Get("fault_confirm_body"), FontSize = 15, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
            body.Children.Add(ClientUi.Primary(UiText.Get("fault_confirm_send"), () =>
            {
                confirmed = true;
                sheet.Close();
            }));
            var cancel = ClientUi.Primary(UiText.Get("auth_cancel"), () => sheet.Close(), Brushes.White);
            cancel.Foreground = ClientUi.Blue;
            body.Children.Add(cancel);
            sheet = BottomActionSheet(owner, UiText.Get("fault_confirm_title"), body);
            sheet.ShowDialog();
            return confirmed;
        }
        /// <summary>
        /// Positions the sheet after its first render, when its actual size is known: centered on
        /// the owner, bottom-aligned to it, then slid up 24 pixels over 150 ms. If the sheet is
        /// taller than the owner, Math.Max pins its top to the owner's top.
        /// </summary>
        private static Window BottomActionSheet(Window owner, string title, UIElement body)
        {
            var sheet = ClientUi.Sheet(owner, title, body, false, true, false, false);
            sheet.WindowStartupLocation = WindowStartupLocation.Manual;
            sheet.ContentRendered += delegate
            {
                sheet.Left = owner.Left + (owner.ActualWidth - sheet.ActualWidth) / 2;
                var target = owner.Top + Math.Max(0, owner.ActualHeight - sheet.ActualHeight);
                sheet.Top = target;
                sheet.BeginAnimation(Window.TopProperty, new DoubleAnimation(target + 24, target, TimeSpan.FromMilliseconds(150)));
            };
            return sheet;
        }
        private static void ShowReceipt(Window owner, string number)
        {
            Window sheet = null;
            var body = new StackPanel { Margin = new Thickness(18, 8, 18, 18) };
            var card = new StackPanel { Margin = new Thickness(16) };
            // Forces left-to-right flow so the ticket number is not mirrored in a right-to-left
            // layout.
            card.Children.Add(new TextBlock { Text = number, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Black, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.LeftToRight });
            card.Children.Add(new TextBlock { Text = UiText.Get("fault_report_accepted"), FontSize = 15, Foreground = Brushes.Black, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
            body.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromArgb(242, 220, 239, 255)), Child = card });
            body.Children.Add(ClientUi.Primary(UiText.Get("btn_close"), () => sheet.Close()));
            sheet = ClientUi.Sheet(owner, UiText.Get("fault_upload_complete"), body, true, false, true, false);
            sheet.ShowDialog();
        }
        private static bool ValidEmail(string value) { return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"); }

        private static void EnsureCurrent(Job job)
        {
            if (Global.AuthenticatedGuest || Global.LoggedUserId != job.Account || ClientV2Session.Shared.State.DeviceId != job.Device || !ClientV2Session.Shared.State.HasCredentials) throw new ClientV2Failure("AUTH_REQUIRED");
        }
        private static void Cleanup()
        {
            // Deletion errors are swallowed so cleanup cannot interrupt a send; pending is cleared
            // either way.
            try { if (pending?.Path != null) File.Delete(pending.Path); } catch { }
            pending = null;
        }
        /// <summary>
        /// Unwraps Decorator and ContentControl layers until a Grid is found; any other element
        /// ends the search with null.
        /// </summary>
        private static Grid Root(FrameworkElement view)
        {
            if (view is Grid grid) return grid;
            if (view is Decorator decorator) return Root(decorator.Child as FrameworkElement);
            if (view is ContentControl content) return Root(content.Content as FrameworkElement);
            return null;
        }
        private sealed class Job
        {
            /// <summary>
            /// RequestId and UploadId are generated once per Job, so they stay fixed across
            /// retries; Path and FileId record the steps already completed.
            /// </summary>
            internal string Account, Device, Email, RequestId = Guid.NewGuid().ToString("N"), UploadId = Guid.NewGuid().ToString("N"), Path, FileId;
        }
        private static Job pending;
        private static bool sending;
    }
}
