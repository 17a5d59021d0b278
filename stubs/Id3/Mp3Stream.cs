// Stand-in for ID3.NET's Id3.Mp3Stream, Mp3Permissions, Id3TagFamily and WriteConflictAction: reads and writes the
// ID3 tags of an MP3 stream through TagLibSharp.
using System;
using System.IO;
using System.Linq;
using TagLib;

namespace Id3
{
    public enum Mp3Permissions { Read, Write, ReadWrite }

    public enum Id3TagFamily { Version2x, Version1x }

    public enum WriteConflictAction { NoAction, Replace, Append }

    public class Mp3Stream : IDisposable
    {
        private readonly TagLib.File _file;

        public Mp3Stream(Stream stream, Mp3Permissions permissions)
        {
            _file = new TagLib.Mpeg.AudioFile(new StreamAbstraction(stream), ReadStyle.None);
        }

        public bool HasTags
        {
            get { return (_file.TagTypesOnDisk & (TagTypes.Id3v1 | TagTypes.Id3v2)) != 0; }
        }

        public Id3Tag GetTag(Id3TagFamily family)
        {
            if (family == Id3TagFamily.Version2x)
            {
                var v2 = _file.GetTag(TagTypes.Id3v2, false) as TagLib.Id3v2.Tag;
                if (v2 == null || (_file.TagTypesOnDisk & TagTypes.Id3v2) == 0)
                    return null;
                var tag = Read(v2, 2, v2.Version);
                var genre = TagLib.Id3v2.TextInformationFrame.Get(v2, "TCON", false);
                tag.Genre.Value = genre == null ? null : string.Join("/", genre.Text);
                return tag;
            }
            var v1 = _file.GetTag(TagTypes.Id3v1, false);
            if (v1 == null || (_file.TagTypesOnDisk & TagTypes.Id3v1) == 0)
                return null;
            return Read(v1, 1, 1);
        }

        private static Id3Tag Read(Tag source, int major, int minor)
        {
            var tag = new Id3Tag { MajorVersion = major, MinorVersion = minor };
            tag.Title.Value = source.Title;
            tag.Band.Value = source.AlbumArtists.FirstOrDefault();
            foreach (var artist in source.Performers)
                tag.Artists.Value.Add(artist);
            tag.Album.Value = source.Album;
            tag.Year.Value = source.Year == 0 ? (int?)null : (int)source.Year;
            tag.Genre.Value = source.FirstGenre;
            tag.Track.Value = (int)source.Track;
            foreach (var picture in source.Pictures)
                tag.Pictures.Add(new PictureFrame(picture.Data.Data));
            return tag;
        }

        public bool WriteTag(Id3Tag tag, int majorVersion, int minorVersion, WriteConflictAction conflictAction)
        {
            if (conflictAction == WriteConflictAction.NoAction && (_file.TagTypesOnDisk & TagTypes.Id3v2) != 0)
                return false;
            if (conflictAction == WriteConflictAction.Replace)
                _file.RemoveTags(TagTypes.Id3v2);
            // majorVersion is ignored: the tag is always written as ID3v2, with minorVersion as
            // its version byte. ID3.NET writes an ID3v1 tag when asked for version 1.
            var v2 = (TagLib.Id3v2.Tag)_file.GetTag(TagTypes.Id3v2, true);
            v2.Version = (byte)minorVersion;
            v2.Title = tag.Title.Value;
            v2.AlbumArtists = tag.Band.Value == null ? new string[0] : new[] { tag.Band.Value };
            v2.Performers = tag.Artists.Value.ToArray();
            v2.Album = tag.Album.Value;
            v2.Year = tag.Year.Value.HasValue ? (uint)tag.Year.Value.Value : 0;
            if (tag.Genre.Value != null)
                v2.SetTextFrame("TCON", tag.Genre.Value);
            v2.Track = (uint)Math.Max(0, tag.Track.Value);
            v2.Pictures = tag.Pictures.Select(p => (IPicture)new Picture(new ByteVector(p.Data))).ToArray();
            // TagLib made the tags the file lacked (ID3v1, APE) from the old values: only those it had and ID3v2 are written.
            _file.RemoveTags(TagTypes.AllTags & ~(_file.TagTypesOnDisk | TagTypes.Id3v2));
            _file.Save();
            return true;
        }

        public void Dispose()
        {
            _file.Dispose();
        }

        /// <summary>TagLib's view of the caller's stream; the caller keeps and closes it.</summary>
        private class StreamAbstraction : TagLib.File.IFileAbstraction
        {
            private readonly Stream _stream;
            public StreamAbstraction(Stream stream) { _stream = stream; }
            public string Name { get { return "stream.mp3"; } }
            public Stream ReadStream { get { return _stream; } }
            public Stream WriteStream { get { return _stream; } }
            public void CloseStream(Stream stream) { }
        }
    }
}
