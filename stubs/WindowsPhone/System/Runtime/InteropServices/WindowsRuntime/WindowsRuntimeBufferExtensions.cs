// Stand-in for System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions of Windows
// Phone 8: byte arrays seen as WinRT buffers and back.
using global::Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source, (uint)source.Length);

        public static byte[] ToArray(this IBuffer source)
        {
            var buffer = (global::Windows.Storage.Streams.Buffer)source;
            var bytes = new byte[buffer.Length];
            Array.Copy(buffer.Data, bytes, bytes.Length);
            return bytes;
        }
    }
}
