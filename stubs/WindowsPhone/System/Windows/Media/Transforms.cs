// Stand-in for the transforms and projections of Silverlight for Windows Phone's System.Windows.Media:
// they hold the values the XAML and the code set (nothing is drawn).
namespace System.Windows.Media
{
    /// <summary>
    /// Each transform only yields its matrix through Value, used by GeneralTransform's Transform
    /// and Inverse; unlike Silverlight, no element is drawn or moved.
    /// </summary>
    public abstract class Transform : GeneralTransform { }

    public sealed class RotateTransform : Transform
    {
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        internal override Matrix Value => Rotation(Angle, CenterX, CenterY);

        internal static Matrix Rotation(double angle, double cx, double cy)
        {
            double r = angle * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            return new Matrix(c, s, -s, c, cx - cx * c + cy * s, cy - cx * s - cy * c);
        }
    }

    public sealed class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        internal override Matrix Value => new Matrix(ScaleX, 0, 0, ScaleY, CenterX - ScaleX * CenterX, CenterY - ScaleY * CenterY);
    }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }

        internal override Matrix Value => new Matrix(1, 0, 0, 1, X, Y);
    }

    /// <summary>
    /// Silverlight's CompositeTransform also has SkewX and SkewY, applied between scale and
    /// rotation; this stub has no skew.
    /// </summary>
    public sealed class CompositeTransform : Transform
    {
        public double Rotation { get; set; }
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        // Scale, then rotate, about the centre; then translate.
        internal override Matrix Value => Matrix.Multiply(Matrix.Multiply(
            new Matrix(ScaleX, 0, 0, ScaleY, CenterX - ScaleX * CenterX, CenterY - ScaleY * CenterY),
            RotateTransform.Rotation(Rotation, CenterX, CenterY)), new Matrix(1, 0, 0, 1, TranslateX, TranslateY));
    }

    public abstract class Projection : DependencyObject { }

    public sealed class PlaneProjection : Projection
    {
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
    }
}
