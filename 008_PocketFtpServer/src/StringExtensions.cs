/*
 * Adds a string extension that writes the text as UTF-8 into a Windows Runtime IBuffer.
 */
using Windows.Storage.Streams;

namespace PocketFtpServer
{
    public static class StringExtensions
    {
        public static IBuffer ToBuffer(this string str)
        {
            using (var dataWriter = new Windows.Storage.Streams.DataWriter())
            {
                dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dataWriter.WriteString(str);
                // The buffer is detached before the using block disposes the writer.
                return dataWriter.DetachBuffer();
            }
        }
    }
}
