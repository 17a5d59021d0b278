// Stand-in for Microsoft.Phone.PictureDecoder of Windows Phone 8: decodes a JPEG to a WriteableBitmap no
// larger than the given size (aspect kept). Nothing is drawn: the bitmap takes the picture's scaled size.
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.Phone
{
    public static class PictureDecoder
    {
        public static WriteableBitmap DecodeJpeg(Stream source, int maxPixelWidth, int maxPixelHeight)
        {
            var size = ImageHeader.Read(source);
            if (size == null)
                throw new ArgumentException("Not a JPEG picture.");
            int width = size.Value.Width, height = size.Value.Height;
            double scale = Math.Min(1, Math.Min((double)maxPixelWidth / width, (double)maxPixelHeight / height));
            return new WriteableBitmap(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        }
    }
}
