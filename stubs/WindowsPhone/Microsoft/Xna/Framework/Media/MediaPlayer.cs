// Stand-in for Microsoft.Xna.Framework.Media.MediaPlayer and MediaState of Windows Phone 8: the state of the
// phone's own music player (songs of the media library). Nothing here plays songs: it stays Stopped.
namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState { Stopped, Playing, Paused }

    public static class MediaPlayer
    {
        public static MediaState State { get; internal set; } = MediaState.Stopped;
    }
}
