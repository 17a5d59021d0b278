// Stand-in for System.Windows.Media.Imaging.BitmapImage of Silverlight for Windows Phone: it keeps its
// source (a uri or a stream's bytes) and the picture's size from its header; nothing is drawn.
using System.IO;

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2, IgnoreImageCache = 8, BackgroundCreation = 16 }

    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        public virtual void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
            var size = ImageHeader.Read(new MemoryStream(Bytes));
            if (size != null)
            {
                PixelWidth = size.Value.Width;
                PixelHeight = size.Value.Height;
            }
        }

        /// <summary>The bytes of the stream the image was set from.</summary>
        internal byte[] Bytes { get; private set; }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public Uri UriSource { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; } = BitmapCreateOptions.DelayCreation;
        public int DecodePixelWidth { get; set; }
        public int DecodePixelHeight { get; set; }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        public override string ToString() => UriSource?.OriginalString ?? (PixelWidth > 0 ? PixelWidth + "x" + PixelHeight : "(image)");
    }
}
