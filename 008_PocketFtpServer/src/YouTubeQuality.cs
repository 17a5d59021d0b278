/*
 * Lists three YouTube video resolutions, from 480p up to 1080p.
 */
namespace PocketFtpServer
{
    public enum YouTubeQuality
    {
        Quality480P,
        Quality720P,
        Quality1080P
    }
}
