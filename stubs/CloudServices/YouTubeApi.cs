// Stand-in for YouTube as the downloader reads it: the watch page (/www.youtube.com/watch?v=ID) carries the
// video's streams in "url_encoded_fmt_stream_map" (entries split by ',', fields by the JSON escape \u0026,
// values URL-encoded: url, itag, type, sig), and each stream's url (/r1.googlevideo.com/videoplayback)
// serves FOLDER/youtube/ID.mp4 when the request carries the signature the page gave. A video without a
// file has no watch page (404).
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace CloudServices
{
    public partial class CloudServer
    {
        void YouTubeWatch(HttpListenerContext ctx)
        {
            string id = ctx.Request.QueryString["v"] ?? "";
            if (!File.Exists(YouTubeVideoFile(id)))
            {
                Send(ctx, 404, "text/html", "<html><body>This video is unavailable.</body></html>");
                return;
            }
            var streams = new[] { Tuple.Create(43, "video/webm; codecs=\"vp8.0, vorbis\""), Tuple.Create(22, "video/mp4; codecs=\"avc1.64001F, mp4a.40.2\""), Tuple.Create(18, "video/mp4; codecs=\"avc1.42001E, mp4a.40.2\""), Tuple.Create(37, "video/mp4; codecs=\"avc1.64001F, mp4a.40.2\"") }
                .Select(s => string.Join("\\u0026",
                    "url=" + Uri.EscapeDataString(BaseUrl + "/r1.googlevideo.com/videoplayback?id=" + Uri.EscapeDataString(id) + "&itag=" + s.Item1),
                    "itag=" + s.Item1,
                    "type=" + Uri.EscapeDataString(s.Item2),
                    "sig=" + Hex(id + "/" + s.Item1)));
            Send(ctx, 200, "text/html", "<html><head><script>var ytplayer = {\"args\": {\"video_id\": \"" + id + "\", \"url_encoded_fmt_stream_map\": \"" + string.Join(",", streams) + "\"}};</script></head><body></body></html>");
        }

        void YouTubeVideo(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string id = q["id"] ?? "";
            if (q["signature"] != Hex(id + "/" + q["itag"]) || !File.Exists(YouTubeVideoFile(id)))
            {
                Send(ctx, 403, "text/plain", "forbidden");
                return;
            }
            SendFile(ctx, YouTubeVideoFile(id));
        }

        string YouTubeVideoFile(string id)
        {
            return Path.Combine(_root, "youtube", Path.GetFileName(id) + ".mp4");
        }
    }
}
