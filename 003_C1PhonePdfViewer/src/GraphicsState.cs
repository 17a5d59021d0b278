using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// The graphics state of a content stream: where elements go (a clip nests a new canvas), the
    /// current transformation matrix, the path being built (page points, NaN between sub-paths),
    /// colours and line style.
    /// </summary>
    internal class GraphicsState
    {
        public GraphicsState()
        {
            Matrix = Matrix.Identity;
            Path = new List<Point>();
            Fill = new SolidColorBrush(Colors.Black);
            Stroke = new SolidColorBrush(Colors.Black);
            FillColorSpace = ColorSpace.Gray;
            StrokeColorSpace = ColorSpace.Gray;
            StrokeThickness = 1;
            StrokeMiterLimit = 10;
            StrokeDashArray = new DoubleCollection();
        }

        public Canvas Canvas { get; set; }

        public Matrix Matrix { get; set; }

        public List<Point> Path { get; set; }

        public SolidColorBrush Fill { get; set; }

        public SolidColorBrush Stroke { get; set; }

        public ColorSpace FillColorSpace { get; set; }

        public ColorSpace StrokeColorSpace { get; set; }

        public double StrokeThickness { get; set; }

        public double StrokeDashOffset { get; set; }

        public DoubleCollection StrokeDashArray { get; set; }

        public PenLineCap StrokeLineCap { get; set; }

        public PenLineJoin StrokeLineJoin { get; set; }

        public double StrokeMiterLimit { get; set; }

        public GraphicsState Clone()
        {
            var clone = (GraphicsState)MemberwiseClone();
            clone.Path = new List<Point>(Path);
            clone.StrokeDashArray = new DoubleCollection();
            foreach (var d in StrokeDashArray)
            {
                clone.StrokeDashArray.Add(d);
            }
            return clone;
        }

        /// <summary>
        /// The path's figures as geometry in page space.
        /// </summary>
        private PathGeometry BuildGeometry(FillRule rule)
        {
            var geometry = new PathGeometry { FillRule = rule };
            PathFigure figure = null;
            foreach (var point in Path)
            {
                if (double.IsNaN(point.X))
                {
                    figure = null;
                }
                else if (figure == null)
                {
                    figure = new PathFigure { StartPoint = point };
                    geometry.Figures.Add(figure);
                }
                else
                {
                    figure.Segments.Add(new LineSegment { Point = point });
                }
            }
            return geometry;
        }

        /// <summary>
        /// A path element for the current path, stroked with the given colour (null: not stroked).
        /// </summary>
        public Path BuildXamlPath(FillRule rule, string stroke)
        {
            var path = new Path { Data = BuildGeometry(rule) };
            if (stroke != null)
            {
                path.Stroke = Stroke;
            }
            return path;
        }

        /// <summary>
        /// Later elements go into a new canvas clipped to the current path (in the current matrix).
        /// </summary>
        public void SetClippingPath(FillRule rule)
        {
            var geometry = BuildGeometry(rule);
            geometry.Transform = new MatrixTransform { Matrix = Matrix };
            var canvas = new Canvas { Clip = geometry };
            Canvas.Children.Add(canvas);
            Canvas = canvas;
        }

        /// <summary>
        /// Places the element by the current matrix, after its own transform and, if given, a
        /// horizontal scale.
        /// </summary>
        public void ApplyTransforms(UIElement element, double? scaleX = null)
        {
            var own = element.RenderTransform as MatrixTransform;
            Matrix m = own == null ? Matrix.Identity : own.Matrix;
            if (scaleX.HasValue)
            {
                m = Util.AppendMatrix(new Matrix(scaleX.Value, 0, 0, 1, 0, 0), m);
            }
            element.RenderTransform = new MatrixTransform { Matrix = ApplyMatrix(m) };
        }

        public Matrix ApplyMatrix(Matrix m)
        {
            return Util.AppendMatrix(m, Matrix);
        }

        public Rect GetPointsRect(List<Point> points)
        {
            var xs = points.Select(p => p.X).ToList();
            var ys = points.Select(p => p.Y).ToList();
            return new Rect(new Point(xs.Min(), ys.Min()), new Point(xs.Max(), ys.Max()));
        }
    }
}
