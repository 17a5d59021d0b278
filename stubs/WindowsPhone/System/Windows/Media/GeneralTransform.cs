// Stand-in for GeneralTransform, MatrixTransform and TransformGroup of Silverlight for Windows Phone's
// System.Windows.Media: each transform has its matrix (Value); points are transformed and inverted with real
// math. Nothing is drawn.
using System.Collections.ObjectModel;

namespace System.Windows.Media
{
    public abstract class GeneralTransform : DependencyObject
    {
        /// <summary>The matrix of this transform.</summary>
        internal abstract Matrix Value { get; }

        public GeneralTransform Inverse => new MatrixTransform { Matrix = Value.Invert() };

        public Point Transform(Point point) => Value.Transform(point);
    }

    public sealed class MatrixTransform : Transform
    {
        public Matrix Matrix { get; set; } = Matrix.Identity;

        internal override Matrix Value => Matrix;
    }

    public sealed class TransformCollection : Collection<Transform> { }

    public sealed class TransformGroup : Transform
    {
        public TransformCollection Children { get; } = new TransformCollection();

        internal override Matrix Value
        {
            get
            {
                var m = Matrix.Identity;
                foreach (var t in Children)
                    m = Matrix.Multiply(m, t.Value);
                return m;
            }
        }
    }
}
