/*
 * Wraps .NET's ZLibStream as a read-only, forward-only Stream for the FlateDecode filter. Read
 * passes straight to the decompressor, which expects the two-byte zlib header before the deflate
 * data. Seeking, Length, Position and writing all throw NotSupportedException, and Flush does
 * nothing.
 */
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    /// <summary>
    /// Reads the data of a zlib-compressed stream (the work is .NET's ZLibStream).
    /// </summary>
    internal class C1ZStreamReader : Stream
    {
        private readonly ZLibStream _zlib;

        public C1ZStreamReader(Stream baseStream)
        {
            // leaveOpen is not passed, so disposing the zlib stream also disposes the base stream.
            _zlib = new ZLibStream(baseStream, CompressionMode.Decompress);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new System.NotSupportedException(); } }
        public override long Position { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // May return fewer bytes than asked and returns 0 at the end of the data, so callers
            // read until 0.
            return _zlib.Read(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing this reader therefore closes the wrapped base stream as well.
                _zlib.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
