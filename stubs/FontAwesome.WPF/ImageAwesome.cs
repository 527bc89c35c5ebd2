// Stand-in for the FontAwesome.WPF package (not served by NuGet here): an ImageAwesome that
// draws a plain Unicode glyph for each icon the program names, and turns while Spin is set.
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>
    /// Lists only the icons named here; the FontAwesome.WPF package's enum holds the whole
    /// FontAwesome icon set.
    /// </summary>
    public enum FontAwesomeIcon
    {
        None, Android, Apple, Ban, Bars, ChevronDown, Clipboard, Close, Cog, Comment, Comments, Copy,
        CreditCard, Desktop, History, Link, Lock, Paperclip, Pencil, QrCode, Refresh, Share, Spinner, Star, User
    }

    public class ImageAwesome : FrameworkElement
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new FrameworkPropertyMetadata(FontAwesomeIcon.None, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(ImageAwesome),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(nameof(Spin), typeof(bool), typeof(ImageAwesome),
            new PropertyMetadata(false, (d, e) => ((ImageAwesome)d).UpdateSpin()));

        public FontAwesomeIcon Icon { get => (FontAwesomeIcon)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        public bool Spin { get => (bool)GetValue(SpinProperty); set => SetValue(SpinProperty, value); }

        public ImageAwesome()
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            IsVisibleChanged += (s, e) => UpdateSpin();
        }

        /// <summary>
        /// Each icon is drawn as a Segoe UI Symbol character, unlike FontAwesome.WPF, which draws
        /// the icon's glyph from the FontAwesome font.
        /// </summary>
        private static string Glyph(FontAwesomeIcon icon) => icon switch
        {
            FontAwesomeIcon.Android => "\u2699", FontAwesomeIcon.Apple => "\u25CF", FontAwesomeIcon.Ban => "\u2298",
            FontAwesomeIcon.Bars => "\u2630", FontAwesomeIcon.ChevronDown => "\u2304", FontAwesomeIcon.Clipboard => "\u2398",
            FontAwesomeIcon.Close => "\u2715", FontAwesomeIcon.Cog => "\u2699", FontAwesomeIcon.Comment => "\u25AD",
            FontAwesomeIcon.Comments => "\u25AD", FontAwesomeIcon.Copy => "\u2750", FontAwesomeIcon.CreditCard => "\u25AD",
            FontAwesomeIcon.Desktop => "\u25A3", FontAwesomeIcon.History => "\u21BA", FontAwesomeIcon.Link => "\u221E",
            FontAwesomeIcon.Lock => "\u25A3", FontAwesomeIcon.Paperclip => "\u2225", FontAwesomeIcon.Pencil => "\u270E",
            FontAwesomeIcon.QrCode => "\u25A6", FontAwesomeIcon.Refresh => "\u21BB", FontAwesomeIcon.Share => "\u2197",
            FontAwesomeIcon.Spinner => "\u25CC", FontAwesomeIcon.Star => "\u2605", FontAwesomeIcon.User => "\u263A",
            _ => ""
        };

        protected override Size MeasureOverride(Size available) => new Size(
            double.IsInfinity(available.Width) ? 16 : available.Width, double.IsInfinity(available.Height) ? 16 : available.Height);

        protected override void OnRender(DrawingContext dc)
        {
            double size = System.Math.Min(ActualWidth, ActualHeight);
            if (size <= 0) return;
            var text = new FormattedText(Glyph(Icon), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Symbol"), size, Foreground, 1.0);
            dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }

        private void UpdateSpin()
        {
            var rotate = RenderTransform as RotateTransform;
            if (rotate == null) RenderTransform = rotate = new RotateTransform();
            if (Spin && IsVisible)
                rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(System.TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
            else
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
