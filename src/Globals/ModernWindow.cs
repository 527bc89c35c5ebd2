/*
 * Turns an existing dialog window into a borderless, rounded, shadowed card with a centered title
 * bar that drags the window and an optional close button. The window's original content is moved
 * into the card's second row and given the UI language's text direction. Compact mode fixes the
 * width at 404 and sizes the height to the content, up to 480.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;

namespace Renmenia.Globals
{
    // Gives permission dialogs the same modern frame as the launcher.
    static class ModernWindow
    {
        /// <summary>
        /// AllowsTransparency can be set only before a window is shown, so this must run before
        /// Show and after the content is assigned.
        /// </summary>
        internal static void Apply(Window window, bool showClose = true, bool compact = false)
        {
            if (compact)
            {
                BusinessWindowFrame.SetCompact(window, true);
                window.Width = 404; window.MinWidth = 0;
                window.MinHeight = 0; window.MaxHeight = 480;
                // A NaN height lets SizeToContent decide the height within the 480 limit.
                window.Height = double.NaN;
                window.SizeToContent = SizeToContent.Height;
            }
            else BusinessWindowFrame.Apply(window);
            // The content is detached first because an element can have only one logical parent;
            // it is added back in row 1.
            var content = window.Content as UIElement; window.Content = null;
            window.WindowStyle = WindowStyle.None; window.AllowsTransparency = true;
            window.Background = Brushes.Transparent;
            window.Foreground = new SolidColorBrush(Color.FromRgb(28, 28, 30));
            window.FontFamily = SystemFonts.MessageFontFamily; window.FontSize = SystemFonts.MessageFontSize;
            window.ShowInTaskbar = false;
            // The surface stays left-to-right so the title and close button keep their places;
            // only the content gets right-to-left.
            var surface = new Grid { FlowDirection = FlowDirection.LeftToRight };
            surface.SizeChanged += (s, e) => {
                // The clip is rebuilt on every resize so children cannot paint past the rounded
                // corners inside the 16-radius border.
                surface.Clip = new RectangleGeometry(new Rect(0, 0, surface.ActualWidth, surface.ActualHeight),
                15, 15); };
            surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(BusinessWindowFrame.HeaderHeight) });
            surface.RowDefinitions.Add(new RowDefinition { Height = compact ? GridLength.Auto
                : new GridLength(1, GridUnitType.Star) });
            var title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(52, 0, 52, 0) };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = window });
            title.Foreground = new SolidColorBrush(Color.FromRgb(28, 28, 30));
            var chrome = new Grid { Background = new SolidColorBrush(Color.FromRgb(242, 242, 247)), FlowDirection = FlowDirection.LeftToRight };
            chrome.Children.Add(title);
            chrome.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
            var close = new Button { Content = ClientUi.CloseGlyph(), Width = 32, Height = 32,
                FontSize = 21, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
                ToolTip = UiText.Get("btn_close") };
            // TryFindResource returns null when the style is missing, and the button then keeps
            // its default look.
            close.Style = Application.Current.TryFindResource("CaptionClose") as Style;
            close.Foreground = new SolidColorBrush(Color.FromRgb(124, 124, 128));
            close.Click += (s, e) => window.Close();
            if (showClose) chrome.Children.Add(close);
            surface.Children.Add(chrome);
            if (content != null)
            {
                // SetCurrentValue changes the direction without replacing a binding on
                // FlowDirection.
                content.SetCurrentValue(FrameworkElement.FlowDirectionProperty,
                    UiText.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
                Grid.SetRow(content, 1); surface.Children.Add(content);
            }
            // The 11-pixel margin leaves room inside the transparent window for the drop shadow to
            // show.
            window.Content = new Border { Child = surface, Margin = new Thickness(11), Background = Brushes.White,
                CornerRadius = new CornerRadius(16), BorderBrush = new SolidColorBrush(Color.FromRgb(224, 226, 231)), BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 2, Opacity = .16 } };
        }
    }
}
