// Stand-in for System.Windows.Media.Imaging.Extensions of Windows Phone (SaveJpeg). The stand-in draws
// nothing and has no JPEG encoder, so it refuses, as the phone does when a bitmap cannot be encoded.
using System.IO;

namespace System.Windows.Media.Imaging
{
    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            throw new NotSupportedException("the phone stand-in encodes no pictures");
        }
    }
}
