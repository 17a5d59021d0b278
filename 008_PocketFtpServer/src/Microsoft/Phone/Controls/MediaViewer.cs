using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Shows one item of Items at a time, its image asked from the item (ThumbnailedImage) when it is
    /// displayed; a horizontal swipe moves to the next item (to the left) or the previous one (to the right), a
    /// pinch zooms the image shown (not below its size, up to MaxScale times).
    /// </summary>
    public class MediaViewer : ContentControl
    {
        private ObservableCollection<object> _items;
        private double _swipe;
        private const double MaxScale = 5.0;

        public MediaViewer()
        {
            Content = new Image();
            ManipulationDelta += (s, e) =>
            {
                if (e.PinchManipulation != null)
                    Zoom(e.PinchManipulation.CumulativeScale);
                else
                    _swipe += e.DeltaManipulation.Translation.X;
            };
            ManipulationCompleted += OnSwipeCompleted;
        }

        /// <summary>
        /// The items to show. The first one displayed is chosen by InitiallyDisplayedElement (and
        /// IndexToShow), which the page may set after the items.
        /// </summary>
        public ObservableCollection<object> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                Dispatcher.BeginInvoke(() =>
                {
                    if (_items == null || _items.Count == 0)
                        return;
                    int index = InitiallyDisplayedElement == InitiallyDisplayedElementType.First ? 0
                        : InitiallyDisplayedElement == InitiallyDisplayedElementType.Last ? _items.Count - 1 : IndexToShow;
                    Display(Math.Max(0, Math.Min(_items.Count - 1, index)));
                });
            }
        }

        public int IndexToShow { get; set; }

        public InitiallyDisplayedElementType InitiallyDisplayedElement { get; set; }

        /// <summary>The index of the item shown, -1 before one is.</summary>
        public int DisplayedIndex { get; private set; } = -1;

        public event EventHandler<ItemDisplayedEventArgs> ItemDisplayed;

        private void OnSwipeCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            double swipe = _swipe;
            _swipe = 0;
            if (_items == null || swipe == 0)
                return;
            int index = DisplayedIndex + (swipe < 0 ? 1 : -1);
            if (index >= 0 && index < _items.Count)
                Display(index);
            e.Handled = true;
        }

        private void Zoom(double scale)
        {
            var image = (Image)Content;
            var current = image.RenderTransform as ScaleTransform;
            scale = Math.Max(1, Math.Min(MaxScale, (current == null ? 1 : current.ScaleX) * scale));
            image.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
        }

        private async void Display(int index)
        {
            if (DisplayedIndex >= 0 && DisplayedIndex < _items.Count && DisplayedIndex != index)
                (_items[DisplayedIndex] as ThumbnailedImage)?.StopLoading();
            DisplayedIndex = index;
            var image = (Image)Content;
            image.Source = null;
            image.RenderTransform = null;
            ItemDisplayed?.Invoke(this, new ItemDisplayedEventArgs(index));
            var item = _items[index] as ThumbnailedImage;
            if (item == null)
                return;
            Stream stream = await item.GetImage();
            if (stream == null || DisplayedIndex != index)
                return;
            var bitmap = new BitmapImage();
            bitmap.SetSource(stream);
            image.Source = bitmap;
        }
    }
}
