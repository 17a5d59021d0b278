// Stand-in for the gradient and image brushes and the pen/text values of Silverlight for Windows Phone's
// System.Windows.Media (LinearGradientBrush, GradientStop, ImageBrush, DoubleCollection, PenLineCap/Join,
// LineStackingStrategy, FontSource): they hold the values the code sets. Nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media
{
    public enum BrushMappingMode { Absolute, RelativeToBoundingBox }
    public enum PenLineCap { Flat, Square, Round, Triangle }
    public enum PenLineJoin { Miter, Bevel, Round }
    public enum LineStackingStrategy { MaxHeight, BlockLineHeight }

    public sealed class DoubleCollection : List<double> { }

    public sealed class GradientStop : DependencyObject
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    public sealed class GradientStopCollection : Collection<GradientStop> { }

    public abstract class GradientBrush : Brush
    {
        public GradientStopCollection GradientStops { get; set; } = new GradientStopCollection();
        public BrushMappingMode MappingMode { get; set; } = BrushMappingMode.RelativeToBoundingBox;
    }

    public sealed class LinearGradientBrush : GradientBrush
    {
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; } = new Point(1, 1);
    }

    public abstract class TileBrush : Brush
    {
        public Stretch Stretch { get; set; } = Stretch.Fill;
    }

    public sealed class ImageBrush : TileBrush
    {
        public ImageSource ImageSource { get; set; }
    }

    public class FontSource
    {
        public FontSource(Stream stream) { }
    }
}
