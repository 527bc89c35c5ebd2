/*
 * Stores attached boolean flags that other window code reads to make layout decisions, and wires
 * up two behaviours that are driven by flags. Page, Compact and MainFlow only hold a value.
 * StandardHeader and CloseOnClick register change callbacks that hook or unhook an event on a
 * Window or a Button. Apply pins a window at the fixed Width by Height size and marks it as a
 * page; UiText compares window sizes against the same numbers to infer the Page flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Colors = System.Windows.Media.Colors;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using Brushes = System.Windows.Media.Brushes;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using FontFamily = System.Windows.Media.FontFamily;
using GradientStop = System.Windows.Media.GradientStop;

namespace Renmenia.Globals;
public static class BusinessWindowFrame {
    /// <summary>
    /// Fixed page size in device-independent units. A window that loads at 644 by 584 and is
    /// neither Compact nor MainFlow is marked as a page.
    /// </summary>
    public const double Width = 644;
    public const double Height = 584;
    public const double HeaderHeight = 50;

    public static readonly DependencyProperty PageProperty =
        DependencyProperty.RegisterAttached("Page", typeof(bool), typeof(BusinessWindowFrame), new PropertyMetadata(false));

    public static bool GetPage(DependencyObject target) => (bool)target.GetValue(PageProperty);
    public static void SetPage(DependencyObject target, bool value) => target.SetValue(PageProperty, value);

    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.RegisterAttached("Compact", typeof(bool), typeof(BusinessWindowFrame), new PropertyMetadata(false));

    public static bool GetCompact(DependencyObject target) => (bool)target.GetValue(CompactProperty);
    public static void SetCompact(DependencyObject target, bool value) => target.SetValue(CompactProperty, value);

    public static readonly DependencyProperty MainFlowProperty =
        DependencyProperty.RegisterAttached("MainFlow", typeof(bool), typeof(BusinessWindowFrame), new PropertyMetadata(false));

    public static bool GetMainFlow(DependencyObject target) => (bool)target.GetValue(MainFlowProperty);
    public static void SetMainFlow(DependencyObject target, bool value) => target.SetValue(MainFlowProperty, value);

    public static readonly DependencyProperty StandardHeaderProperty =
        DependencyProperty.RegisterAttached("StandardHeader", typeof(bool), typeof(BusinessWindowFrame),
            new PropertyMetadata(false, StandardHeaderChanged));

    public static bool GetStandardHeader(DependencyObject target) => (bool)target.GetValue(StandardHeaderProperty);
    public static void SetStandardHeader(DependencyObject target, bool value) => target.SetValue(StandardHeaderProperty, value);

    /// <summary>
    /// Removing the handler before adding it keeps a single subscription however often the flag is
    /// set to true, and setting the flag to false only removes it. The header is added on
    /// Initialized, so the flag must be set before the window finishes initializing. Targets that
    /// are not windows are ignored.
    /// </summary>
    private static void StandardHeaderChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        if (target is not Window window) { return; }
        window.Initialized -= AddStandardHeader;
        if ((bool)args.NewValue) { window.Initialized += AddStandardHeader; }
    }

    /// <summary>
    /// Takes the window's content, unwrapping it from a Border if it has one. It then makes sure
    /// that content sits inside a vertically scrolling ScrollViewer before ModernWindow.Apply runs.
    /// </summary>
    private static void AddStandardHeader(object? sender, EventArgs args) {
        var window = (Window)sender!;
        var content = window.Content as UIElement;
        if (content is Border wrapper) {
            // Clearing Child releases the element from the Border, because an element can have
            // only one logical parent. The Border is then dropped as the window's content.
            content = wrapper.Child;
            wrapper.Child = null;
        }
        if (content is not ScrollViewer) {
            // The element is detached from the window before the ScrollViewer takes it.
            window.Content = null;
            content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        }
        window.Content = content;
        ModernWindow.Apply(window, true, false);
    }

    public static readonly DependencyProperty CloseOnClickProperty =
        DependencyProperty.RegisterAttached("CloseOnClick", typeof(bool), typeof(BusinessWindowFrame),
            new PropertyMetadata(false, CloseOnClickChanged));

    public static bool GetCloseOnClick(DependencyObject target) => (bool)target.GetValue(CloseOnClickProperty);
    public static void SetCloseOnClick(DependencyObject target, bool value) => target.SetValue(CloseOnClickProperty, value);

    /// <summary>
    /// Uses the same unsubscribe-then-subscribe pattern as StandardHeader, applied to a Button's
    /// Click event.
    /// </summary>
    private static void CloseOnClickChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        if (target is not System.Windows.Controls.Button button) { return; }
        button.Click -= CloseWindow;
        if ((bool)args.NewValue) { button.Click += CloseWindow; }
    }

    private static void CloseWindow(object sender, RoutedEventArgs args) {
        // GetWindow yields null when the button is not hosted in a window, and then nothing is
        // closed.
        System.Windows.Window.GetWindow((DependencyObject)sender)?.Close();
    }
    /// <summary>
    /// Page is set first because the load-time placement in DesktopWindowMetrics.Apply reads that
    /// flag. The size is then pinned with Manual sizing and no resizing.
    /// </summary>
    internal static void Apply(Window window) {
        SetPage(window, true);
        window.SizeToContent = SizeToContent.Manual;
        window.Width = Width;
        window.Height = Height;
        // Minimums are cleared so that a leftover minimum larger than the fixed size cannot
        // override it.
        window.MinWidth = 0;
        window.MinHeight = 0;
        window.ResizeMode = ResizeMode.NoResize;
    }
}
