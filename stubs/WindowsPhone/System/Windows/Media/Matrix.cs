// Stand-in for System.Windows.Media.Matrix of Silverlight for Windows Phone: the 2D affine matrix
// (row vectors: x' = x*M11 + y*M21 + OffsetX, y' = x*M12 + y*M22 + OffsetY). Like Silverlight's, it has no
// multiplication; the transforms below multiply with Multiply.
using System.Globalization;
using System.Linq;

namespace System.Windows.Media
{
    public struct Matrix
    {
        /// <summary>
        /// Equals is not overridden here, so ValueType.Equals compares these raw fields. A default
        /// Matrix therefore does not equal Matrix.Identity in this stub, unlike Silverlight's
        /// Matrix, whose Equals compares the six values.
        /// </summary>
        bool _set;
        double _m11, _m22;

        public Matrix(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
        {
            _set = true;
            _m11 = m11;
            M12 = m12;
            M21 = m21;
            _m22 = m22;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        // A default Matrix is the identity, as in Silverlight.
        public double M11 { get { return _set ? _m11 : 1; } set { Init(); _m11 = value; } }
        public double M12 { get; set; }
        public double M21 { get; set; }
        public double M22 { get { return _set ? _m22 : 1; } set { Init(); _m22 = value; } }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }

        void Init()
        {
            if (!_set)
            {
                _set = true;
                _m11 = _m22 = 1;
            }
        }

        public static Matrix Identity => new Matrix(1, 0, 0, 1, 0, 0);

        public bool IsIdentity => M11 == 1 && M12 == 0 && M21 == 0 && M22 == 1 && OffsetX == 0 && OffsetY == 0;

        public Point Transform(Point p) => new Point(p.X * M11 + p.Y * M21 + OffsetX, p.X * M12 + p.Y * M22 + OffsetY);

        /// <summary>a, then b.</summary>
        internal static Matrix Multiply(Matrix a, Matrix b) => new Matrix(
            a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
            a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
            a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX, a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);

        internal Matrix Invert()
        {
            double det = M11 * M22 - M12 * M21;
            if (det == 0)
                throw new InvalidOperationException("The transform cannot be inverted.");
            return new Matrix(M22 / det, -M12 / det, -M21 / det, M11 / det,
                (M21 * OffsetY - M22 * OffsetX) / det, (M12 * OffsetX - M11 * OffsetY) / det);
        }

        public override string ToString() => IsIdentity ? "Identity" : string.Join(",", new[] { M11, M12, M21, M22, OffsetX, OffsetY }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }
}
