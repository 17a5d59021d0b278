/*
 * Reads an MP3 from a file system provider into a flat set of tag and audio fields, and writes
 * edited fields back into the same file. GetMp3File is the only way to create an instance; it
 * opens the file read-only, and WriteId3 later reopens it by the same name and provider for
 * read-write. Both wrap the provider stream in StreamAbstraction so TagLib works on it directly.
 * Both run on a thread-pool task, so callers must await them before reading fields or reusing the
 * file.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PocketFtpServer.Classes.WindowsAudio;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Mp3Handling
{
    /// <summary>
    /// The tags and the audio of an MP3 file of a provider's current folder, read and written through
    /// TagLibSharp. ID3v1 text is read in the first of FileItemEncoding.FileItemEncodings, when there is one.
    /// </summary>
    public class Mp3File
    {
        private readonly string _name;
        private readonly BaseFileSystemProvider _provider;

        /// <summary>
        /// Private, so only GetMp3File builds instances and the name and provider always point at a
        /// file that was read once.
        /// </summary>
        private Mp3File(string name, BaseFileSystemProvider provider)
        {
            _name = name;
            _provider = provider;
        }

        public TagLib.Tag ID3Tag { get; private set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Comment { get; set; }
        public uint Year { get; set; }
        public string Genre { get; set; }
        public int GenreNumber { get; private set; }
        public uint TrackNum { get; private set; }
        public byte[] Picture { get; set; }
        public string PictureURL { get; set; }
        public int BitRate { get; private set; }
        public bool IsVbr { get; private set; }

        public static Task<Mp3File> GetMp3File(string name, BaseFileSystemProvider provider)
        {
            return Task.Run(() =>
            {
                Mp3File mp3 = new Mp3File(name, provider);
                // DefaultStringHandler is static, so this choice applies to every later ID3v1
                // parse in the process, not only this file.
                if (FileItemEncoding.FileItemEncodings != null && FileItemEncoding.FileItemEncodings.Count > 0)
                    TagLib.Id3v1.Tag.DefaultStringHandler = new EncodingHandler(FileItemEncoding.FileItemEncodings[0]);
                // The caller's using blocks own and dispose the stream, because
                // StreamAbstraction.CloseStream does nothing.
                using (Stream stream = provider.OpenFile(name, FileMode.Open, FileAccess.Read))
                using (TagLib.File file = open(name, stream))
                {
                    TagLib.Tag tag = file.Tag;
                    mp3.ID3Tag = tag;
                    mp3.Title = tag.Title;
                    mp3.Artist = tag.FirstPerformer;
                    mp3.Album = tag.Album;
                    mp3.Comment = tag.Comment;
                    mp3.Year = tag.Year;
                    mp3.Genre = tag.FirstGenre;
                    byte index = TagLib.Genres.AudioToIndex(tag.FirstGenre);
                    // AudioToIndex gives 255 for a genre not in the standard list, which becomes
                    // -1 here; any other index, such as 17, is kept as is.
                    mp3.GenreNumber = index == 255 ? -1 : index;
                    mp3.TrackNum = tag.Track;
                    mp3.Picture = tag.Pictures.Length > 0 ? tag.Pictures[0].Data.Data : null;
                    mp3.BitRate = file.Properties.AudioBitrate;
                    // Codecs can hold several codec entries; only the first MPEG audio header
                    // decides whether the file counts as VBR.
                    TagLib.Mpeg.AudioHeader header = file.Properties.Codecs.OfType<TagLib.Mpeg.AudioHeader>().FirstOrDefault();
                    mp3.IsVbr = header.XingHeader.Present || header.VBRIHeader.Present;
                }
                return mp3;
            });
        }

        /// <summary>
        /// Writes title, artist, album, comment, year and picture (none when Picture is null) into the file's tags.
        /// </summary>
        public Task WriteId3()
        {
            return Task.Run(() =>
            {
                // ReadWrite access is needed because Save writes through the same stream that was
                // just read.
                using (Stream stream = _provider.OpenFile(_name, FileMode.Open, FileAccess.ReadWrite))
                using (TagLib.File file = open(_name, stream))
                {
                    file.Tag.Title = Title;
                    // Replaces the whole performer list with one entry, so extra performers from
                    // the file are dropped.
                    file.Tag.Performers = new string[] { Artist };
                    file.Tag.Album = Album;
                    file.Tag.Comment = Comment;
                    file.Tag.Year = Year;
                    // An empty array clears every picture in the file rather than leaving the old
                    // ones.
                    file.Tag.Pictures = Picture != null ? new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(Picture)) } : new TagLib.IPicture[0];
                    file.Save();
                }
            });
        }

        private static TagLib.File open(string name, Stream stream)
        {
            // Passing "audio/mpeg" makes TagLib treat the stream as MPEG whatever the name's
            // extension; Average reads the audio properties that BitRate and IsVbr use.
            return TagLib.File.Create(new StreamAbstraction(name, stream), "audio/mpeg", TagLib.ReadStyle.Average);
        }

        /// <summary>
        /// Read and write share one stream, so TagLib reads and writes at the stream's current
        /// positions in the same underlying file.
        /// </summary>
        private class StreamAbstraction : TagLib.File.IFileAbstraction
        {
            private readonly Stream _stream;

            public StreamAbstraction(string name, Stream stream)
            {
                Name = name;
                _stream = stream;
            }

            public string Name { get; private set; }
            public Stream ReadStream { get { return _stream; } }
            public Stream WriteStream { get { return _stream; } }
            public void CloseStream(Stream stream) { }
        }

        private class EncodingHandler : TagLib.Id3v1.StringHandler
        {
            private readonly System.Text.Encoding _encoding;

            public EncodingHandler(FileItemEncoding encoding)
            {
                _encoding = encoding.Encoding;
            }

            public override string Parse(TagLib.ByteVector data)
            {
                // Fixed-length ID3v1 fields are padded, so trailing and leading NULs and spaces
                // are stripped after decoding.
                return _encoding.GetString(data.Data).Trim('\0', ' ');
            }

            public override TagLib.ByteVector Render(string text)
            {
                return new TagLib.ByteVector(_encoding.GetBytes(text));
            }
        }
    }
}
