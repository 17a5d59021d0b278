// Stand-in for System.Windows.Media.Imaging.WriteableBitmap of Silverlight for Windows Phone: a bitmap of
// premultiplied ARGB pixels the code writes. Nothing is drawn.
namespace System.Windows.Media.Imaging
{
    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        /// <summary>
        /// A bitmap of the source's size; the stand-in decodes no picture, so its pixels stay 0.
        /// </summary>
        public WriteableBitmap(BitmapSource source) : this(source.PixelWidth, source.PixelHeight) { }

        public int[] Pixels { get; }

        public override string ToString() => PixelWidth + "x" + PixelHeight;
    }
}
