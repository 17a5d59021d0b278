// Stand-in for Microsoft.Xna.Framework.Media.MediaLibrary (Windows Phone 8): the phone's music and picture library. Songs
// saved to it (MediaLibraryExtensions.SaveSong) are copied into c:\Data\Users\Public\Music, a folder of the
// phone drive PHONE_DRIVE_C (see Windows/Storage/ApplicationData.cs).
using System;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary : IDisposable
    {
        internal const string MusicFolder = @"c:\Data\Users\Public\Music";

        public void Dispose() { }
    }
}
