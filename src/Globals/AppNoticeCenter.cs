/*
 * Keeps a per-account feed of in-app notices from a remote endpoint, tracks which are read,
 * received and toasted, and saves that state to a per-account JSON file under local application
 * data. AcceptLogin sets the credential and account, loads saved state and starts a 20-second
 * timer that drives Refresh. Retire clears everything and asks the server to unregister. Refresh
 * registers, fetches a feed page, merges it into Items, updates the badge, hands unread notices to
 * WindowsNoticeDelivery for balloon tips and then sends queued receipts. A generation counter lets
 * a refresh still awaiting the network drop its results once the login has changed.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Renmenia.Views;

namespace Renmenia.Globals
{
    /// <summary>
    /// One feed entry, where Read is true if either the server or the local Read set marks it read.
    /// </summary>
    internal sealed class AppNotice
    {
        internal string Id, Title, Body;
        internal long Published;
        internal bool Read;
    }

    internal static class AppNoticeCenter
    {
        // A dedicated handler without cookies or redirects keeps the credential isolated from other traffic.
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 2000000 };

        /// <summary>
        /// proof is the bearer credential, which Send may replace with a newer session value; owner
        /// is the account it belongs to; cursor is the position for loading older notices and is
        /// null when none is known.
        /// </summary>
        private static string proof = "", owner = "", cursor;
        /// <summary>
        /// Incremented on every login and retire, so work that started under an earlier login can
        /// tell that it is stale after an await.
        /// </summary>
        private static int generation;
        /// <summary>
        /// busy stops overlapping refreshes, showing stops stacked notice dialogs, and failed
        /// records whether the last refresh threw.
        /// </summary>
        private static bool busy, showing, failed;
        /// <summary>
        /// When set, UnreadCount reports this instead of counting unread Items.
        /// </summary>
        private static int? serverBadge;
        /// <summary>
        /// Ids already handed to balloon delivery, saved with the state so later refreshes skip
        /// them.
        /// </summary>
        private static readonly HashSet<string> Toasted = new HashSet<string>();
        private static DateTime refreshed = DateTime.MinValue;
        private static DispatcherTimer timer;
        /// <summary>
        /// Read holds ids marked read on this machine; Received holds ids seen in any feed page.
        /// </summary>
        private static readonly HashSet<string> Read = new HashSet<string>(), Received = new HashSet<string>();
        /// <summary>
        /// Receipt events still to be sent, keyed by notice id; a later "read" overwrites a queued
        /// "received".
        /// </summary>
        private static readonly Dictionary<string, string> Pending = new Dictionary<string, string>();
        private static MainWindow attached;
        internal static readonly List<AppNotice> Items = new List<AppNotice>();

        static AppNoticeCenter()
        {
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalrilioVPN/20.20.0");
        }

        internal static event Action Changed;
        internal static int UnreadCount {
            get {
                if (!Configured) return 0;
                return serverBadge ?? Items.Count(n => !n.Read);
            }
        }
        internal static bool Failed => failed;
        internal static bool Busy => busy;
        /// <summary>
        /// Needs both a credential and a stored account equal to the logged-in user, so a stale
        /// login reads as unconfigured.
        /// </summary>
        internal static bool Configured => !string.IsNullOrWhiteSpace(proof) && owner == Global.LoggedUserId;
        internal static bool HasMore => cursor != null;

        private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "AppNotices");
        /// <summary>
        /// The owner becomes part of the file name, for example account 42 gives "state-42.json";
        /// AcceptLogin accepts only digit-only owners.
        /// </summary>
        private static string StatePath => Path.Combine(Dir, "state-" + owner + ".json");

        internal static void AcceptLogin(string token, string account)
        {
            // The work is queued on the UI dispatcher, so it runs after the caller returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                generation++;
                busy = false;
                // Changing account drops all in-memory state; logging in again as the same account
                // keeps it.
                if (owner != account) { Items.Clear(); Read.Clear(); Received.Clear(); Pending.Clear(); Toasted.Clear(); serverBadge = null; cursor = null; }
                owner = account;
                proof = token ?? "";
                // An empty or non-numeric account clears the credential and stops before any file,
                // timer or refresh work.
                if (string.IsNullOrWhiteSpace(owner) || !owner.All(char.IsDigit)) { proof = ""; return; }
                try
                {
                    Directory.CreateDirectory(Dir);
                    // The credential is stored encrypted with DPAPI for the current Windows user.
                    File.WriteAllBytes(Path.Combine(Dir, "session.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(proof), null, DataProtectionScope.CurrentUser));
                    // Saved ids are added to the sets, and a missing key counts as empty; any read
                    // or parse error is swallowed and leaves whatever was already loaded.
                    if (File.Exists(StatePath))
                    {
                        var state = JObject.Parse(File.ReadAllText(StatePath));
                        foreach (var id in (JArray)(state["read"] ?? new JArray())) Read.Add((string)id);
                        foreach (var id in (JArray)(state["received"] ?? new JArray())) Received.Add((string)id);
                        foreach (var item in (JObject)(state["pending"] ?? new JObject())) Pending[item.Key] = (string)item.Value;
                        foreach (var id in (JArray)(state["toasted"] ?? new JArray())) Toasted.Add((string)id);
                    }
                }
                catch { }
                // The timer is created once and reused across logins; its ticks call Refresh
                // unforced, so the 20-second throttle applies to them.
                if (timer == null)
                {
                    timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                    timer.Tick += (s,e) => Refresh();
                }
                timer.Start();
                // Forced, so a login refreshes at once even if a refresh ran recently.
                Refresh(true);
            }));
        }

        /// <summary>
        /// Clears all state on the caller's thread and stops polling, then starts an unregister
        /// request with the old credential without awaiting it.
        /// </summary>
        internal static void Retire()
        {
            // Captured before proof is cleared, because the unregister request still needs it.
            var old = proof;
            generation++;
            proof = owner = ""; Items.Clear(); Read.Clear(); Received.Clear(); Pending.Clear(); Toasted.Clear(); serverBadge = 0; busy = false; cursor = null;
            timer?.Stop();
            try { File.Delete(Path.Combine(Dir, "session.dat")); } catch { }
            if (old != "") Send(old, new JObject { ["action"] = "unregister" });
        }

        /// <summary>
        /// Hooks balloon delivery to the window and asks for a throttled refresh.
        /// </summary>
        internal static void Attach(MainWindow window)
        {
            attached = window;
            WindowsNoticeDelivery.Attach(window);
            Refresh();
        }

        /// <summary>
        /// Posts the JSON with the given bearer credential and returns the response's "data"
        /// object, or null when there is none. It throws on a non-success status, on a body over
        /// 2,000,000 bytes, and when "ok" is false.
        /// </summary>
        private static async Task<JObject> Send(string credential, JObject data)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, "https://notices.example/api/app_notifications.php"))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
                req.Content = new StringContent(data.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                using (var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead))
                {
                    res.EnsureSuccessStatusCode();
                    using (var stream = await res.Content.ReadAsStreamAsync())
                    using (var memory = new MemoryStream())
                    {
                        var chunk = new byte[8192]; int n;
                        while ((n = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0)
                        {
                            // The check runs before each write, so the buffer never grows past the
                            // limit.
                            if (memory.Length + n > 2000000) throw new InvalidDataException();
                            memory.Write(chunk, 0, n);
                        }
                        var obj = JObject.Parse(Encoding.UTF8.GetString(memory.ToArray()));
                        // A missing "ok" counts as success; only an explicit false throws.
                        if (!(bool?)obj["ok"] ?? true) throw new InvalidDataException();
                        var next = (string)obj["session"];
                        // A rotated session value of at most 2048 characters replaces proof only
                        // while proof still equals the credential used, so a reply that arrives
                        // after a new login or a Retire cannot overwrite it.
                        if (!string.IsNullOrEmpty(next) && next.Length <= 2048 && proof == credential)
                        {
                            proof = next;
                            try { File.WriteAllBytes(Path.Combine(Dir, "session.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(proof), null, DataProtectionScope.CurrentUser)); } catch { }
                        }
                        return (JObject)obj["data"];
                    }
                }
            }
        }

        /// <summary>
        /// async void: every failure is caught inside and recorded in failed, and callers cannot
        /// await it.
        /// </summary>
        internal static async void Refresh(bool force = false, bool more = false)
        {
            // Returns early when a refresh is running, there is no credential, the account is not
            // the logged-in user, the last refresh was under 20 seconds ago and neither force nor
            // more is set, or more is asked for with no cursor.
            if (busy || proof == "" || owner != Global.LoggedUserId || (!force && !more && (DateTime.UtcNow - refreshed).TotalSeconds < 20) || (more && cursor == null)) return;
            // Snapshot of the login, so the rest of this refresh uses one generation and one
            // credential.
            var gen = generation; var auth = proof;
            busy = true; failed = false; Changed?.Invoke();
            try
            {
                // Every refresh registers the client before asking for the feed.
                await Send(auth, new JObject { ["action"]="register", ["language"]=Language(), ["permission"]="unknown", ["environment"]="none", ["app_version"]="20.20.0" });
                var request = new JObject { ["action"]="feed" };
                if (more) request["before"] = cursor;
                var data = await Send(auth, request);
                // Checked after the awaits, so a page fetched for an earlier login is discarded.
                if (gen != generation || owner != Global.LoggedUserId) return;
                // Missing "published_at" or "read" fields make the casts throw, which the catch
                // records as a failed refresh.
                var page = ((JArray)data["items"]).Select(n => new AppNotice { Id=(string)n["id"], Title=(string)n["title"], Body=(string)n["body"], Published=(long)n["published_at"], Read=(bool)n["read"] || Read.Contains((string)n["id"]) }).ToList();
                // Any item that breaks the limits (more than 30 items, non-digit id, title over
                // 240 or body over 24000 characters) rejects the whole page before Items changes.
                if (page.Count > 30 || page.Any(n => string.IsNullOrEmpty(n.Id) || !n.Id.All(char.IsDigit) || n.Title.Length > 240 || n.Body.Length > 24000)) throw new InvalidDataException();
                // A plain refresh replaces only the first page, so older pages already loaded stay.
                if (!more) Items.RemoveAll(x => page.Any(n => n.Id == x.Id));
                // After the RemoveAll no page entry remains, so the whole page goes to the front
                // in server order; for example Items [5,4,3,2] and page [6,5,4] give [6,5,4,3,2].
                if (!more) Items.InsertRange(0, page.Where(n => Items.All(x => x.Id != n.Id)));
                // On a plain refresh this adds nothing, as every page entry was just inserted;
                // with more it appends entries not already present.
                Items.AddRange(page.Where(n => Items.All(x => x.Id != n.Id)));
                // The server's badge, less notices read locally that the server still reports as unread.
                if (data["badge_count"] != null)
                    serverBadge = Math.Max(0, (int)data["badge_count"] - page.Count(n => !((bool?)((JArray)data["items"]).First(v => (string)v["id"] == n.Id)["read"] ?? false) && Read.Contains(n.Id)));
                // Kept so the cursor of older pages can be restored below.
                var older = cursor;
                cursor = (string)data["next_cursor"]; refreshed = DateTime.UtcNow;
                // Notices kept past the first page leave the cursor where the last older page ended.
                if (!more && Items.Count > page.Count) cursor = older;
                // The first sighting of an id queues a "received" receipt, unless a receipt for it
                // is already queued.
                foreach (var n in page) if (Received.Add(n.Id) && !Pending.ContainsKey(n.Id)) Pending[n.Id] = "received";
                Save(); Changed?.Invoke();
                FileLogger.Log("Notifications", "Feed refreshed account=" + owner + " count=" + page.Count + " unread=" + UnreadCount);
                // A notice is added to Toasted only when delivery accepts it, so a refused one is
                // tried again on a later refresh.
                foreach (var notice in page.Where(n => !n.Read && !Toasted.Contains(n.Id)))
                {
                    if (WindowsNoticeDelivery.Show(notice, owner))
                    {
                        Toasted.Add(notice.Id);
                        Save();
                    }
                }
                await TicketUnreadState.RefreshAsync();
                // Loops over a copy because Pending can change during the awaits. An entry is
                // removed only if its event is unchanged, so a "read" recorded while "received"
                // was being sent stays queued for the next refresh.
                foreach (var pending in Pending.ToArray())
                {
                    await Send(auth, new JObject { ["action"]="receipt", ["notice_id"]=pending.Key, ["event"]=pending.Value });
                    if (gen != generation) break;
                    if (Pending.TryGetValue(pending.Key, out var current) && current == pending.Value) { Pending.Remove(pending.Key); Save(); }
                }
            }
            catch { if (gen == generation) { failed = true; refreshed = DateTime.UtcNow; } }
            finally { if (gen == generation) { busy = false; Changed?.Invoke(); } }
        }

        /// <summary>
        /// Maps the UI culture to a supported code: "zh-TW" and "zh-HK" give "zh-Hant", other
        /// Chinese gives "zh-Hans", "de-AT" gives "de", and unsupported languages such as "pt-BR"
        /// give "en".
        /// </summary>
        private static string Language()
        {
            var culture = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
            if (culture.StartsWith("zh")) return culture.Contains("hant") || culture.StartsWith("zh-tw") || culture.StartsWith("zh-hk") ? "zh-Hant" : "zh-Hans";
            var language = culture.Split('-')[0];
            return new[]{"en","de","fr","it","ja","ko","ru","fa","tk","tr"}.Contains(language) ? language : "en";
        }

        /// <summary>
        /// Writes the newest 1000 ids, ordered by numeric value, for each set, plus all pending
        /// receipts. Ids must parse as numbers, and any error is swallowed.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(StatePath, new JObject
                {
                    ["read"]=new JArray(Read.OrderByDescending(x=>long.Parse(x)).Take(1000)),
                    ["received"]=new JArray(Received.OrderByDescending(x=>long.Parse(x)).Take(1000)),
                    ["pending"]=JObject.FromObject(Pending),
                    ["toasted"]=new JArray(Toasted.OrderByDescending(x=>long.Parse(x)).Take(1000))
                }.ToString());
            } catch { }
        }

        /// <summary>
        /// Opens the last unread entry in Items, but only when the main window is active and shows
        /// no visible owned window.
        /// </summary>
        private static void ShowUnread()
        {
            var parent = attached;
            if (showing || parent == null || !parent.IsActive || parent.OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
            var notice = Items.LastOrDefault(n => !n.Read);
            if (notice != null) Show(parent, notice);
        }

        /// <summary>
        /// Shows the notice modally and marks it read once the dialog closes. The account is
        /// captured first, so after an account switch during the dialog MarkRead does nothing.
        /// </summary>
        internal static void Show(Window parent, AppNotice notice)
        {
            if (showing || owner != Global.LoggedUserId) return;
            var account = owner;
            showing = true;
            try
            {
                new AppNoticeWindow(notice) { Owner = parent }.ShowDialog();
                MarkRead(notice, account);
            } finally { showing = false; }
            TicketUnreadState.RefreshAsync();
        }

        /// <summary>
        /// Lowers the server badge by one, records the read, queues a "read" receipt over any
        /// "received" one, saves, and forces a refresh to send the receipt. Notices that are
        /// already read or belong to another account are ignored.
        /// </summary>
        internal static void MarkRead(AppNotice notice, string account)
        {
            if (owner != account || owner != Global.LoggedUserId || notice.Read) return;
            if (serverBadge.HasValue) serverBadge = Math.Max(0, serverBadge.Value - 1);
            Read.Add(notice.Id); notice.Read = true; Pending[notice.Id] = "read"; Save(); Changed?.Invoke();
            Refresh(true);
        }
    }

    /// <summary>
    /// Shows notices one at a time as tray balloon tips on the main window's notify icon. It keeps
    /// a queue, and a timer clears the current balloon and advances to the next notice.
    /// </summary>
    internal static class WindowsNoticeDelivery
    {
        private static MainWindow home;
        /// <summary>
        /// The notice whose balloon is up; null means the next one may be shown.
        /// </summary>
        private static AppNotice pending;
        private static string owner;
        private static readonly Queue<AppNotice> queue = new Queue<AppNotice>();
        /// <summary>
        /// 11 seconds, longer than the 8000 ms timeout asked for each balloon, before the next
        /// notice is shown.
        /// </summary>
        private static readonly DispatcherTimer next = new DispatcherTimer { Interval = TimeSpan.FromSeconds(11) };

        static WindowsNoticeDelivery()
        {
            next.Tick += (s, e) =>
            {
                next.Stop();
                pending = null;
                PresentNext();
            };
        }

        internal static void Attach(MainWindow window)
        {
            // Re-attaching the same window does nothing, so its handlers are not added twice.
            if (ReferenceEquals(home, window)) return;
            if (home != null)
            {
                home.notifyIcon.BalloonTipClicked -= Opened;
                home.notifyIcon.BalloonTipShown -= Shown;
            }
            home = window;
            home.notifyIcon.BalloonTipClicked += Opened;
            home.notifyIcon.BalloonTipShown += Shown;
        }

        /// <summary>
        /// Returns false without queuing when there is no window or icon or the account is not the
        /// logged-in user. A change of account discards the previous account's queue and current
        /// balloon.
        /// </summary>
        internal static bool Show(AppNotice notice, string account)
        {
            if (home == null || home.notifyIcon == null || account != Global.LoggedUserId || string.IsNullOrEmpty(account))
                return false;
            try
            {
                if (owner != account)
                {
                    queue.Clear();
                    next.Stop();
                    pending = null;
                    owner = account;
                }
                queue.Enqueue(notice);
                PresentNext();
                return true;
            }
            catch (Exception error)
            {
                FileLogger.Log("Notifications", "Shell delivery failed type=" + error.GetType().Name);
                return false;
            }
        }

        private static void PresentNext()
        {
            // Only one balloon at a time; the timer tick clears pending to let the next notice
            // through.
            if (pending != null || home == null || owner != Global.LoggedUserId || queue.Count == 0) return;
            pending = queue.Dequeue();
            // Title is capped at 63 characters and body at 255.
            home.notifyIcon.ShowBalloonTip(8000, Limit(pending.Title, 63), Limit(pending.Body, 255), System.Windows.Forms.ToolTipIcon.Info);
            FileLogger.Log("Notifications", "Shell delivery requested notice_id=" + pending.Id + " account=" + owner);
            next.Start();
        }

        private static string Limit(string value, int max)
        {
            value = value ?? "";
            // The shell rejects an empty balloon text, so an empty body is shown as a blank.
            if (value.Length == 0) return " ";
            // For example, a 300-character body with max 255 keeps 254 characters plus the
            // ellipsis, 255 in all.
            return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
        }

        private static void Shown(object sender, EventArgs e)
        {
            if (pending != null && owner == Global.LoggedUserId)
                FileLogger.Log("Notifications", "Shell notification shown notice_id=" + pending.Id + " account=" + owner);
        }

        /// <summary>
        /// Runs on the dispatcher when a balloon is clicked. It finds the shown notice in the
        /// current Items by id, and ignores it if the notice is gone. It then restores the main
        /// window and opens the notice in a new or reused profile window.
        /// </summary>
        private static void Opened(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (home == null || pending == null || owner != Global.LoggedUserId) return;
                var notice = AppNoticeCenter.Items.FirstOrDefault(n => n.Id == pending.Id);
                if (notice == null) return;
                home.Show(); home.WindowState = WindowState.Normal; home.Activate();
                var profile = Global.ProfileWindow ?? new ProfileWindow();
                Global.ProfileWindow = profile;
                profile.Show(); profile.Activate(); profile.ShowNotice(notice);
            }));
        }
    }
}
