// Stand-in for System.Windows.Controls.Primitives.ViewportControl of Windows Phone 8: a window of its size
// (no layout: its set Width/Height) over content whose extent is Bounds; SetViewportOrigin moves the window
// and raises ViewportChanged.
namespace System.Windows.Controls
{
    public class ViewportChangedEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Controls.Primitives
{
    public class ViewportControl : ContentControl
    {
        Rect _bounds;
        Point _origin;

        public Rect Bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        public Rect Viewport => new Rect(_origin.X, _origin.Y, ActualWidth, ActualHeight);

        public event EventHandler<ViewportChangedEventArgs> ViewportChanged;

        public void SetViewportOrigin(Point origin)
        {
            _origin = origin;
            ViewportChanged?.Invoke(this, new ViewportChangedEventArgs { OriginalSource = this });
        }
    }
}
