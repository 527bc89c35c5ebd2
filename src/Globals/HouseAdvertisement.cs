/*
 * Shows a clickable advertisement inside a WPF button, loading a video, still image or animated
 * GIF from a URL and opening the target link in the shell when the button is clicked. LoadAsync
 * picks the media kind from the path extension or a HEAD probe. It then either builds a
 * MediaElement with a mute toggle, or downloads at most 8 MiB and decodes it into the Image. A
 * revision counter, bumped by every Reset, lets each awaited continuation, media event and GIF
 * callback drop its work once a newer load or disposal has happened. UpdatePlayback runs on window
 * activation, window state and visibility changes, and pauses video and GIF animation whenever
 * CanPlay is false. Dispose resets and unhooks the window events.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Diagnostics = System.Diagnostics;

namespace Renmenia.Globals {
    internal sealed class HouseAdvertisement : IDisposable {
        private readonly Window owner;
        private readonly Grid surface = new Grid();
        private readonly Image image;
        private readonly Button button;
        private MediaElement video;
        private Button muteButton;
        private CancellationTokenSource loading;
        /// <summary>
        /// Incremented by every Reset; each load captures it and treats any later mismatch as
        /// having been superseded.
        /// </summary>
        private int revision;
        private bool disposed;
        private bool videoReady;
        private bool gifRunning;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so at most one GIF redraw is queued on the dispatcher
        /// from the animator's callback at a time.
        /// </summary>
        private int drawingQueued;
        private bool muted = true;
        /// <summary>
        /// Media and target URIs joined by a newline, used to skip reloading an identical request.
        /// </summary>
        private string signature = "";
        private string kind = "none";
        private string state = "empty";
        private Drawing.Image gif;
        private MemoryStream gifStream;
        private Drawing.Bitmap canvas;
        private WriteableBitmap gifSurface;
        private EventHandler gifFrame;
        private int frames;
        private int loops;
        private Uri requestedLink;

        internal bool Muted { get { return muted; } }
        internal double Volume { get { return video == null ? 0 : video.Volume; } }
        internal bool HasAudio { get { return video != null && video.HasAudio; } }
        internal Uri DisplayedLink { get; private set; }
        internal string Kind { get { return kind; } }
        internal string State { get { return state; } }
        internal int AnimatedFrames { get { return frames; } }
        internal int Loops { get { return loops; } }
        internal double VideoSeconds { get { return videoReady ? video.Position.TotalSeconds : 0; } }
        internal bool Playing { get { return CanPlay && (videoReady || gifRunning); } }

        /// <summary>
        /// Takes over the button's content and wraps the image in a grid so a video and mute button
        /// can be stacked over it; the image ignores hit tests so clicks reach the button, which
        /// stays disabled until a load succeeds.
        /// </summary>
        internal HouseAdvertisement(Window window, Image imageView, Button clickSurface) {
            owner = window;
            image = imageView;
            button = clickSurface;
            button.Content = null;
            image.IsHitTestVisible = false;
            surface.Children.Add(image);
            button.Content = surface;
            button.IsEnabled = false;
            owner.Activated += LifecycleChanged;
            owner.Deactivated += LifecycleChanged;
            owner.StateChanged += LifecycleChanged;
            surface.IsVisibleChanged += (s, e) => UpdatePlayback();
            surface.SizeChanged += (s, e) => LayoutMute();
        }

        /// <summary>
        /// Playback is allowed only while the window is active, visible and not minimized and the
        /// surface itself is visible.
        /// </summary>
        private bool CanPlay {
            get { return !disposed && owner.IsActive && owner.IsVisible && owner.WindowState != WindowState.Minimized && surface.IsVisible; }
        }
        private void LifecycleChanged(object sender, EventArgs e) { UpdatePlayback(); }

        internal async Task LoadAsync(Uri media, Uri target) {
            string next = (media == null ? "" : media.AbsoluteUri) + "\n" + (target == null ? "" : target.AbsoluteUri);
            if (disposed) return;
            // An identical request only re-evaluates playback, but a failed one is retried because
            // the catch block restores the signature alongside state "failed".
            if (signature == next && state != "failed") { UpdatePlayback(); return; }
            Reset();
            signature = next;
            requestedLink = target;
            if (media == null || disposed) return;
            int loadRevision = revision;
            state = "loading";
            // Taken from AbsolutePath, so a query string is ignored and "/ad/clip.MP4?x=1" yields
            // ".mp4".
            string ext = Path.GetExtension(media.AbsolutePath).ToLowerInvariant();
            if (Array.IndexOf(new[] { ".mp4", ".m4v", ".mov", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".tif", ".tiff" }, ext) < 0) {
                var probeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                loading = probeCancellation;
                try {
                    using (var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    using (var request = new HttpRequestMessage(HttpMethod.Head, media))
                    using (var response = await probe.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, probeCancellation.Token)) {
                        // An extensionless path can still serve video.
                        if (response.Content.Headers.ContentType?.MediaType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true) ext = ".mp4";
                    }
                }
                catch (Exception) { }
                finally {
                    // A Reset during the await may have replaced or cleared this field, so only
                    // this probe's own source is cleared.
                    if (ReferenceEquals(loading, probeCancellation)) loading = null;
                    probeCancellation.Dispose();
                }
                // Re-checked after the await because Dispose or a newer load may have run
                // meanwhile.
                if (disposed || loadRevision != revision) return;
            }
            if (ext == ".mp4" || ext == ".m4v" || ext == ".mov") {
                kind = "video";
                videoReady = false;
                image.Visibility = Visibility.Collapsed;
                // Manual behavior leaves Play and Pause to UpdatePlayback; the video starts muted,
                // matching the muted field.
                video = new MediaElement {
                    LoadedBehavior = MediaState.Manual,
                    UnloadedBehavior = MediaState.Close,
                    Stretch = Stretch.Uniform,
                    IsMuted = true,
                    Volume = 1,
                    IsHitTestVisible = false
                };
                video.MediaOpened += (s, e) =>
                {
                    // The button becomes clickable only once the media actually opens, so a
                    // failing video never exposes its link.
                    if (!disposed && loadRevision == revision) { videoReady = true; state = "ready"; DisplayedLink = target; button.IsEnabled = true; LayoutMute(); UpdatePlayback(); }
                };
                video.MediaEnded += (s, e) =>
                {
                    // Each end counts one loop, rewinds to zero and lets UpdatePlayback decide
                    // whether to play again.
                    if (!disposed && loadRevision == revision) { loops++; video.Position = TimeSpan.Zero; UpdatePlayback(); }
                };
                video.MediaFailed += (s, e) =>
                {
                    if (!disposed && loadRevision == revision) { state = "failed"; videoReady = false; DisplayedLink = null; button.IsEnabled = false; video.Close(); video.Source = null; }
                };
                surface.Children.Add(video);
                muted = true;
                muteButton = new Button { Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8), Background = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)), BorderThickness = new Thickness(0), Padding = new Thickness(7) };
                AutomationProperties.SetAutomationId(muteButton, "house-ad.mute");
                // Marking the click handled keeps it from bubbling to the outer button, so
                // toggling sound does not open the link.
                muteButton.Click += (s, e) => { e.Handled = true; muted = !muted; video.IsMuted = muted; UpdateMuteIcon(); };
                surface.Children.Add(muteButton);
                UpdateMuteIcon();
                // The source is set last, after all handlers are attached.
                video.Source = media;
                UpdatePlayback();
                return;
            }
            // The 20 second token bounds the whole download, including body reads; the client's 12
            // second timeout covers its own request.
            var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            loading = cancellation;
            try {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) })
                using (var response = await http.GetAsync(media, HttpCompletionOption.ResponseHeadersRead, cancellation.Token)) {
                    response.EnsureSuccessStatusCode();
                    // A declared length over 8,388,608 bytes is rejected before any body is read.
                    if (response.Content.Headers.ContentLength > 8 * 1024 * 1024) throw new InvalidDataException("Image exceeds byte limit");
                    byte[] data;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new MemoryStream()) {
                        byte[] buffer = new byte[16384];
                        int size;
                        while ((size = await input.ReadAsync(buffer, 0, buffer.Length, cancellation.Token)) > 0) {
                            // Running check for responses with no or wrong Content-Length; the
                            // throw lands in the catch and marks the load failed.
                            if (output.Length + size > 8 * 1024 * 1024) throw new InvalidDataException("Image exceeds byte limit");
                            output.Write(buffer, 0, size);
                        }
                        data = output.ToArray();
                    }
                    // The downloaded bytes are dropped if the load was superseded or timed out.
                    if (disposed || loadRevision != revision || cancellation.IsCancellationRequested) return;
                    // GIFs are recognised by their leading "GIF" bytes rather than by extension.
                    if (data.Length > 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F') {
                        gifStream = new MemoryStream(data, false);
                        // The stream is kept in a field because a GDI+ image needs its source
                        // stream open for its lifetime; it is disposed in Reset.
                        gif = Drawing.Image.FromStream(gifStream, false, true);
                        // Cast to long so the product cannot overflow int before comparing against
                        // 4,194,304 pixels.
                        if ((long)gif.Width * gif.Height > 4194304) throw new InvalidDataException("Image exceeds pixel limit");
                        // Longest side is capped at 1024: a 2000×500 GIF gives scale 0.512 and a
                        // 1024×256 canvas, while smaller GIFs keep scale 1.
                        double scale = Math.Min(1, 1024.0 / Math.Max(gif.Width, gif.Height));
                        int width = Math.Max(1, (int)(gif.Width * scale));
                        int height = Math.Max(1, (int)(gif.Height * scale));
                        // GIF frames may be partial and may contain transparent pixels;
                        // keep a compositing surface rather than trusting the previous frame.
                        canvas = new Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        gifSurface = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                        image.Source = gifSurface;
                        kind = "gif";
                        DrawGif();
                        // Called by ImageAnimator when a new frame is due; the actual redraw is
                        // marshalled to the image's dispatcher.
                        gifFrame = (s, e) =>
                        {
                            if (disposed || loadRevision != revision || Interlocked.Exchange(ref drawingQueued, 1) != 0) return;
                            image.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Conditions are checked again on the UI thread since a Reset or
                                // pause may have happened after queuing; the flag is cleared even
                                // if drawing throws.
                                try { if (loadRevision == revision && CanPlay && gif != null) { Drawing.ImageAnimator.UpdateFrames(gif); DrawGif(); } }
                                finally { Interlocked.Exchange(ref drawingQueued, 0); }
                            }));
                        };
                    }
                    else {
                        BitmapImage bitmap = new BitmapImage();
                        using (MemoryStream stream = new MemoryStream(data, false)) {
                            bitmap.BeginInit();
                            // OnLoad decodes everything inside EndInit, which lets the memory
                            // stream be disposed straight after; freezing makes the bitmap
                            // read-only.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            // Setting only the width caps decoded width at 1024 while keeping the
                            // aspect ratio.
                            bitmap.DecodePixelWidth = 1024;
                            bitmap.EndInit();
                            bitmap.Freeze();
                        }
                        image.Source = bitmap;
                        kind = "image";
                    }
                    image.Visibility = Visibility.Visible;
                    state = "ready";
                    DisplayedLink = target;
                    button.IsEnabled = true;
                    UpdatePlayback();
                }
            }
            catch (Exception) {
                // Reset discards any half-built GIF resources and bumps the revision, then the
                // signature is put back so the same request can be retried.
                if (loadRevision == revision && !disposed) { Reset(); signature = next; state = "failed"; }
            }
            finally {
                // Same ownership check as the probe: only this load's token source is cleared.
                if (ReferenceEquals(loading, cancellation)) loading = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Keeps the mute button inside the letterboxed video area: a 800×600 surface with
        /// 1920×1080 video gives scale 0.4167 and an 800×450 picture, so margins are 8 left and
        /// (600-450)/2+8 = 83 top.
        /// </summary>
        private void LayoutMute() {
            if (muteButton == null || video == null || video.NaturalVideoWidth <= 0 || video.NaturalVideoHeight <= 0) return;
            double scale = Math.Min(surface.ActualWidth / video.NaturalVideoWidth, surface.ActualHeight / video.NaturalVideoHeight);
            muteButton.Margin = new Thickness(Math.Max(8, (surface.ActualWidth - video.NaturalVideoWidth * scale) / 2 + 8), Math.Max(8, (surface.ActualHeight - video.NaturalVideoHeight * scale) / 2 + 8), 0, 0);
        }
        /// <summary>
        /// Rebuilds the icon on each toggle; the tooltip and automation name describe the action a
        /// click will perform.
        /// </summary>
        private void UpdateMuteIcon() {
            var icon = new Grid();
            icon.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M 2,8 L 6,8 L 12,3 L 12,21 L 6,16 L 2,16 Z"), Fill = Brushes.Black, Stretch = Stretch.Uniform });
            icon.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(muted ? "M 16,7 L 22,17 M 22,7 L 16,17" : "M 16,7 Q 22,12 16,17 M 19,3 Q 29,12 19,21"), Stroke = Brushes.Black, StrokeThickness = 1.8, Stretch = Stretch.Uniform, Margin = new Thickness(15, 3, 0, 3) });
            muteButton.Content = icon;
            muteButton.ToolTip = muted ? "Unmute" : "Mute";
            AutomationProperties.SetName(muteButton, muted ? "Unmute" : "Mute");
        }
        /// <summary>
        /// Clears the canvas to transparent, draws the current GIF frame scaled onto it, then
        /// copies the premultiplied pixels into the WPF bitmap, whose Pbgra32 format matches, and
        /// counts the frame.
        /// </summary>
        private void DrawGif() {
            using (var graphics = Drawing.Graphics.FromImage(canvas)) {
                graphics.Clear(Drawing.Color.Transparent);
                graphics.DrawImage(gif, new Drawing.Rectangle(0, 0, canvas.Width, canvas.Height));
            }
            var data = canvas.LockBits(new Drawing.Rectangle(0, 0, canvas.Width, canvas.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try { gifSurface.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), data.Scan0, data.Stride * canvas.Height, data.Stride); frames++; }
            finally { canvas.UnlockBits(data); }
        }

        /// <summary>
        /// Can be called repeatedly; gifRunning keeps the frame handler from being registered or
        /// removed twice.
        /// </summary>
        private void UpdatePlayback() {
            if (disposed) return;
            if (kind == "video" && video != null && video.Source != null) { if (CanPlay) video.Play(); else video.Pause(); }
            if (gif != null && gifFrame != null) {
                if (CanPlay && !gifRunning) { Drawing.ImageAnimator.Animate(gif, gifFrame); gifRunning = true; }
                if (!CanPlay && gifRunning) { Drawing.ImageAnimator.StopAnimate(gif, gifFrame); gifRunning = false; }
            }
        }
        /// <summary>
        /// Only absolute http or https links are handed to the shell; other schemes or a failed
        /// start return false.
        /// </summary>
        internal bool OpenLink() {
            Uri link = DisplayedLink;
            if (link == null || !link.IsAbsoluteUri) return false;
            if (!string.Equals(link.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(link.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            try { Diagnostics.Process.Start(new Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true, Verb = "open" }); return true; }
            catch (Exception) { return false; }
        }
        internal void Reset() {
            // The revision is bumped first so in-flight continuations and media events see a
            // mismatch before resources are torn down.
            revision++;
            loading?.Cancel();
            loading = null;
            if (muteButton != null) { surface.Children.Remove(muteButton); muteButton = null; }
            muted = true;
            if (video != null) { video.Stop(); video.Close(); video.Source = null; surface.Children.Remove(video); video = null; }
            videoReady = false;
            // Animation is stopped before the GIF image is disposed below.
            if (gif != null && gifFrame != null) Drawing.ImageAnimator.StopAnimate(gif, gifFrame);
            gifRunning = false;
            gifFrame = null;
            gif?.Dispose(); gif = null; gifStream?.Dispose(); gifStream = null; canvas?.Dispose(); canvas = null; gifSurface = null;
            image.Source = null; DisplayedLink = null; requestedLink = null; signature = "";
            kind = "none"; state = "empty"; button.IsEnabled = false; frames = 0; loops = 0;
        }
        public void Dispose() {
            if (disposed) return;
            // Reset runs before the disposed flag is set, and the window handlers are removed so
            // later window events no longer reach this instance.
            Reset(); disposed = true;
            owner.Activated -= LifecycleChanged;
            owner.Deactivated -= LifecycleChanged;
            owner.StateChanged -= LifecycleChanged;
        }
    }
}
