// Stand-in for Windows.Storage.Streams.IRandomAccessStreamWithContentType (what StorageFile.OpenReadAsync
// gives) and System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead, which turns it back into a Stream.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType : IInputStream
    {
    }

    internal sealed class RandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal RandomAccessStream(Stream stream) { Stream = stream; }

        internal Stream Stream { get; }

        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var data = new byte[count];
            int read = await Stream.ReadAsync(data, 0, (int)count);
            return new Windows.Storage.Streams.Buffer(data, (uint)read);
        }

        public void Dispose() { Stream.Dispose(); }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IInputStream stream)
        {
            return ((global::Windows.Storage.Streams.RandomAccessStream)stream).Stream;
        }
    }
}
