/*
 * Loads localized UI strings and adapts windows and text blocks as they load. Initialize runs
 * once. It replaces any string dictionaries in the application resources with the English one plus
 * an overlay for the resolved locale, records whether the layout is right-to-left, and registers
 * Loaded class handlers for every Window and TextBlock. When a window loads, it gets an icon and a
 * flow direction, may be marked as a page, and is passed to DesktopWindowMetrics.Apply. Its visual
 * tree is then walked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Renmenia.Views;

namespace Renmenia.Globals;

internal static class UiText {
    private static readonly Dictionary<string, string> strings = [];
    private static bool initialized;
    public static bool RightToLeft { get; private set; }

    public static void Initialize() {
        if (initialized) { return; }
        var application = Application.Current;
        var locale = LocalePolicy.Resolve(CultureInfo.CurrentUICulture.Name);
        var dictionaries = application.Resources.MergedDictionaries;
        // Walking the list backwards keeps indexes valid while entries are removed.
        for (var i = dictionaries.Count - 1; i >= 0; i--) {
            if (dictionaries[i].Source?.ToString().Contains("StringResources.") == true) { dictionaries.RemoveAt(i); }
        }
        Load("en-US");
        // Loading the locale after English lets its keys replace English values in the lookup map,
        // and in resource lookups the later merged dictionary takes precedence. Keys the locale
        // lacks fall back to English.
        if (locale != "en-US") { Load(locale); }
        RightToLeft = LocalePolicy.IsRightToLeft(locale);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(WindowLoaded));
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(TextLoaded));
        initialized = true;
    }

    private static void Load(string locale) {
        var dictionary = new ResourceDictionary {
            Source = new Uri($"/Resources/StringResources.{locale}.xaml", UriKind.Relative)
        };
        Application.Current.Resources.MergedDictionaries.Add(dictionary);
        foreach (var key in dictionary.Keys) {
            if (key is string name && dictionary[key] is string value) { strings[name] = value; }
        }
    }

    public static string Get(string key) {
        if (!strings.TryGetValue(key, out var value)) {
            // A missing key throws instead of falling back to any text.
            throw new InvalidOperationException("Missing UI resource: " + key);
        }
        return value;
    }

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
    /// <summary>
    /// In right-to-left mode, wraps the value in the Unicode left-to-right embedding and pop
    /// directional marks, so text such as numbers keeps its order.
    /// </summary>
    public static string Ltr(string value) => RightToLeft ? "\u202A" + value + "\u202C" : value;

    private static void WindowLoaded(object sender, RoutedEventArgs e) {
        // Reacts only when the window itself raised Loaded.
        if (sender is not Window window || e.OriginalSource != window) { return; }
        if (window is TrafficStatusWindow) { return; }
        window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/app.ico", UriKind.Absolute));
        window.SetCurrentValue(FrameworkElement.FlowDirectionProperty,
            RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
        // A window at the page size within 0.1 units, and not marked Compact or MainFlow, becomes
        // a page before placement reads that flag.
        if (!BusinessWindowFrame.GetCompact(window) && !BusinessWindowFrame.GetMainFlow(window)
            && Math.Abs(window.Width - BusinessWindowFrame.Width) < 0.1 && Math.Abs(window.Height - BusinessWindowFrame.Height) < 0.1) {
            BusinessWindowFrame.SetPage(window, true);
        }
        DesktopWindowMetrics.Apply(window);
        // Windows that size to their height get a scroller capped at the work area height minus
        // 64, but never below 160, so tall content scrolls instead of running off screen.
        if (window.SizeToContent == SizeToContent.Height
            && !BusinessWindowFrame.GetCompact(window) && window.Content is not ScrollViewer) {
            var content = window.Content;
            window.Content = null;
            window.Content = new ScrollViewer {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = Math.Max(160, SystemParameters.WorkArea.Height - 64)
            };
        }
        Adapt(window);
    }

    private static void Adapt(DependencyObject parent) {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++) {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is TextBlock text) { AdaptText(text); }
            // Entry fields stay left-to-right even when the layout is mirrored.
            if (child is TextBox or PasswordBox) { ((FrameworkElement)child).FlowDirection = FlowDirection.LeftToRight; }
            Adapt(child);
        }
    }

    private static void TextLoaded(object sender, RoutedEventArgs e) {
        if (sender is TextBlock text) { AdaptText(text); }
    }

    private static void AdaptText(TextBlock text) {
        // Text wraps unless trimming was chosen, and when no tooltip was set the tooltip shows the
        // full text.
        if (text.TextTrimming == TextTrimming.None) { text.TextWrapping = TextWrapping.Wrap; }
        if (text.ToolTip == null) { text.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = text }); }
    }
}
