/*
 * Static builders for the WPF pieces the sheets share: frozen brushes, a full-width primary
 * button, a list row with icon and badge, a rounded group box, a modal confirmation and a count
 * badge. Confirm is built from Sheet and Primary. Row reuses Badge, so a new row starts with its
 * badge hidden.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FontAwesome.WPF;

namespace Renmenia.Globals
{
    // The shared parts of the account, sharing and support sheets.
    static class ClientUi
    {
        internal static readonly Brush Blue = Frozen(54, 118, 255);
        internal static readonly Brush Red = Frozen(246, 89, 61);
        internal static readonly Brush Secondary = Frozen(124, 124, 128);

        /// <summary>
        /// Freezing makes a brush read-only, so one shared instance can serve every control and be
        /// used from any thread.
        /// </summary>
        static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush;
        }

        /// <summary>
        /// With no background given the button is blue. Its text is always white, so a caller
        /// passing a light background sets Foreground afterwards, as the cancel buttons do.
        /// </summary>
        internal static Button Primary(string text, Action onClick, Brush background = null)
        {
            var button = new Button { Content = text, MinHeight = 42, Margin = new Thickness(0, 10, 0, 0), FontSize = 15,
                Background = background ?? Blue, Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            button.Click += (s, e) => onClick();
            return button;
        }

        /// <summary>
        /// Returns the sheet unshown; the caller shows it. showClose and compact go to
        /// ModernWindow.Apply; fit lets a page-wide sheet take the height of its body.
        /// </summary>
        internal static Window Sheet(Window owner, string title, UIElement body, bool showClose, bool compact, bool fit, bool topmost)
        {
            var sheet = new Window { Title = title, Content = body, Topmost = topmost, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // WPF refuses an owner that has never been shown.
            if (owner != null && owner.IsVisible) sheet.Owner = owner;
            else sheet.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Fit runs after ModernWindow.Apply so that its Height and SizeToContent are the last
            // ones set.
            ModernWindow.Apply(sheet, showClose, compact);
            // A NaN Height clears any fixed height so SizeToContent.Height can size the window;
            // compact sheets keep theirs.
            if (fit && !compact) { sheet.Height = double.NaN; sheet.SizeToContent = SizeToContent.Height; }
            return sheet;
        }

        /// <summary>
        /// The title TextBlock sits directly in the row's Grid (column 1) and is also the button's
        /// Tag, so callers can swap it for their own text. The Border is an empty badge slot.
        /// </summary>
        internal static Button Row(string title, Action onClick, FontAwesomeIcon icon, out TextBlock label, out Border badge)
        {
            // Three columns: the icon (auto), the title (takes the rest) and the badge (auto).
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new ImageAwesome { Icon = icon, Width = 18, Height = 18, Foreground = Blue, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            label = new TextBlock { Text = title, FontSize = 15, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 1); grid.Children.Add(label);
            badge = new Border();
            // A new row's badge starts at count 0, so it stays collapsed until a caller calls
            // Badge(badge, n).
            Badge(badge, 0);
            Grid.SetColumn(badge, 2); grid.Children.Add(badge);
            // HorizontalContentAlignment.Stretch lets the grid fill the button, which keeps the
            // badge at the right edge.
            var button = new Button { Content = grid, Tag = label, Background = Brushes.White, BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 12, 14, 12), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            button.Click += (s, e) => onClick();
            return button;
        }

        internal static UIElement Group(UIElement content)
        {
            return new Border { Child = content, Background = Brushes.White, CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 226, 231)), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(0, 4, 0, 4) };
        }

        /// <summary>
        /// The sheet closes before onConfirm runs; cancel or any other close runs nothing.
        /// </summary>
        internal static void Confirm(Window owner, string title, string message, string confirmText, Func<Task> onConfirm, UIElement extra, bool destructive)
        {
            // sheet is declared before the buttons because their handlers close it; Sheet assigns
            // it before ShowDialog, so it is set by the time a click can happen.
            Window sheet = null;
            var body = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
            body.Children.Add(new TextBlock { Text = message, FontSize = 15, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
            if (extra != null) body.Children.Add(extra);
            // Closing first ends ShowDialog's modal loop; onConfirm then runs inside the click
            // handler.
            body.Children.Add(Primary(confirmText, async () => { sheet.Close(); await onConfirm(); }, destructive ? Red : null));
            var cancel = Primary(UiText.Get("auth_cancel"), () => sheet.Close(), Brushes.White);
            cancel.Foreground = Blue;
            body.Children.Add(cancel);
            sheet = Sheet(owner, title, body, true, false, true, false);
            // Confirm can return while onConfirm is still awaiting, because the handler gives
            // control back at onConfirm's first incomplete await.
            sheet.ShowDialog();
        }

        internal static Border Badge(int count)
        {
            var border = new Border();
            Badge(border, count);
            return border;
        }

        /// <summary>
        /// Hidden at 0; counts over 99 show as 99+.
        /// </summary>
        internal static void Badge(Border border, int count)
        {
            border.MinWidth = 16; border.Height = 16; border.CornerRadius = new CornerRadius(8);
            // Every call sets all properties and replaces the child TextBlock, so calling it again
            // on the same border updates it in place.
            border.Background = new SolidColorBrush(Color.FromRgb(229, 57, 53)); border.IsHitTestVisible = false;
            border.VerticalAlignment = VerticalAlignment.Center;
            // A count of 5 shows "5" and 120 shows "99+"; a count of 0 still gets text, but the
            // border is collapsed.
            border.Child = new TextBlock { Text = count > 99 ? "99+" : count.ToString(), Foreground = Brushes.White, FontSize = 10,
                Margin = new Thickness(4, 0, 4, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Negative counts are collapsed too, since only counts above 0 are visible.
            border.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal static object CloseGlyph()
        {
            // Returns a multiplication sign (U+00D7) to serve as the content of a close button.
            return new TextBlock { Text = "\u00D7", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        }
    }
}
