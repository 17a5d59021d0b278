// Stand-in for Windows.Storage.Streams (IBuffer, Buffer, IInputStream, IOutputStream, InputStreamOptions,
// DataReader, DataWriter) of Windows Phone 8: byte buffers and readers/writers over a stream (a writer without
// one writes into a buffer).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    [Flags]
    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
        ReadAhead = 2
    }

    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        public Buffer(uint capacity) : this(new byte[capacity], 0) { }

        internal Buffer(byte[] data, uint length)
        {
            Data = data;
            Length = length;
        }

        internal byte[] Data { get; }
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }

    public interface IInputStream : IDisposable
    {
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        Task<uint> WriteAsync(IBuffer buffer);
        Task<bool> FlushAsync();
    }

    public sealed class DataReader : IDisposable
    {
        IInputStream _input;
        readonly List<byte> _loaded = new List<byte>();

        public DataReader(IInputStream inputStream) { _input = inputStream; }

        public InputStreamOptions InputStreamOptions { get; set; }
        public uint UnconsumedBufferLength => (uint)_loaded.Count;

        /// <summary>Reads up to count bytes (all of them unless Partial), returning how many came.</summary>
        public async Task<uint> LoadAsync(uint count)
        {
            uint total = 0;
            while (total < count)
            {
                var buffer = (Buffer)await _input.ReadAsync(new Buffer(count - total), count - total, InputStreamOptions);
                if (buffer.Length == 0)
                    break;
                for (int i = 0; i < buffer.Length; i++)
                    _loaded.Add(buffer.Data[i]);
                total += buffer.Length;
                if ((InputStreamOptions & InputStreamOptions.Partial) != 0)
                    break;
            }
            return total;
        }

        byte[] Take(uint count)
        {
            if (count > _loaded.Count)
                throw new InvalidOperationException("Not enough data loaded.");
            var bytes = _loaded.GetRange(0, (int)count).ToArray();
            _loaded.RemoveRange(0, (int)count);
            return bytes;
        }

        /// <summary>
        /// Always decodes UTF-8; this DataReader has no UnicodeEncoding property, so UTF-16 data
        /// cannot be read as the platform allows.
        /// </summary>
        public string ReadString(uint codeUnitCount) => Encoding.UTF8.GetString(Take(codeUnitCount));
        public byte ReadByte() => Take(1)[0];
        public void ReadBytes(byte[] value) => Take((uint)value.Length).CopyTo(value, 0);

        public IInputStream DetachStream()
        {
            var input = _input;
            _input = null;
            return input;
        }

        public void Dispose() { _input?.Dispose(); }
    }

    public sealed class DataWriter : IDisposable
    {
        IOutputStream _output;
        readonly List<byte> _pending = new List<byte>();

        public DataWriter(IOutputStream outputStream) { _output = outputStream; }

        /// <summary>A writer into a buffer of its own, taken with DetachBuffer.</summary>
        public DataWriter() { }

        public uint UnstoredBufferLength => (uint)_pending.Count;

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public void WriteBuffer(IBuffer buffer)
        {
            var source = (Buffer)buffer;
            for (int i = 0; i < source.Length; i++)
                _pending.Add(source.Data[i]);
        }

        public void WriteBytes(byte[] value) => _pending.AddRange(value);
        public void WriteByte(byte value) => _pending.Add(value);

        public uint WriteString(string value)
        {
            var bytes = (UnicodeEncoding == UnicodeEncoding.Utf16LE ? Encoding.Unicode : UnicodeEncoding == UnicodeEncoding.Utf16BE ? Encoding.BigEndianUnicode : Encoding.UTF8).GetBytes(value);
            _pending.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public async Task<uint> StoreAsync()
        {
            var bytes = _pending.ToArray();
            _pending.Clear();
            return await _output.WriteAsync(new Buffer(bytes, (uint)bytes.Length));
        }

        public Task<bool> FlushAsync() => _output.FlushAsync();

        public IBuffer DetachBuffer()
        {
            var bytes = _pending.ToArray();
            _pending.Clear();
            return new Buffer(bytes, (uint)bytes.Length);
        }

        public IOutputStream DetachStream()
        {
            var output = _output;
            _output = null;
            return output;
        }

        public void Dispose() { _output?.Dispose(); }
    }
}
