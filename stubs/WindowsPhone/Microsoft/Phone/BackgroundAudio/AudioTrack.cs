// Stand-in for Microsoft.Phone.BackgroundAudio.AudioTrack, EnabledPlayerControls, PlayState and
// UserAction of Windows Phone 8: a track is the values it is given.
using System;

namespace Microsoft.Phone.BackgroundAudio
{
    [Flags]
    public enum EnabledPlayerControls
    {
        None = 0,
        SkipNext = 1,
        SkipPrevious = 2,
        FastForward = 4,
        Rewind = 8,
        Pause = 16,
        All = 31
    }

    public enum PlayState
    {
        Unknown, Stopped, Paused, Playing, BufferingStarted, BufferingStopped,
        TrackReady, TrackEnded, Rewinding, FastForwarding, Shutdown, Error
    }

    public enum UserAction
    {
        Stop = 1, Pause, Play, SkipNext, SkipPrevious, FastForward, Rewind, Seek
    }

    public class AudioTrack
    {
        public AudioTrack() { }

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArt = albumArt;
            Tag = tag;
            PlayerControls = enabledControls;
        }

        public Uri Source { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public Uri AlbumArt { get; set; }
        public string Tag { get; set; }
        public EnabledPlayerControls PlayerControls { get; set; }
        /// <summary>
        /// Stays zero in this stub unless BackgroundAudioPlayer.Track reads it from a local file,
        /// so a streamed track never gets a length or an automatic end.
        /// </summary>
        public TimeSpan Duration { get; internal set; }
    }
}
