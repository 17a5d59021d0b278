// Stand-in for the geometry of Silverlight for Windows Phone's System.Windows.Media (Geometry,
// RectangleGeometry, PathGeometry with its figures and line segments): they hold the shapes the code builds
// for paths and clips. Nothing is drawn.
using System.Collections.ObjectModel;

namespace System.Windows.Media
{
    public enum FillRule { EvenOdd, Nonzero }

    public abstract class Geometry : DependencyObject
    {
        public Transform Transform { get; set; }
    }

    public sealed class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public sealed class PathGeometry : Geometry
    {
        public FillRule FillRule { get; set; }
        public PathFigureCollection Figures { get; set; } = new PathFigureCollection();
    }

    public sealed class PathFigureCollection : Collection<PathFigure> { }

    public sealed class PathFigure : DependencyObject
    {
        public Point StartPoint { get; set; }
        public bool IsClosed { get; set; }
        public PathSegmentCollection Segments { get; set; } = new PathSegmentCollection();
    }

    public sealed class PathSegmentCollection : Collection<PathSegment> { }

    public abstract class PathSegment : DependencyObject { }

    public sealed class LineSegment : PathSegment
    {
        public Point Point { get; set; }
    }
}
