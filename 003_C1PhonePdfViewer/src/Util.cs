/*
 * Parses numbers in an invariant way for the PDF code, composes affine matrices and copies
 * streams.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace C1.Phone.PdfViewer
{
    internal static class Util
    {
        public static double ParseDouble(object value)
        {
            // Uses the invariant culture, so "0.5" parses on comma-decimal phones. A null value
            // throws from ToString.
            return double.Parse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static bool TryParseDouble(object value, out double result)
        {
            result = 0;
            // Returns false with result 0 for null or unparsable input.
            return value != null && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// The transform that applies a, then b.
        /// </summary>
        public static Matrix AppendMatrix(Matrix a, Matrix b)
        {
            // Equals a×b for row vectors. For example, a translating by 10 then b scaling by 2
            // gives OffsetX 20.
            return new Matrix(a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
                a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
                a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX, a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);
        }

        public static void CopyTo(Stream source, Stream destination)
        {
            source.CopyTo(destination);
        }
    }
}
