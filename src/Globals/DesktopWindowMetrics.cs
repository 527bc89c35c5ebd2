/*
 * Places and sizes windows inside the work area of one monitor, and remembers where page windows
 * last stood in the current user's registry. Apply is the entry point. It first saves the previous
 * visible page window, then reads the stored position and picks a monitor and its work area. Next
 * it computes a centre, clamps the bounds with Fit, and attaches a debounced tracker to page
 * windows. Positions are stored as device pixels from GetWindowRect and converted to WPF units
 * when restored.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Renmenia.Globals;

internal static class DesktopWindowMetrics {
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }
    /// <summary>
    /// Holds one debounce timer per window. Apply checks this table so it never attaches handlers
    /// to the same window twice, and a closed window can still be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, DispatcherTimer> trackers = new();
    private const string PositionKey = @"SOFTWARE\ZalrilioVPN\WindowPosition";
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out RECT bounds);

    /// <summary>
    /// A window counts as a page when it is flagged MainFlow or when its type has one of these four
    /// names.
    /// </summary>
    private static bool IsPage(Window window) {
        if (BusinessWindowFrame.GetMainFlow(window)) {
            return true;
        }
        var name = window.GetType().Name;
        return name is "MainWindow" or "LoginWindow" or "RegisterWindow" or "SplashWindow";
    }

    internal static void SavePosition(Window window) {
        // Only a loaded page window in Normal state is saved, so minimized or maximized bounds
        // never replace the stored position.
        if (!IsPage(window) || !window.IsLoaded || window.WindowState != WindowState.Normal) {
            return;
        }
        var handle = new WindowInteropHelper(window).Handle;
        if (!GetWindowRect(handle, out var bounds)) {
            return;
        }
        try {
            // X and Y hold the top-left corner in screen pixels. A failed write is logged and
            // leaves the earlier value in place.
            using var key = Registry.CurrentUser.CreateSubKey(PositionKey)!;
            key.SetValue("X", bounds.Left, RegistryValueKind.DWord);
            key.SetValue("Y", bounds.Top, RegistryValueKind.DWord);
        } catch (Exception exception) {
            FileLogger.Error("Layout", "Saving main window position failed", exception);
        }
    }

    /// <summary>
    /// Shrinks the size to keep at least 8 units of margin on each side, then centres it on center
    /// and clamps it inside those margins. Example: for a 1000x600 work area at 0,0, a size of
    /// 644x584 and a centre of (500,300), the height stays min(584, 584) = 584, left = max(8,
    /// min(178, 348)) = 178 and top = max(8, min(8, 8)) = 8.
    /// </summary>
    internal static Rect Fit(Rect work, double width, double height, Point center) {
        var actualWidth = Math.Min(width, Math.Max(1, work.Width - 16));
        var actualHeight = Math.Min(height, Math.Max(1, work.Height - 16));
        return new Rect(
            Math.Max(work.Left + 8, Math.Min(center.X - actualWidth / 2, work.Right - actualWidth - 8)),
            Math.Max(work.Top + 8, Math.Min(center.Y - actualHeight / 2, work.Bottom - actualHeight - 8)),
            actualWidth,
            actualHeight);
    }

    internal static void Apply(Window window) {
        if (IsPage(window)) {
            // The outgoing page window is saved before the stored position is read below, so a new
            // page opens where the last one stood.
            var previous = Application.Current.Windows.Cast<Window>()
                .LastOrDefault(candidate => candidate != window && IsPage(candidate)
                    && candidate.IsVisible && candidate.WindowState == WindowState.Normal);
            if (previous != null) {
                SavePosition(previous);
            }
        }
        var work = SystemParameters.WorkArea;
        var handle = new WindowInteropHelper(window).Handle;
        // Converts device pixels from the Win32 calls into WPF units. Without a presentation
        // source the identity matrix is used.
        var deviceTransform = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var info = new MONITORINFO { Size = Marshal.SizeOf(typeof(MONITORINFO)) };
        Point? saved = null;
        if (IsPage(window)) {
            try {
                using var key = Registry.CurrentUser.OpenSubKey(PositionKey);
                if (key?.GetValue("X") is int x && key.GetValue("Y") is int y) {
                    saved = new Point(x, y);
                }
            } catch (Exception exception) {
                FileLogger.Error("Layout", "Reading main window position failed", exception);
            }
        }
        // A saved point selects the monitor it lies on; otherwise the window's current monitor is
        // used.
        var monitor = saved is { } point
            ? MonitorFromPoint(new POINT { X = (int)point.X, Y = (int)point.Y }, 2)
            : MonitorFromWindow(handle, 2);
        // If the window has no handle yet, or the monitor query fails, the primary work area from
        // SystemParameters stays in use.
        if (handle != IntPtr.Zero && GetMonitorInfo(monitor, ref info)) {
            work = new Rect(
                deviceTransform.Transform(new Point(info.Work.Left, info.Work.Top)),
                deviceTransform.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        }
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        var owner = window.Owner;
        // Page and compact windows without an owner are centred on the last visible, Normal-state
        // page window instead.
        if (owner == null && (BusinessWindowFrame.GetPage(window) || BusinessWindowFrame.GetCompact(window))) {
            owner = Application.Current.Windows.Cast<Window>()
                .LastOrDefault(candidate => candidate != window && candidate.IsVisible
                    && candidate.WindowState == WindowState.Normal && (IsPage(candidate) || BusinessWindowFrame.GetPage(candidate)));
        }
        var center = owner != null
            ? new Point(owner.Left + owner.ActualWidth / 2, owner.Top + owner.ActualHeight / 2)
            : new Point(work.Left + work.Width / 2, work.Top + work.Height / 2);
        // A stored position wins: the centre is its top-left plus half the size. Otherwise, a page
        // opened over another page takes the owner's top-left, so the two overlap exactly.
        if (saved is { } restored) {
            var origin = deviceTransform.Transform(restored);
            center = new Point(origin.X + width / 2, origin.Y + height / 2);
        } else if (BusinessWindowFrame.GetPage(window) && owner != null && BusinessWindowFrame.GetPage(owner)) {
            center = new Point(owner.Left + width / 2, owner.Top + height / 2);
        }
        var bounds = Fit(work, width, height, center);
        // Minimums only go down, so they never exceed the clamped size. Maximums keep the window
        // 16 units smaller than the work area.
        window.MinWidth = Math.Min(window.MinWidth, bounds.Width);
        window.MinHeight = Math.Min(window.MinHeight, bounds.Height);
        window.MaxWidth = Math.Max(1, work.Width - 16);
        window.MaxHeight = Math.Max(1, work.Height - 16);
        window.Width = bounds.Width;
        // Height is assigned only for Manual or Width sizing, so windows that size to their
        // content height are left alone.
        if (window.SizeToContent == SizeToContent.Manual || window.SizeToContent == SizeToContent.Width) {
            window.Height = bounds.Height;
        }
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.ResizeMode = ResizeMode.NoResize;
        if (IsPage(window) && !trackers.TryGetValue(window, out _)) {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // Each move restarts the 400 ms timer, so the position is saved once the window has
            // stayed still that long.
            timer.Tick += (_, _) => { timer.Stop(); if (window.IsVisible) { SavePosition(window); } };
            window.LocationChanged += (_, _) => { if (window.IsLoaded && window.IsVisible) { timer.Stop(); timer.Start(); } };
            // Showing the window again reruns Apply, which finds the existing tracker and adds no
            // new handlers. Hiding it saves the current position.
            window.IsVisibleChanged += (_, args) => { if (window.IsLoaded) { if ((bool)args.NewValue) { Apply(window); } else { SavePosition(window); } } };
            trackers.Add(window, timer);
        }
        FileLogger.Log("Layout", $"{window.GetType().Name} work={work} bounds={bounds} system_font={SystemFonts.MessageFontFamily} size={SystemFonts.MessageFontSize}");
    }
}
