// Stand-in for Microsoft.Devices.MediaHistory and MediaHistoryItem of Windows Phone 8 (the Music + Videos
// hub's history): it keeps what the app writes.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Devices
{
    public class MediaHistoryItem
    {
        public string Title { get; set; }
        public Stream ImageStream { get; set; }
        public string Source { get; set; }
        public IDictionary<string, string> PlayerContext { get; } = new Dictionary<string, string>();
    }

    public sealed class MediaHistory
    {
        public static MediaHistory Instance { get; } = new MediaHistory();

        /// <summary>What the hub lists under its recent plays, newest first.</summary>
        public List<MediaHistoryItem> RecentPlays { get; } = new List<MediaHistoryItem>();

        public MediaHistoryItem NowPlaying { get; set; }

        public void WriteRecentPlay(MediaHistoryItem item)
        {
            lock (RecentPlays)
                RecentPlays.Insert(0, item);
        }
    }
}
