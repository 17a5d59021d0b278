/*
 * Reads the ASF header from the reader's current position and walks its child objects, keeping
 * title, author and album. It jumps to each object's end by its declared size, so unknown objects
 * are skipped, and the stream must therefore support seeking. A file that does not start with the
 * header GUID throws InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace PocketFtpServer.Classes.WMA
{
    /// <summary>
    /// The tags of a WMA (ASF) file: title and author from the Content Description object, the album from
    /// the Extended Content Description object (WM/AlbumTitle). The reader must stand at the file's start.
    /// </summary>
    public class WMATag
    {
        private static readonly Guid HeaderObject = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        private static readonly Guid ContentDescription = new Guid("75B22633-668E-11CF-A6D9-00AA0062CE6C");
        private static readonly Guid ExtendedContentDescription = new Guid("D2D0A440-E307-11D2-97F0-00A0C95EA850");

        public string TrackName { get; private set; }
        public string Artist { get; private set; }
        public string Album { get; private set; }

        public WMATag(BinaryReader br)
        {
            if (new Guid(br.ReadBytes(16)) != HeaderObject)
                throw new InvalidDataException("Not a WMA file.");
            // The header object has an 8-byte size, then a 4-byte child count, then two reserved
            // bytes read as one Int16.
            br.ReadInt64();
            int objects = br.ReadInt32();
            br.ReadInt16();
            for (int i = 0; i < objects; i++)
            {
                Guid id = new Guid(br.ReadBytes(16));
                long size = br.ReadInt64();
                // The size includes the 24-byte GUID-and-size header, hence the -24: an object at
                // offset 30 with size 100 is read from 54 and ends at 54 - 24 + 100 = 130.
                long end = br.BaseStream.Position - 24 + size;
                if (id == ContentDescription)
                {
                    int[] lengths = new int[5];
                    for (int j = 0; j < 5; j++)
                        lengths[j] = br.ReadUInt16();
                    TrackName = ReadString(br, lengths[0]);
                    Artist = ReadString(br, lengths[1]);
                }
                else if (id == ExtendedContentDescription)
                {
                    int count = br.ReadUInt16();
                    for (int j = 0; j < count; j++)
                    {
                        string name = ReadString(br, br.ReadUInt16());
                        int type = br.ReadUInt16();
                        int length = br.ReadUInt16();
                        // Only a descriptor of type 0 is decoded as UTF-16; every other value is
                        // skipped by its length.
                        if (name == "WM/AlbumTitle" && type == 0)
                            Album = ReadString(br, length);
                        else
                            br.ReadBytes(length);
                    }
                }
                br.BaseStream.Seek(end, SeekOrigin.Begin);
            }
        }

        /// <summary>A UTF-16 string of the given byte length, without its terminating NUL.</summary>
        private static string ReadString(BinaryReader br, int length)
        {
            return Encoding.Unicode.GetString(br.ReadBytes(length)).TrimEnd('\0');
        }
    }
}
