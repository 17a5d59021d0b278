using System.Text;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Text strings of the document (titles, URIs, field values): UTF-16BE after a FE FF mark,
    /// else single bytes.
    /// </summary>
    internal static class PdfEncoding
    {
        public static string GetString(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            }
            return Encoding.Latin1.GetString(data);
        }
    }
}
