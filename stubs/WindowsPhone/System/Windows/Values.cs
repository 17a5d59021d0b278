// Stand-in for the value types and enums of Silverlight for Windows Phone's System.Windows: Thickness,
// CornerRadius, GridLength, Size, Point, Rect (with their real math), Visibility, alignments, orientation.
using System.Globalization;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum TextWrapping { NoWrap, Wrap }
    public enum TextTrimming { None, WordEllipsis }
    public enum FlowDirection { LeftToRight, RightToLeft }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        /// <summary>"1", "1,2" (left/right, top/bottom) or "1,2,3,4", as XAML writes it.</summary>
        public static Thickness Parse(string s)
        {
            var v = Numbers(s);
            return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]);
        }

        internal static double[] Numbers(string s)
        {
            var parts = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var v = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                v[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
            return v;
        }

        public override string ToString() => FormattableString.Invariant($"{Left},{Top},{Right},{Bottom}");
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }

        public CornerRadius(double topLeft, double topRight, double bottomRight, double bottomLeft)
        {
            TopLeft = topLeft;
            TopRight = topRight;
            BottomRight = bottomRight;
            BottomLeft = bottomLeft;
        }

        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }

        public static CornerRadius Parse(string s)
        {
            var v = Thickness.Numbers(s);
            return v.Length == 1 ? new CornerRadius(v[0]) : new CornerRadius(v[0], v[1], v[2], v[3]);
        }
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public bool IsAbsolute => GridUnitType == GridUnitType.Pixel;

        /// <summary>"Auto", "*", "2*" or a number of pixels.</summary>
        public static GridLength Parse(string s)
        {
            s = s.Trim();
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return Auto;
            if (s.EndsWith("*"))
                return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
        }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public static Point Parse(string s)
        {
            var v = Thickness.Numbers(s);
            return new Point(v[0], v[1]);
        }

        public static bool operator ==(Point a, Point b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point a, Point b) => !(a == b);
        public override bool Equals(object o) => o is Point p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode();
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            if (width < 0 || height < 0)
                throw new ArgumentException("Width and height must not be negative.");
            Width = width;
            Height = height;
        }

        public static Size Empty => new Size { Width = double.NegativeInfinity, Height = double.NegativeInfinity };
        /// <summary>
        /// Only the constructor rejects negative values; these setters take any number, whereas
        /// Silverlight's Size throws ArgumentException when a negative width or height is set.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsEmpty => Width < 0;

        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);
        public override bool Equals(object o) => o is Size s && s == this;
        public override int GetHashCode() => Width.GetHashCode() ^ Height.GetHashCode();
        public override string ToString() => FormattableString.Invariant($"{Width},{Height}");
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            if (width < 0 || height < 0)
                throw new ArgumentException("Width and height must not be negative.");
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Rect(Point point1, Point point2)
            : this(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), Math.Abs(point2.X - point1.X), Math.Abs(point2.Y - point1.Y)) { }

        public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height) { }

        public static Rect Empty => new Rect { X = double.PositiveInfinity, Y = double.PositiveInfinity, Width = double.NegativeInfinity, Height = double.NegativeInfinity };
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// As with Size, a negative Width or Height set here is kept without any check, unlike
        /// Silverlight's Rect, which throws ArgumentException for it.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsEmpty => Width < 0;
        public double Left => X;
        public double Top => Y;
        public double Right => IsEmpty ? double.NegativeInfinity : X + Width;
        public double Bottom => IsEmpty ? double.NegativeInfinity : Y + Height;

        public bool Contains(Point p) => !IsEmpty && p.X >= X && p.X <= X + Width && p.Y >= Y && p.Y <= Y + Height;

        public void Intersect(Rect r)
        {
            if (IsEmpty || r.IsEmpty || r.X > Right || r.Right < X || r.Y > Bottom || r.Bottom < Y)
            {
                this = Empty;
                return;
            }
            double left = Math.Max(X, r.X), top = Math.Max(Y, r.Y);
            Width = Math.Min(Right, r.Right) - left;
            Height = Math.Min(Bottom, r.Bottom) - top;
            X = left;
            Y = top;
        }

        public void Union(Rect r)
        {
            if (IsEmpty)
            {
                this = r;
                return;
            }
            if (r.IsEmpty)
                return;
            double left = Math.Min(X, r.X), top = Math.Min(Y, r.Y);
            Width = Math.Max(Right, r.Right) - left;
            Height = Math.Max(Bottom, r.Bottom) - top;
            X = left;
            Y = top;
        }

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Width},{Height}");
    }
}
