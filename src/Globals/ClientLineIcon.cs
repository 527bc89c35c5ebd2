/*
 * Draws one of several fixed outline icons as a stroked path, picked by the Glyph string and
 * scaled from a 24-by-24 design grid to the element's actual size. Any unmatched Glyph value,
 * including null, falls through to the default outline.
 */
using System.Windows;
using System.Windows.Media;

namespace Renmenia.Globals
{
    public sealed class ClientLineIcon : FrameworkElement
    {
        public string Glyph { get; set; }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            string data;
            // Glyph is compared by exact, case-sensitive string match.
            switch (Glyph)
            {
                case "User": data = "M 12,2 A 10,10 0 1 1 11.99,2 M 16,9 A 4,4 0 1 1 8,9 A 4,4 0 1 1 16,9 M 5,19 C 6,13 18,13 19,19"; break;
                case "ShareAlt": data = "M 6,10 L 6,21 L 21,21 L 21,10 M 13.5,16 L 13.5,2 M 8,7 L 13.5,2 L 19,7"; break;
                case "Download": data = "M 12,2 A 10,10 0 1 1 11.99,2 M 12,6 L 12,17 M 7,12 L 12,17 L 17,12"; break;
                case "Sliders": data = "M 2,5 L 7,5 M 11,5 L 22,5 M 2,12 L 14,12 M 18,12 L 22,12 M 2,19 L 5,19 M 9,19 L 22,19 M 7,2 L 11,2 L 11,8 L 7,8 Z M 14,9 L 18,9 L 18,15 L 14,15 Z M 5,16 L 9,16 L 9,22 L 5,22 Z"; break;
                case "Comment": data = "M 3,3 L 17,3 Q 20,3 20,6 L 20,15 Q 20,18 17,18 L 10,18 L 5,22 L 5,18 Q 2,18 2,15 L 2,6 Q 2,3 3,3 M 7,8 L 16,8 M 7,12 L 14,12"; break;
                case "Bell": data = "M 4,18 C 7,16 6,14 6,9 C 6,1 18,1 18,9 C 18,14 17,16 20,18 Z M 9,21 C 10,23 14,23 15,21"; break;
                default: data = "M 5,2 L 15,2 L 21,8 L 21,22 L 5,22 Z M 15,2 L 15,8 L 21,8 M 8,12 L 17,12 M 8,16 L 17,16"; break;
            }
            // Scaling x and y separately maps the 24-unit coordinates onto ActualWidth and
            // ActualHeight, so a non-square element stretches the icon; the Pop below must pair
            // with this push.
            dc.PushTransform(new ScaleTransform(ActualWidth / 24.0, ActualHeight / 24.0));
            // A null brush leaves the shapes unfilled, so only the round-capped 1.6-unit stroke is
            // drawn, and the transform scales that width too.
            dc.DrawGeometry(null, new Pen(ClientUi.Blue, 1.6)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            }, Geometry.Parse(data));
            dc.Pop();
        }
    }
}
