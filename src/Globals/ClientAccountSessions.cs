/*
 * Holds several client helpers. A per-account website session posts form actions to one endpoint,
 * using cookies, a CSRF token and an optional bearer device token, and caches the state each reply
 * carries. Other helpers render and recolor QR codes, prompt once per credential revision about
 * setting a password, show a timed message over a window, draw an eight-dot spinner, and carry
 * immutable traffic counters. In the session, For picks or replaces the shared instance. ReadState
 * and Send take the gate before SendLocked, and every successful reply flows through Remember into
 * the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Renmenia.Views;

namespace Renmenia.Globals
{
    internal sealed class WebsiteAccountSession
    {
        /// <summary>
        /// Guards active; For is the only code that reads or replaces it, so at most one session is
        /// shared at a time.
        /// </summary>
        private static readonly object Sync = new object();
        private static WebsiteAccountSession active;
        private readonly string id, name, password;
        private readonly bool guest;
        private Func<Task<string>> deviceTokenProvider;
        private readonly HttpMessageHandler handler;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private HttpClient client;
        /// <summary>
        /// Only ever set from a reply token of exactly 48 lowercase hex characters; SendLocked
        /// demands it for every action except status.
        /// </summary>
        private string csrf;
        private JObject snapshot;
        /// <summary>
        /// retryAt is set by a 429 reply; until it passes, SendLocked fails at once without
        /// touching the network.
        /// </summary>
        private DateTime fetched, retryAt;

        private WebsiteAccountSession(string id, string name, string password, bool guest,
                                      Func<Task<string>> tokenProvider,
                                      HttpMessageHandler handler)
        {
            this.id = id;
            this.name = name;
            this.password = password;
            this.guest = guest;
            this.deviceTokenProvider = tokenProvider;
            this.handler = handler;
            // Builds the first HttpClient, so client is never null after construction.
            Reset();
        }

        /// <summary>
        /// When no provider is given, uses the shared device session if it is enrolled. If reading
        /// that state throws, installs a provider that always fails, so later sends end in
        /// authentication_required. Any provider replaces the password with a fixed marker. The
        /// cached session is reused only when every identity field, provider presence and handler
        /// instance match. Otherwise a new session, with a new client and empty cookies, replaces
        /// it. On reuse only the provider delegate is swapped.
        /// </summary>
        internal static WebsiteAccountSession For(string id, string name, string password,
                                                  bool guest,
                                                  Func<Task<string>> tokenProvider = null,
                                                  HttpMessageHandler handler = null)
        {
            if (tokenProvider == null)
            {
                try
                {
                    if (ClientV2Session.Shared.State.Enrolled)
                        tokenProvider = () => ClientV2Session.Shared.FreshDeviceTokenForAccountAsync(id);
                }
                catch
                {
                    tokenProvider = () => Task.FromException<string>(
                        new InvalidOperationException("authentication_required"));
                }
            }
            if (tokenProvider != null) password = "device-auth-v2";
            lock (Sync)
            {
                if (active == null || active.id != id || active.name != name ||
                    active.password != password || active.guest != guest ||
                    ((active.deviceTokenProvider == null) != (tokenProvider == null)) ||
                    !ReferenceEquals(active.handler, handler))
                    active = new WebsiteAccountSession(id, name, password, guest, tokenProvider, handler);
                else active.deviceTokenProvider = tokenProvider;
                return active;
            }
        }

        /// <summary>
        /// Disposes the previous client and forgets csrf, so the next non-status action fails until
        /// a status reply supplies a fresh token. The second HttpClient argument disposes the
        /// handler only when this method created it.
        /// </summary>
        private void Reset()
        {
            if (client != null) client.Dispose();
            csrf = null;
            // Redirects are not followed, so a 3xx reaches the status checks. Cookies live in this
            // client, so Reset also drops the site session.
            // A caller-supplied handler keeps its own cookies and stays open when the old client goes.
            client = new HttpClient(handler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false, UseCookies = true,
                CookieContainer = new CookieContainer(), UseDefaultCredentials = false
            }, handler == null)
            {
                Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1000000
            };
        }

        /// <summary>
        /// Hands out a deep copy, so callers cannot change the cached snapshot; null until a reply
        /// with state has been remembered.
        /// </summary>
        internal JObject CachedState { get { lock (this) { return snapshot == null ? null : (JObject)snapshot.DeepClone(); } } }

        /// <summary>
        /// A reply without a state object leaves the cache as it is. If the profile id differs from
        /// this session's id, or the role is not one of the three listed, it throws
        /// identity_changed and keeps the old snapshot.
        /// </summary>
        private void Remember(JObject result)
        {
            var state = result["state"] as JObject;
            if (state == null) return;
            if ((string)state["profile"]?["id"] != id ||
                Array.IndexOf(new[] { "owner", "independent", "member" }, (string)state["role"]) < 0)
                throw new InvalidOperationException("identity_changed");
            lock (this) { snapshot = (JObject)state.DeepClone(); fetched = DateTime.UtcNow; }
        }

        /// <summary>
        /// Serves from cache only for password sessions, without force or reauthenticate, with a
        /// snapshot under 30 seconds old. For example, one fetched 20 seconds earlier comes back as
        /// a copy wrapped in a state property. Otherwise it asks for status first. That call is
        /// what yields a csrf after Reset, so authenticate cannot be sent before it. If status
        /// reports not authenticated, it signs in with the stored credentials.
        /// </summary>
        internal async Task<JObject> ReadState(bool force = false, bool reauthenticate = false)
        {
            await gate.WaitAsync();
            try
            {
                lock (this)
                    if (deviceTokenProvider == null && !force && !reauthenticate && snapshot != null && (DateTime.UtcNow - fetched).TotalSeconds < 30)
                        return new JObject { ["state"] = (JObject)snapshot.DeepClone() };
                if (reauthenticate) Reset();
                var result = await SendLocked("status");
                if (!((bool?)result["authenticated"] ?? false))
                {
                    // Refuses a password sign-in when the password is empty, when a non-guest name
                    // is "imei", or when the password equals a listed value in any case. The
                    // device marker password is not listed, so device sessions pass.
                    if (string.IsNullOrEmpty(password) || (!guest && string.Equals(name, "imei", StringComparison.OrdinalIgnoreCase)) ||
                        Array.IndexOf(new[] { "google", "imei", "publicguestpw" }, password.ToLowerInvariant()) >= 0)
                        throw new InvalidOperationException("authentication_required");
                    // Guests send an empty login, so only the password and account id identify
                    // them.
                    result = await SendLocked("authenticate", new Dictionary<string, string> { { "login", guest ? "" : name }, { "password", password }, { "account_id", id } });
                }
                Remember(result); return result;
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Serializes with ReadState through the same gate but never consults the cache. Without an
        /// earlier ReadState no csrf exists, and the call fails with authentication_required.
        /// </summary>
        internal async Task<JObject> Send(string action, Dictionary<string, string> fields)
        {
            await gate.WaitAsync();
            try { return await SendLocked(action, fields); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// The caller must hold gate. It copies the caller's fields before adding action and csrf,
        /// so the passed dictionary is left unchanged. Failures surface as
        /// InvalidOperationException codes (rate_limited, authentication_required,
        /// identity_changed, a server code or invalid_response), or as the HTTP or JSON exception
        /// itself; each is logged and rethrown.
        /// </summary>
        private async Task<JObject> SendLocked(string action, Dictionary<string, string> values = null)
        {
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;
            if (DateTime.UtcNow < retryAt) throw new InvalidOperationException("rate_limited");
            var fields = values == null ? new Dictionary<string, string>() : new Dictionary<string, string>(values);
            fields["action"] = action;
            if (action != "status") fields["csrf"] = csrf ?? throw new InvalidOperationException("authentication_required");
            string token = null;
            if (deviceTokenProvider != null)
            {
                token = await deviceTokenProvider().ConfigureAwait(false);
                // Rejects blank tokens, tokens over 8192 characters and tokens with control
                // characters before they reach the Authorization header.
                if (string.IsNullOrWhiteSpace(token) || token.Length > 8192 ||
                    token.Any(char.IsControl))
                    throw new InvalidOperationException("authentication_required");
                // An account_id field naming another account stops the request, so a device token
                // is never sent for a foreign account.
                if (fields.TryGetValue("account_id", out var tokenAccount) && tokenAccount != id)
                    throw new InvalidOperationException("identity_changed");
                // With a device token the server receives the marker instead of any stored
                // password.
                if (action == "authenticate") fields["password"] = "device-auth-v2";
            }
            var stopwatch = Stopwatch.StartNew();
            try
            {
                request = new HttpRequestMessage(HttpMethod.Post,
                    "https://accounts.example/rs-ext/api/account-sharing.php");
                if (token != null)
                {
                    request.Headers.Add("X-Zalrilio-Auth-Version", "2");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
                request.Headers.TryAddWithoutValidation("Origin", "https://accounts.example");
                request.Content = new FormUrlEncodedContent(fields);
                // Redirects are not followed, and ResponseContentRead buffers the whole body, so
                // replies over 1,000,000 bytes fail here.
                response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                FileLogger.Log("Website", $"action={action} account={id} http={((int)response.StatusCode)} elapsed_ms={stopwatch.ElapsedMilliseconds}");
                // A 401 on a token request drops csrf and the snapshot, so CachedState returns
                // null and the next ReadState starts over from status.
                if (token != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    csrf = null; lock (this) snapshot = null;
                    throw new InvalidOperationException("authentication_required");
                }
                if ((int)response.StatusCode == 429)
                {
                    // Uses Retry-After only when given as seconds, and otherwise waits 60.
                    // Clamping to 1..86400 means a header of 0 blocks for 1 second and one of
                    // 200000 for a day.
                    double wait = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 60;
                    retryAt = DateTime.UtcNow.AddSeconds(Math.Max(1, Math.Min(86400, wait)));
                    throw new InvalidOperationException("rate_limited");
                }
                var body = await response.Content.ReadAsStringAsync();
                // A non-JSON body, such as a plain error page, throws here and is logged by the
                // catch below.
                JObject result = JObject.Parse(body);
                // Both the HTTP status and the body's ok flag must succeed; the body's code
                // becomes the exception message when present.
                if (!response.IsSuccessStatusCode || !((bool?)result["ok"] ?? false))
                    throw new InvalidOperationException((string)result["code"] ?? "invalid_response");
                var next = (string)result["csrf"];
                // A missing or malformed token leaves the previous csrf in place.
                if (next != null && Regex.IsMatch(next, @"\A[0-9a-f]{48}\z")) csrf = next;
                // Runs after csrf is stored, so an identity_changed failure still keeps the new
                // token.
                Remember(result);
                return result;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Website", $"action={action} elapsed_ms={stopwatch.ElapsedMilliseconds}", ex);
                throw;
            }
            finally
            {
                response?.Dispose();
                request?.Dispose();
            }
        }
    }

    internal static class ClientQRCode
    {
        /// <summary>
        /// Error correction level M, 6 pixels per module, with dark modules in the RGB color used
        /// by the other helpers here and white light modules.
        /// </summary>
        internal static byte[] Png(string payload)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            using (var code = new PngByteQRCode(data))
                return code.GetGraphic(6, new byte[] { 246, 89, 61 }, new byte[] { 255, 255, 255 });
        }

        /// <summary>
        /// Flattens any bitmap to the same two colors. Pixels are converted to Bgra32, and a
        /// weighted luminance (299/587/114 per thousand) is blended toward white by transparency. A
        /// value under 160000 marks a pixel dark. For example, opaque black scores 0 and turns
        /// dark, while opaque white and fully transparent pixels both score 255000 and turn white.
        /// Output is opaque, falls back to 96 DPI when the source reports none, and is frozen for
        /// use from other threads.
        /// </summary>
        internal static BitmapSource Themed(BitmapSource source)
        {
            var target = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = target.PixelWidth, height = target.PixelHeight;
            // Bounds the size, so the checked stride and buffer products below stay within int.
            if (width < 1 || height < 1 || width > 4096 || height > 4096)
                throw new ArgumentException("Invalid QR dimensions");
            int stride = checked(width * 4);
            var pixels = new byte[checked(stride * height)];
            target.CopyPixels(pixels, stride, 0);
            for (int index = 0; index < pixels.Length; index += 4)
            {
                int alpha = pixels[index + 3];
                bool dark = ((pixels[index + 2] * 299 + pixels[index + 1] * 587 + pixels[index] * 114) * alpha) / 255 + 1000 * (255 - alpha) < 160000;
                // Written in BGRA order, so these bytes give RGB 246,89,61, the dark color of Png.
                pixels[index] = dark ? (byte)61 : (byte)255;
                pixels[index + 1] = dark ? (byte)89 : (byte)255;
                pixels[index + 2] = dark ? (byte)246 : (byte)255;
                pixels[index + 3] = 255;
            }
            var themed = BitmapSource.Create(width, height, source.DpiX > 0 ? source.DpiX : 96, source.DpiY > 0 ? source.DpiY : 96, PixelFormats.Bgra32, null, pixels, stride);
            themed.Freeze();
            return themed;
        }
    }

    internal static class ClientPasswordReminder
    {
        /// <summary>
        /// shown is the revision already handled. pending is the revision whose check is in flight,
        /// so overlapping calls for it return at once.
        /// </summary>
        private static string shown, pending;

        private static string Revision()
        {
            var state = ClientV2Session.Shared.State;
            // Null unless credentials exist and the device is enrolled; any change of user, auth
            // id or generation yields a new revision and a new chance to prompt.
            return state.HasCredentials && state.Enrolled ? state.UserId + ":" + state.AuthId + ":" + state.Generation : null;
        }

        /// <summary>
        /// async void, so every failure is swallowed inside. Only revisions neither shown nor
        /// pending are checked. If the revision changes or the owner hides during the profile
        /// request, nothing is recorded and a later call retries. A profile whose password_mode is
        /// not "set" marks the revision shown without a dialog. The finally clears pending only if
        /// it still holds this revision.
        /// </summary>
        internal static async void Check(Window owner)
        {
            string revision;
            try { revision = Revision(); }
            catch { return; }
            if (revision == null || revision == shown || revision == pending) return;
            pending = revision;
            try
            {
                JObject profile;
                try
                {
                    profile = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "auth_me", new JObject(), "GET");
                    if (Revision() != revision || !owner.IsVisible) return;
                    if ((string)profile["password_mode"] != "set") { shown = revision; return; }
                    // Another visible owned window defers the prompt without marking it shown.
                    if (owner.OwnedWindows.OfType<Window>().Any(window => window.IsVisible)) return;
                    shown = revision;
                    var panel = new StackPanel { Margin = new Thickness(22) };
                    panel.Children.Add(new TextBlock { Text = UiText.Get("auth_password_setup_prompt"), TextWrapping = TextWrapping.Wrap, FontSize = 14 });
                    var dialog = new Window { Owner = owner, Title = UiText.Get("auth_set_password"), Width = BusinessWindowFrame.Width, Height = BusinessWindowFrame.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
                    var set = new Button { Content = UiText.Get("auth_set_password_now"), Height = 40, Margin = new Thickness(0,18,0,10), Background = new SolidColorBrush(Color.FromRgb(246,89,61)), Foreground = Brushes.White, IsDefault = true };
                    var later = new Button { Content = UiText.Get("auth_later"), Height = 40, Background = Brushes.White, Foreground = new SolidColorBrush(Color.FromRgb(28,28,30)), IsCancel = true };
                    // Only this button yields a true result; the cancel button closes the dialog
                    // with false.
                    set.Click += (s,e) => { dialog.DialogResult = true; };
                    panel.Children.Add(set); panel.Children.Add(later);
                    ModernWindow.Apply(dialog, true, true);
                    // Rechecks the revision after the modal wait, so the profile window opens only
                    // for the same credentials.
                    if (dialog.ShowDialog() == true && Revision() == revision)
                    {
                        // Reuses the global profile window when present, and otherwise creates one
                        // and stores it there.
                        var profileWindow = Global.ProfileWindow ?? new ProfileWindow();
                        Global.ProfileWindow = profileWindow; profileWindow.Show(); profileWindow.ShowPasswordSettings();
                    }
                }
                catch { return; }
            }
            finally { if (pending == revision) pending = null; }
        }
    }

    internal static class ClientFeedbackOverlay
    {
        /// <summary>
        /// These fields describe the single overlay shown across all windows; a new Show removes
        /// the previous one and stops its timer, and that overlay's completion never runs.
        /// </summary>
        private static Grid currentParent;
        private static Grid current;
        private static DispatcherTimer dismissal;

        /// <summary>
        /// Descends through Decorator children and ContentControl content until it meets a Grid;
        /// any other element ends the search with null.
        /// </summary>
        private static Grid RootGrid(FrameworkElement element)
        {
            if (element is Grid grid)
                return grid;
            if (element is Decorator decorator && decorator.Child is FrameworkElement decoratorChild)
                return RootGrid(decoratorChild);
            if (element is ContentControl control && control.Content is FrameworkElement controlChild)
                return RootGrid(controlChild);
            return null;
        }

        /// <summary>
        /// Returns false, and shows nothing, when the owner has no reachable root Grid. The overlay
        /// spans every row and column at the top z-index and is removed after 3 seconds. Only then
        /// is completion invoked.
        /// </summary>
        internal static bool Show(Window owner, string message, Action completion = null)
        {
            var parent = RootGrid(owner?.Content as FrameworkElement);
            if (parent == null) return false;
            dismissal?.Stop();
            if (current != null) currentParent?.Children.Remove(current);
            var overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x0A, 0, 0, 0)) };
            var panel = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(0xF2, 0xDC, 0xEF, 0xFF)),
                Padding = new Thickness(20),
                Margin = new Thickness(20),
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Child = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(46, 46, 46)),
                FontSize = 17,
                FontWeight = FontWeights.Medium
            };
            overlay.Children.Add(panel);
            Grid.SetRowSpan(overlay, Math.Max(1, parent.RowDefinitions.Count));
            Grid.SetColumnSpan(overlay, Math.Max(1, parent.ColumnDefinitions.Count));
            Panel.SetZIndex(overlay, int.MaxValue);
            parent.Children.Add(overlay);
            current = overlay;
            currentParent = parent;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            dismissal = timer;
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                // Acts only if this overlay is still current, so a tick cannot remove or complete
                // an overlay that has been replaced.
                if (current == overlay)
                {
                    parent.Children.Remove(overlay);
                    current = null;
                    currentParent = null;
                    dismissal = null;
                    completion?.Invoke();
                }
            };
            timer.Start();
            return true;
        }
    }

    /// <summary>
    /// Draws eight dots of radius 2 on a circle of radius 9 around the center, advancing one frame
    /// every 120 ms while the control is loaded.
    /// </summary>
    public sealed class ClientEightDotLoading : FrameworkElement
    {
        public static readonly DependencyProperty DotBrushProperty = DependencyProperty.Register(
            nameof(DotBrush), typeof(System.Windows.Media.Brush), typeof(ClientEightDotLoading),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(246, 89, 61)), FrameworkPropertyMetadataOptions.AffectsRender));

        public System.Windows.Media.Brush DotBrush
        {
            get => (System.Windows.Media.Brush)GetValue(DotBrushProperty);
            set => SetValue(DotBrushProperty, value);
        }

        private readonly DispatcherTimer timer;
        private int frame;

        public ClientEightDotLoading()
        {
            Width = 28;
            Height = 28;
            Margin = new Thickness(0, 16, 0, 16);
            HorizontalAlignment = HorizontalAlignment.Center;
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            timer.Tick += (s, e) => { frame = (frame + 1) % 8; InvalidateVisual(); };
            // The timer runs only between Loaded and Unloaded, so a detached spinner stops
            // redrawing.
            Loaded += (s, e) => timer.Start();
            Unloaded += (s, e) => timer.Stop();
        }

        protected override void OnRender(System.Windows.Media.DrawingContext context)
        {
            base.OnRender(context);
            for (int index = 0; index < 8; index++)
            {
                double angle = index * Math.PI / 4;
                // Only a SolidColorBrush supplies the color; any other brush falls back to the
                // default orange.
                var color = (DotBrush as SolidColorBrush)?.Color ?? Color.FromRgb(246, 89, 61);
                // Alpha steps by 28 from 48 to 244. At frame 0 dot 7 gets 48 + 7 × 28 = 244; each
                // frame shifts the brightest dot back one position.
                var brush = new SolidColorBrush(Color.FromArgb((byte)(48 + ((index + frame) % 8) * 28), color.R, color.G, color.B));
                context.DrawEllipse(brush, null, new System.Windows.Point(ActualWidth / 2 + 9 * Math.Cos(angle), ActualHeight / 2 + 9 * Math.Sin(angle)), 2, 2);
            }
        }
    }

    /// <summary>
    /// Immutable counters for one generation; Available is false only for snapshots built by
    /// Missing.
    /// </summary>
    internal sealed class DesktopTrafficSnapshot
    {
        internal readonly long Generation, UploadBytes, DownloadBytes;
        internal readonly double UploadBytesPerSecond, DownloadBytesPerSecond;
        internal readonly bool Available;

        internal DesktopTrafficSnapshot(long generation, long upload, long download, double uploadRate, double downloadRate, bool available)
        {
            Generation = generation;
            // Byte counts below zero are stored as 0, while rates are kept as given.
            UploadBytes = Math.Max(0, upload);
            DownloadBytes = Math.Max(0, download);
            UploadBytesPerSecond = uploadRate;
            DownloadBytesPerSecond = downloadRate;
            Available = available;
        }

        internal static DesktopTrafficSnapshot Missing(long generation) =>
            new DesktopTrafficSnapshot(generation, 0, 0, 0, 0, false);

        /// <summary>
        /// Both counts are non-negative, so the subtraction cannot overflow, and a sum that would
        /// pass long.MaxValue is reported as long.MaxValue.
        /// </summary>
        internal long TotalBytes => UploadBytes <= long.MaxValue - DownloadBytes
            ? UploadBytes + DownloadBytes
            : long.MaxValue;
    }
}
