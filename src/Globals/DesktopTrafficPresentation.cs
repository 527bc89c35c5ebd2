/*
 * Keeps the tray tooltip and an optional floating traffic window in step with the latest snapshot,
 * and stores whether that window is enabled and where it sits in a small JSON file.
 * DesktopTrafficPresentation reads the preference once when built, flips it from a menu item, and
 * saves it together with the window position on each toggle, through the window's save callback
 * and on Dispose. Update stores the connection state and snapshot and redraws.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Renmenia.Views;

namespace Renmenia.Globals
{
    // Typed, immediately readable user preference; absence defaults to disabled and positions are validated on read.
    internal sealed class DesktopTrafficPreference
    {
        internal bool Enabled; internal double? Left; internal double? Top;
        /// <summary>
        /// A read failure of any kind yields a fresh default instance rather than an exception.
        /// </summary>
        internal static DesktopTrafficPreference Read(string path)
        {
            try
            {
                var root = JObject.Parse(System.IO.File.ReadAllText(path));
                return new DesktopTrafficPreference { Enabled = (bool?)root["enabled"] ?? false, Left = Finite((double?)root["left"]), Top = Finite((double?)root["top"]) };
            }
            catch { return new DesktopTrafficPreference(); }
        }
        /// <summary>
        /// NaN and infinite coordinates become null, so they are neither used to place the window
        /// nor written back.
        /// </summary>
        private static double? Finite(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value : (double?)null; }
        /// <summary>
        /// Writes a uniquely named temporary file beside the target and then replaces or moves it
        /// over the target, so a failed write leaves the old file intact; finally removes any
        /// leftover temporary file. Write errors reach the caller.
        /// </summary>
        internal void Save(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temporary, new JObject { ["enabled"] = Enabled, ["left"] = Finite(Left), ["top"] = Finite(Top) }.ToString(), new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(path)) { System.IO.File.Replace(temporary, path, null); }
                else { System.IO.File.Move(temporary, path); }
            }
            finally { try { if (System.IO.File.Exists(temporary)) { System.IO.File.Delete(temporary); } } catch { } }
        }
    }
    // Presentation only. The owner supplies one cached snapshot; this class owns
    // neither the process nor traffic reset lifecycle.
    internal sealed class DesktopTrafficPresentation : IDisposable
    {
        private readonly NotifyIcon icon; private readonly ToolStripMenuItem menu; private readonly string preferencePath; private readonly DesktopTrafficPreference preference;
        private TrafficStatusWindow bar; private string lastIconText; private bool connected; private bool disposed; private DesktopTrafficSnapshot current;
        internal DesktopTrafficPresentation(NotifyIcon icon, ToolStripMenuItem menu, string preferenceFile = null)
        {
            // Without a given file, the preference lives under the local application data folder.
            this.icon = icon; this.menu = menu; preferencePath = preferenceFile ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "traffic-status.json");
            // CheckOnClick is off so the check mark changes only through SetEnabled and always
            // matches the saved preference.
            preference = DesktopTrafficPreference.Read(preferencePath); menu.CheckOnClick = false; menu.Checked = preference.Enabled; menu.Text = UiText.Get("traffic_floating_status"); menu.Click += Toggle;
        }
        private void Toggle(object s, EventArgs e) { SetEnabled(!preference.Enabled); }
        private void SetEnabled(bool enabled) { preference.Enabled = enabled; menu.Checked = enabled; Save(); Render(); }
        private void Save()
        {
            // The current window position is copied into the preference before writing, when a
            // window exists.
            if (bar != null) { preference.Left = bar.Left; preference.Top = bar.Top; }
            try { preference.Save(preferencePath); } catch (Exception ex) { FileLogger.Log("Traffic", "Floating preference not saved type=" + ex.GetType().Name); }
        }
        /// <summary>
        /// Calls after Dispose are ignored.
        /// </summary>
        internal void Update(bool isConnected, DesktopTrafficSnapshot value) { if (!disposed) { connected = isConnected; current = value; Render(); } }
        private void Render()
        {
            if (disposed) { return; }
            var descriptive = DesktopTrafficFormatter.TwoLines(current);
            try
            {
                // The tooltip shows traffic only while connected and is set only when its text
                // changes; a failure setting it is ignored so the floating window still updates.
                var tray = connected ? descriptive : "Zalrilio";
                if (tray != lastIconText) { icon.Text = tray; lastIconText = tray; }
            }
            catch { }
            // The window is hidden rather than closed, so the same instance is reused when it is
            // shown again.
            if (!connected || !preference.Enabled) { if (bar != null) { bar.Hide(); } return; }
            if (bar == null)
            {
                // The first callback turns the floating status off and the second saves the
                // preference with the window position.
                var created = new TrafficStatusWindow(() => SetEnabled(false), Save);
                bar = created;
                // Position only a window still owned by this presentation. A
                // Dispose/Connect sequence before rendering can otherwise apply
                // stale geometry to a newly recreated bar.
                created.ContentRendered += delegate { if (!disposed && ReferenceEquals(bar, created)) { created.Position(preference.Left, preference.Top); } };
            }
            bar.SetText(descriptive);
            if (!bar.IsVisible)
            {
                bar.Show();
                // Positioned right after Show from the saved coordinates, either of which may be
                // null.
                bar.Position(preference.Left, preference.Top);
            }
        }
        public void Dispose() { if (disposed) { return; } disposed = true; menu.Click -= Toggle; if (bar != null) { Save(); bar.Finish(); bar = null; } }
    }
}
