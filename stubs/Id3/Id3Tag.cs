// Stand-in for ID3.NET's Id3.Id3Tag and its frames: the values of one tag, as Mp3Stream reads and writes them.
using System.Collections.Generic;
using System.IO;

namespace Id3
{
    /// <summary>
    /// Holds one tag's values in frames; ConvertTo makes a shallow copy that changes only the
    /// version numbers, so both tags share their frame and picture objects.
    /// </summary>
    public class Id3Tag
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public Id3Frame<string> Title { get; } = new Id3Frame<string>();
        public Id3Frame<string> Band { get; } = new Id3Frame<string>();
        public Id3Frame<IList<string>> Artists { get; } = new Id3Frame<IList<string>> { Value = new List<string>() };
        public Id3Frame<string> Album { get; } = new Id3Frame<string>();
        public Id3Frame<int?> Year { get; } = new Id3Frame<int?>();
        public Id3Frame<string> Genre { get; } = new Id3Frame<string>();
        public Id3Frame<int> Track { get; } = new Id3Frame<int>();
        public List<PictureFrame> Pictures { get; } = new List<PictureFrame>();

        /// <summary>The same values as a tag of the given version.</summary>
        public Id3Tag ConvertTo(int majorVersion, int minorVersion)
        {
            var tag = (Id3Tag)MemberwiseClone();
            tag.MajorVersion = majorVersion;
            tag.MinorVersion = minorVersion;
            return tag;
        }
    }

    public class Id3Frame<T>
    {
        public T Value { get; set; }

        public static implicit operator T(Id3Frame<T> frame)
        {
            return frame.Value;
        }
    }

    public class PictureFrame
    {
        public PictureFrame(byte[] data) { Data = data; }
        public byte[] Data { get; private set; }

        public void SaveImage(Stream stream)
        {
            stream.Write(Data, 0, Data.Length);
        }
    }
}
