// Stand-in for System.IO.WindowsRuntimeStreamExtensions of Windows Phone 8: a .NET stream seen as a
// Windows Runtime input stream (AsInputStream), and such a stream seen as a .NET stream again (AsStreamForRead).
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IInputStream AsInputStream(this Stream stream)
        {
            return new InputStream(stream);
        }

        /// <summary>The .NET stream an input stream was made from.</summary>
        public static Stream AsStreamForRead(this IInputStream stream)
        {
            if (stream is global::Windows.Storage.Streams.RandomAccessStream file)
                return file.Stream;
            var input = stream as InputStream;
            if (input == null)
                throw new NotSupportedException("Only streams made by AsInputStream can be read as .NET streams here.");
            return input.Stream;
        }

        sealed class InputStream : IInputStream
        {
            public InputStream(Stream stream) { Stream = stream; }

            public Stream Stream { get; }

            public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
            {
                var target = (global::Windows.Storage.Streams.Buffer)buffer;
                target.Length = (uint)await Stream.ReadAsync(target.Data, 0, (int)Math.Min(count, target.Capacity));
                return target;
            }

            public void Dispose() { Stream.Dispose(); }
        }
    }
}
