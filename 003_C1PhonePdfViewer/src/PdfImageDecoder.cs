/*
 * Turns image XObjects and soft masks into bitmaps for display. GetImage hands JPEG data to a
 * BitmapImage as it is; everything else goes through Decode. Decode reads packed samples row by
 * row, scales each to 0..1 and writes one opaque ARGB pixel per set of samples, or only alpha for
 * a mask. The component count comes from the image's color space, looked up first among the page's
 * named color spaces. GetImage turns any failure into null, while GetImageMask lets exceptions
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Builds bitmaps from image XObjects: JPEG (DCT) data is handed to a BitmapImage, other samples
    /// (1 or 8 bits, gray, RGB or CMYK) are turned into ARGB pixels.
    /// </summary>
    internal static class PdfImageDecoder
    {
        /// <summary>
        /// Shown for an image that can't be decoded: one light gray pixel.
        /// </summary>
        public static readonly ImageSource ImageNotAvailable = Filled(1, 1, unchecked((int)0xFFD3D3D3));

        public static ImageSource GetImage(Dictionary<string, object> colorSpaces, PdfObject image)
        {
            try
            {
                var data = image.GetStreamData();
                if (data == null)
                {
                    return null;
                }
                var filter = PdfObject.Dereference(image.GetValue("/Filter"));
                // /Filter may be one name or an array; either way it is tested as a list.
                var filters = filter as List<object> ?? new List<object> { filter };
                // An inline image has lost its /Filter entry; JPEG data is known by its start.
                if (filters.Contains("/DCTDecode") || filters.Contains("/DCT") || (image.ID < 0 && data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8))
                {
                    var bitmap = new BitmapImage();
                    bitmap.SetSource(new MemoryStream(data));
                    return bitmap;
                }
                // Inline images use the short key /CS, so both keys are tried.
                int components = Components(colorSpaces, PdfObject.Dereference(image.GetValue(PdfObject.title_ColorSpace) ?? image.GetValue("/CS")));
                // Filters other than DCT were already undone by GetStreamData.
                return Decode(image, data, components, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A soft mask as alpha over black.
        /// </summary>
        public static ImageSource GetImageMask(PdfObject mask)
        {
            var data = mask.GetStreamData();
            // Always read as one component with no color space lookup.
            return data == null ? null : Decode(mask, data, 1, true);
        }

        private static int Components(Dictionary<string, object> colorSpaces, object cs)
        {
            object named;
            // A name not found among the page's color spaces is used as it stands, for example
            // /DeviceRGB.
            if (cs is string && colorSpaces != null && colorSpaces.TryGetValue((string)cs, out named))
            {
                cs = PdfObject.Dereference(named);
            }
            var list = cs as List<object>;
            if (list != null && list.Count > 1 && Equals(list[0], PdfObject.title_ColorSpace_ICCBased))
            {
                // For ICCBased, the profile stream's /N gives the count; without /N, 3 is assumed.
                var n = ((PdfObject)list[1]).GetString(PdfObject.title_N);
                return n == null ? 3 : int.Parse(n);
            }
            // An array color space is named by its first item; any name not listed below counts as
            // one component.
            var name = list != null ? list[0] as string : cs as string;
            switch (name)
            {
                case "/DeviceRGB":
                case "/RGB":
                case "/CalRGB":
                case "/Lab":
                    return 3;
                case "/DeviceCMYK":
                case "/CMYK":
                    return 4;
                default:
                    return 1;
            }
        }

        private static WriteableBitmap Decode(PdfObject image, byte[] data, int components, bool asAlpha)
        {
            int width = (int)Util.ParseDouble(PdfObject.Dereference(image.GetValue("/Width") ?? image.GetValue("/W")));
            int height = (int)Util.ParseDouble(PdfObject.Dereference(image.GetValue("/Height") ?? image.GetValue("/H")));
            var bpcValue = PdfObject.Dereference(image.GetValue("/BitsPerComponent") ?? image.GetValue("/BPC"));
            // Without /BitsPerComponent (or /BPC) the depth is 1.
            int bpc = bpcValue == null ? 1 : (int)Util.ParseDouble(bpcValue);
            int rowBits = width * components * bpc;
            // Each row starts on a byte boundary. Example: width 10 with 1 component of 1 bit
            // gives 10 bits, rounded up to 2 bytes per row.
            int rowBytes = (rowBits + 7) / 8;
            var bitmap = new WriteableBitmap(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = new double[components];
                    for (int k = 0; k < components; k++)
                    {
                        // Bit offset of component k of pixel x in row y. Samples are read most
                        // significant bit first, and bits past the end of the data read as 0.
                        long bit = (long)y * rowBytes * 8 + ((long)x * components + k) * bpc;
                        int value = 0;
                        for (int b = 0; b < bpc; b++)
                        {
                            long pos = bit + b;
                            int byteValue = pos / 8 < data.Length ? data[pos / 8] : 0;
                            value = (value << 1) | ((byteValue >> (int)(7 - pos % 8)) & 1);
                        }
                        // Scales each sample to 0..1: with 8 bits, 255 gives 1; with 1 bit, a 1 is
                        // white in gray.
                        c[k] = value / (Math.Pow(2, bpc) - 1);
                    }
                    int argb;
                    if (asAlpha)
                    {
                        // Only alpha is set. Example: a sample of 0.5 gives alpha 127.
                        argb = (int)(c[0] * 255) << 24;
                    }
                    else if (components == 4)
                    {
                        // CMYK to RGB: each channel is its inverse times the inverse of black.
                        // Example: C 0, M 1, Y 0, K 0.5 gives R 127, G 0, B 127.
                        argb = Argb((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3]));
                    }
                    else if (components == 3)
                    {
                        argb = Argb(c[0], c[1], c[2]);
                    }
                    else
                    {
                        argb = Argb(c[0], c[0], c[0]);
                    }
                    bitmap.Pixels[y * width + x] = argb;
                }
            }
            return bitmap;
        }

        private static int Argb(double r, double g, double b)
        {
            // Always fully opaque, and each channel is truncated. Example: (1, 0.5, 0) gives
            // 0xFFFF7F00.
            return unchecked((int)0xFF000000) | ((int)(r * 255) << 16) | ((int)(g * 255) << 8) | (int)(b * 255);
        }

        private static WriteableBitmap Filled(int width, int height, int argb)
        {
            var bitmap = new WriteableBitmap(width, height);
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                bitmap.Pixels[i] = argb;
            }
            return bitmap;
        }
    }
}
