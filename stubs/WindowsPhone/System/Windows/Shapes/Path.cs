// Stand-in for System.Windows.Shapes.Path of Silverlight for Windows Phone: it holds its geometry and pen.
// Nothing is drawn.
using System.Windows.Media;

namespace System.Windows.Shapes
{
    public sealed class Path : Shape
    {
        public Geometry Data { get; set; }
    }
}
