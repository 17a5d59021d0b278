/*
 * Holds one track's metadata, stores it as a fixed sequence of binary fields, and builds a
 * background-audio AudioTrack from it for playback. The stream constructor must read fields in the
 * order SaveToStream writes them: an int version, then the path, title, album and artist strings.
 * Only these five values round-trip.
 */
using System;
using System.IO;
using Microsoft.Phone.BackgroundAudio;

namespace AudioSourcesLib
{
    public class AudioTrackItem
    {
        public int Version = 1;
        public string Title = "Untitled";
        public string Album = "Unknown";
        public string Artist = "Unknown artist";
        public string FileName = "";
        public string FilePath;
        public int TrackNumber;

        public AudioTrackItem()
        {
        }

        public AudioTrackItem(BinaryReader reader)
        {
            // The leading int is read so the reader stays aligned with the strings that follow.
            int version = reader.ReadInt32();
            FilePath = reader.ReadString();
            Title = reader.ReadString();
            Album = reader.ReadString();
            Artist = reader.ReadString();
        }

        public void SaveToStream(BinaryWriter writer)
        {
            writer.Write(Version);
            // FilePath must be set before saving, since BinaryWriter rejects a null string.
            writer.Write(FilePath);
            writer.Write(Title);
            writer.Write(Album);
            writer.Write(Artist);
        }

        public AudioTrack AsTrack()
        {
            // Prefixing the path with the file scheme must give a valid absolute URI, or the Uri
            // constructor throws.
            return new AudioTrack(
                new Uri("file://" + FilePath, UriKind.Absolute),
                Title,
                Artist,
                Album,
                null,
                "",
                EnabledPlayerControls.Pause | EnabledPlayerControls.FastForward | EnabledPlayerControls.SkipNext
                | EnabledPlayerControls.Rewind | EnabledPlayerControls.SkipPrevious);
        }
    }
}
