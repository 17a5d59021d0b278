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

        public int[] Pixels { get; }

        public override string ToString() => PixelWidth + "x" + PixelHeight;
    }
}
