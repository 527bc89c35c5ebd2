/*
 * Shows the data used in the past 24 hours by the signed-in identity, with a spinner while a first
 * load is pending. RefreshOnEntry keys all state on a hash of user id, display name, credential
 * and guest flag. When that key changes it resets the state, bumps a generation counter and tries
 * a per-key JSON cache file. It skips the network while the usage is under an hour old, a request
 * is running, or a 60-second retry wait is active. Otherwise it reads usage through the device
 * session or the website account session, validates the result, and caches it through a temporary
 * file. Results are dropped if the generation or the identity changed during the await.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FontAwesome.WPF;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;

namespace Renmenia.Views
{
    public sealed class ServerUsageRow : Grid
    {
        private string principal;
        private JObject usage;
        /// <summary>
        /// This holds the UTC time of the current usage value, and MinValue makes any age look
        /// stale.
        /// </summary>
        private DateTime fetched = DateTime.MinValue;
        /// <summary>
        /// No new fetch starts before this UTC time, which is set 60 seconds ahead after a failure.
        /// </summary>
        private DateTime retry = DateTime.MinValue;
        private bool busy;
        /// <summary>
        /// The counter is bumped on every identity change. A running fetch keeps its value as a
        /// ticket and discards its result if the counter has moved.
        /// </summary>
        private int generation;
        private readonly TextBlock amount = new TextBlock { Foreground = Brushes.DodgerBlue, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        private readonly ImageAwesome spinner = new ImageAwesome { Icon = FontAwesomeIcon.Spinner, Spin = true, Width = 16, Height = 16, Foreground = Brushes.DodgerBlue, VerticalAlignment = VerticalAlignment.Center };

        public ServerUsageRow()
        {
            FlowDirection = FlowDirection.LeftToRight;
            Background = Brushes.White;
            MinHeight = 32;
            Children.Add(new Border { Height = 8, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -4, 0, 0), IsHitTestVisible = false, Background = new LinearGradientBrush(Color.FromRgb(245, 89, 61), Colors.White, new Point(.5, 0), new Point(.5, 1)) });
            var row = new Grid { Margin = new Thickness(10, 5, 10, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = UiText.Format("account_share_used_past_24_hours", "").Trim(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            Grid.SetColumn(amount, 1);
            Grid.SetColumn(spinner, 1);
            row.Children.Add(amount);
            row.Children.Add(spinner);
            Children.Add(row);
            Render();
        }

        /// <summary>
        /// The NUL separators keep fields from running together, so ("ab","c") and ("a","bc") hash
        /// differently. The result is 64 lowercase hex characters and doubles as the cache file
        /// name.
        /// </summary>
        private static string Identity(string id, string name, string password, bool guest = false)
        {
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(id + "\0" + name + "\0" + password + "\0" + guest))).Replace("-", "").ToLowerInvariant();
        }

        private static bool HasDeviceCredential(string id) =>
            !Global.AuthenticatedGuest && ClientV2Session.Shared.State.HasCredentials &&
            ClientV2Session.Shared.State.UserId == id;

        private static string CurrentIdentity()
        {
            string id = Global.LoggedUserId ?? "";
            // With a device credential, the session's AuthId stands in for the password, so the
            // key changes when the device session does.
            string credential = HasDeviceCredential(id) ? "device:" + ClientV2Session.Shared.State.AuthId : Global.Password ?? "";
            return Identity(id, Global.LoggedShowInUser ?? "", credential, Global.AuthenticatedGuest);
        }

        /// <summary>
        /// The bytes value must be a plain digit string without leading zeros, so "0" and "1500000"
        /// pass while "007", "-5" and "1.5" fail. window_hours must be exactly 24.
        /// </summary>
        private static bool Valid(JObject value) => (int?)value?["window_hours"] == 24 && Regex.IsMatch((string)value["bytes"] ?? "", @"\A(0|[1-9][0-9]{0,37})\z");
        private static string CachePath(string key) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "usage24h", key + ".json");

        public async Task RefreshOnEntry()
        {
            string id = Global.LoggedUserId ?? "", name = Global.LoggedShowInUser ?? "", password = Global.Password ?? "";
            string key = CurrentIdentity();
            var start = DateTime.UtcNow;
            if (principal != key)
            {
                principal = key; generation++; busy = false; usage = null; fetched = retry = DateTime.MinValue;
                amount.ToolTip = null;
                try
                {
                    var cache = JObject.Parse(File.ReadAllText(CachePath(key)));
                    var fetchedAt = (DateTime)cache["fetched_at"];
                    var value = cache["usage"] as JObject;
                    // A cached entry dated after start, or one that fails Valid, is ignored. Any
                    // read or parse error is swallowed, which leaves usage null.
                    if (fetchedAt <= start && Valid(value)) { usage = value; fetched = fetchedAt; }
                }
                catch { }
            }
            Render();
            var age = (start - fetched).TotalSeconds;
            // Because && binds tighter than ||, this returns on fresh usage, on busy, or during
            // the retry wait. For example, data fetched 30 minutes ago has an age of 1800 and
            // returns early. A negative age, from a clock set back, forces a refetch.
            if (usage != null && age >= 0 && age < 3600 || busy || start < retry) return;
            // Without a device credential, this needs an id and a non-empty password that is none
            // of the three listed values, compared case-insensitively. Non-guests also need a name
            // that is not the listed word.
            bool authenticated = HasDeviceCredential(id) ||
                (!string.IsNullOrEmpty(id) &&
                    !(!Global.AuthenticatedGuest && (string.IsNullOrEmpty(name) || name.Equals("imei", StringComparison.OrdinalIgnoreCase))) &&
                    !string.IsNullOrEmpty(password) &&
                    Array.IndexOf(new[] { "google", "imei", "publicguestpw" }, password.ToLowerInvariant()) < 0);
            if (!authenticated) return;
            busy = true; int ticket = generation;
            Render();
            try
            {
                var result = await ReadUsage(id, name, password, Global.AuthenticatedGuest);
                // The result is discarded if a newer RefreshOnEntry reset the state or the
                // identity changed during the await.
                if (ticket != generation || CurrentIdentity() != key) return;
                if (!Valid(result)) throw new InvalidOperationException();
                usage = result; fetched = DateTime.UtcNow; retry = DateTime.MinValue;
                amount.ToolTip = null;
                try
                {
                    var path = CachePath(key); Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writing to a unique temporary file and then replacing or moving it means
                    // readers never see a half-written cache. Cache errors are ignored because the
                    // value is already in memory.
                    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllText(temporary, new JObject { ["fetched_at"] = fetched, ["usage"] = usage }.ToString());
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                }
                catch { }
            }
            catch (Exception ex)
            {
                FileLogger.Error("Usage", "24h usage refresh failed", ex);
                // The retry wait and the failure tooltip are set only for the same identity. Any
                // earlier value stays on screen.
                if (ticket == generation && CurrentIdentity() == key) { retry = DateTime.UtcNow.AddSeconds(60); amount.ToolTip = UiText.Get("web_load_failed"); }
            }
            finally
            {
                // Only the run that matches the current generation clears busy, so a stale run
                // never touches newer state.
                if (ticket == generation)
                {
                    busy = false;
                    // If the identity changed without a new RefreshOnEntry, usage and principal
                    // are cleared so the next call reloads everything.
                    if (CurrentIdentity() != key) { usage = null; principal = null; }
                    Render();
                }
            }
        }

        private void Render()
        {
            decimal bytes;
            string value = Global.AuthenticatedGuest ? "0.00 MB" : "—";
            // NumberStyles.None accepts digits only. The units are decimal: 1500000000 gives "1.50
            // GB" and 2345678 gives "2.35 MB". With no usage, guests see "0.00 MB" and everyone
            // else sees a dash.
            if (usage != null && decimal.TryParse((string)usage["bytes"], NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
            {
                bool gigabytes = bytes >= 1_000_000_000m;
                value = (bytes / (gigabytes ? 1_000_000_000m : 1_000_000m)).ToString("F2", CultureInfo.CurrentCulture) + (gigabytes ? " GB" : " MB");
            }
            amount.Text = value;
            // The spinner replaces the amount only while nothing can be shown. A refresh over an
            // existing value keeps that value visible.
            amount.Visibility = busy && usage == null ? Visibility.Collapsed : Visibility.Visible;
            spinner.Visibility = busy && usage == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private static async Task<JObject> ReadUsage(string id, string name, string password, bool guest)
        {
            if (HasDeviceCredential(id))
            {
                var auth = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "auth_me", new JObject
                {
                    ["include_usage"] = "1"
                }, "GET");
                var usage = auth["usage24"] as JObject;
                // The reply is rejected if it belongs to another user, the device credential
                // disappeared during the await, or the usage block is incomplete.
                if ((string)auth["user_id"] != id || !HasDeviceCredential(id) ||
                    usage == null ||
                    string.IsNullOrWhiteSpace((string)usage["as_of_utc"]) ||
                    usage["bytes"] == null ||
                    (usage["bytes"].Type != JTokenType.Integer && usage["bytes"].Type != JTokenType.String))
                    throw new InvalidOperationException("usage_not_ready");
                // The clone carries bytes as a string, the form that Valid checks and the cache
                // stores.
                var current = (JObject)usage.DeepClone();
                current["bytes"] = (string)usage["bytes"];
                return current;
            }
            // The profile id must match, and usage_status, if present, must be "ready". A missing
            // usage object returns null, which then fails Valid in the caller and triggers the
            // retry wait.
            var state = (await WebsiteAccountSession.For(id, name, password, guest).ReadState())["state"] as JObject;
            if ((string)state?["profile"]?["id"] != id || (state?["usage_status"] != null && (string)state["usage_status"] != "ready"))
                throw new InvalidOperationException("usage_not_ready");
            return state["usage"] as JObject;
        }
    }
}
