// Stand-in for Windows.Storage.Streams.UnicodeEncoding of Windows Phone 8: the text encoding of a DataWriter.
namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8 = 0,
        Utf16LE = 1,
        Utf16BE = 2
    }
}
