// Stand-in for FontAwesome.WPF, the Font Awesome icons for WPF (NuGet does not serve it): the icon that
// 002_GalriNix names and ImageAwesome.CreateImageSource. It draws the icon's name, not the font's glyph.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        Flag
    }

    public class ImageAwesome
    {
        public static ImageSource CreateImageSource(FontAwesomeIcon icon, Brush foregroundBrush, double emSize = 100)
        {
            var tText = new FormattedText(icon.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), emSize, foregroundBrush, 1.0);
            return new DrawingImage(new GeometryDrawing(foregroundBrush, null, tText.BuildGeometry(new Point())));
        }
    }
}
