// Stand-in for System.Windows.Media of Silverlight for Windows Phone: Color (ARGB, named colours, #hex),
// Colors, Brush, SolidColorBrush, FontFamily, ImageSource. Nothing is drawn.
using System.Globalization;
using System.Reflection;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        /// <summary>"#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB" or a name of <see cref="Colors"/>.</summary>
        public static Color Parse(string s)
        {
            s = s.Trim();
            if (!s.StartsWith("#"))
            {
                var p = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (p == null)
                    throw new FormatException("Unknown colour " + s);
                return (Color)p.GetValue(null);
            }
            string h = s.Substring(1);
            if (h.Length <= 4)
            {
                var full = "";
                foreach (char c in h)
                    full += new string(c, 2);
                h = full;
            }
            if (h.Length == 6)
                h = "FF" + h;
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public static bool operator ==(Color a, Color b) => a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public sealed class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color Blue => Color.FromArgb(255, 0, 0, 255);
        public static Color Brown => Color.FromArgb(255, 165, 42, 42);
        public static Color Cyan => Color.FromArgb(255, 0, 255, 255);
        public static Color DarkGray => Color.FromArgb(255, 169, 169, 169);
        public static Color Gray => Color.FromArgb(255, 128, 128, 128);
        public static Color Green => Color.FromArgb(255, 0, 128, 0);
        public static Color LightGray => Color.FromArgb(255, 211, 211, 211);
        public static Color Magenta => Color.FromArgb(255, 255, 0, 255);
        public static Color Orange => Color.FromArgb(255, 255, 165, 0);
        public static Color Purple => Color.FromArgb(255, 128, 0, 128);
        public static Color Red => Color.FromArgb(255, 255, 0, 0);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Yellow => Color.FromArgb(255, 255, 255, 0);
    }

    public class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1;

        public static Brush Parse(string s) => new SolidColorBrush(Color.Parse(s));
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }

        public Color Color { get; set; }

        public override string ToString() => Color.ToString();
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }

        public string Source { get; }

        public override string ToString() => Source;
    }

    public abstract class ImageSource : DependencyObject { }

    public abstract class CacheMode : DependencyObject
    {
        /// <summary>
        /// The text is ignored here, so any value, even one that names no cache mode, gives a new
        /// BitmapCache, while Silverlight accepts only "BitmapCache" as the text of a CacheMode.
        /// </summary>
        public static CacheMode Parse(string s) => new BitmapCache();
    }

    public sealed class BitmapCache : CacheMode { }
}
