/*
 * Runs the downloads page. The list shows the shared downloader's collection, and the app bar and
 * context menu pass start, stop, clear and delete actions straight to that downloader. Adding a
 * download first asks for a URL. For YouTube links, if the user agrees, the page fetches the watch
 * page, parses its stream map and swaps in a direct MP4 address with a tag from 18 to 22. If that
 * path fails, the typed URL is kept and is still queued. The page keeps no queue state of its own.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Downloader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace PocketFtpServer
{
    public partial class DownloaderPage : PhoneApplicationPage
    {
        public DownloaderPage()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it indexes into the application bar that
            // the XAML builds; the indexes must match the button and menu order there.
            TranslateMenu();
            // The list shows the downloader's own collection object, so the page holds no separate
            // copy of the jobs.
            lstAll.ItemsSource = StaticDB.Downloader.AllDownloads;
        }

        private void PhoneApplicationPage_Loaded_1(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The application bar's texts from the app's resources: new, start all, stop all; clear downloaded.
        /// </summary>
        private void TranslateMenu()
        {
            (ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = PocketFtpServer.Resources.AppResources.txt_ab_new;
            (ApplicationBar.Buttons[1] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = PocketFtpServer.Resources.AppResources.txt_ab_startall;
            (ApplicationBar.Buttons[2] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = PocketFtpServer.Resources.AppResources.txt_ab_stopall;
            (ApplicationBar.MenuItems[0] as Microsoft.Phone.Shell.ApplicationBarMenuItem).Text = PocketFtpServer.Resources.AppResources.txt_ab_cleardownloaded;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // With the run-under-lock setting on, idle detection is disabled so the app is not
            // suspended while the phone is locked.
            if ((Application.Current as App).Settings.FTPRunUnderLock)
                Microsoft.Phone.Shell.PhoneApplicationService.Current.ApplicationIdleDetectionMode = Microsoft.Phone.Shell.IdleDetectionMode.Disabled;

            RotateLogo.Begin();
        }

        private void startAll(object sender, EventArgs e)
        {
            StaticDB.Downloader.StartAll();
        }

        private void stopAll(object sender, EventArgs e)
        {
            StaticDB.Downloader.StopAll();
        }

        private async void newDownload(object sender, EventArgs e)
        {
            var url = await MBStatic.ShowAskForText("", PocketFtpServer.Resources.AppResources.txt_download_url, PocketFtpServer.Resources.AppResources.txt_new_download, null);
            string name = "";
            // An empty answer counts as cancel, and nothing is added.
            if (url != "")
            {
                if (url.Contains("youtube.com") || url.Contains("youtu.be"))
                {
                    // Only the left (yes) button converts the link; otherwise the page address
                    // itself is queued.
                    if (await MBStatic.ShowAskMessage(PocketFtpServer.Resources.AppResources.txt_youtube_video, PocketFtpServer.Resources.AppResources.txt_youtube_help_text, PocketFtpServer.Resources.AppResources.txt_yes, PocketFtpServer.Resources.AppResources.txt_no, false) == CustomMessageBoxResult.LeftButton)
                    {
                        // Any exception while resolving is swallowed, leaving url and the empty
                        // name unchanged, so the original link is still queued.
                        try
                        {
                            var youtubeID = getYouTubeID(url);
                            var videoUrl = await GetVideoUrl(youtubeID);
                            if (videoUrl != null)
                            {
                                url = videoUrl;
                                name = "YoutubeVideo.mp4";
                            }
                            else
                                await MBStatic.ShowError(PocketFtpServer.Resources.AppResources.txt_unableToFindYoutubeUrl, false);
                        }
                        catch { }
                    }
                }

                StaticDB.Downloader.AddNewDownload(url, name);
            }
        }

        /// <summary>
        /// Returns a direct stream address for a video ID, or null when the page cannot be fetched
        /// or no entry qualifies; every exception also becomes null.
        /// </summary>
        private async Task<string> GetVideoUrl(string videoId)
        {
            try
            {
                var cts = new CancellationTokenSource();
                var source = await HttpHelper.DownloadString(ServiceUrl.Of(string.Format("http://www.youtube.com/watch?v={0}&nomobile=1", videoId)), cts);
                if (source == null)
                    return null;

                // Captures the quoted text after the stream-map key. With no match, the captured
                // value is empty, no entry passes IsValid, and the method returns null.
                var match = Regex.Match(source, @"url_encoded_fmt_stream_map\"": \""(.*?)\""");
                var value = Uri.UnescapeDataString(match.Groups[1].Value);
                var urls = new List<YouTubeUri>();
                // Splits on commas followed by an even number of quote characters, which are the
                // commas outside quoted text.
                foreach (var url in Regex.Split(value, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
                {
                    var uriString = "";
                    var signature = "";
                    var uri = new YouTubeUri();
                    foreach (var s in url.Replace(@"\u0026", "\t").Split('\t'))
                    {
                        int indexOfEqual = s.IndexOf('=');
                        if (indexOfEqual != -1 && indexOfEqual < s.Length)
                        {
                            try
                            {
                                var key = s.Substring(0, indexOfEqual);
                                // Only the text after the first '=' becomes the value, so values
                                // may themselves contain '='.
                                var val = Uri.UnescapeDataString(s.Substring(indexOfEqual + 1));

                                switch (key)
                                {
                                    case "url":
                                        uriString = val;
                                        break;
                                    case "itag":
                                        // A non-numeric itag throws, and the inner catch skips it,
                                        // leaving Itag at 0 so the entry is invalid.
                                        uri.Itag = int.Parse(val);
                                        break;
                                    case "type":
                                        // Only MP4 types are stored; other formats leave Type null
                                        // and fail IsValid.
                                        if (val.Contains("video/mp4"))
                                            uri.Type = val;
                                        break;
                                    case "sig":
                                        signature = val;
                                        break;
                                }
                            }
                            catch { }
                        }
                    }
                    // The signature is appended even when empty, so url is never null here and
                    // validity rests on Itag and Type.
                    uri.url = uriString + "&signature=" + signature;

                    if (uri.IsValid)
                        urls.Add(uri);
                }

                var minTag = GetQualityIdentifier(YouTubeQuality.Quality480P);
                var maxTag = GetQualityIdentifier(YouTubeQuality.Quality720P);

                // Keeps itags from 18 to 22 inclusive. The matches are copied with ToArray before
                // removal, so the list is not changed while it is being enumerated.
                foreach (var uri in urls.Where(u => u.Itag < minTag || u.Itag > maxTag).ToArray())
                    urls.Remove(uri);

                // The highest remaining itag wins. With valid MP4 entries tagged 22 and 18, the 22
                // entry is returned; if only 37 existed, the list is empty and the result is null.
                var request = urls.OrderByDescending(u => u.Itag).FirstOrDefault();
                return request == null ? null : request.url;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Any quality other than the three mapped ones throws ArgumentException.
        /// </summary>
        private static int GetQualityIdentifier(YouTubeQuality quality)
        {
            switch (quality)
            {
                case YouTubeQuality.Quality480P:
                    return 18;
                case YouTubeQuality.Quality720P:
                    return 22;
                case YouTubeQuality.Quality1080P:
                    return 37;
                default:
                    throw new ArgumentException("maxQuality");
            }
        }

        private string getYouTubeID(string url)
        {
            if (url.ToLower().Contains("youtu.be"))
            {
                try
                {
                    return url.Remove(0, url.LastIndexOf('/') + 1);
                }
                catch { }
            }
            try
            {
                // Takes the text after the last /watch?v= (nine characters) and cuts it at the
                // first '&', so .../watch?v=abc&t=10 gives abc.
                var id = url.Remove(0, url.LastIndexOf("/watch?v=") + 9);
                if (id.Contains('&'))
                    id = id.Substring(0, id.IndexOf('&'));

                return id;
            }
            catch { return null; }
        }

        private async void menuDeleteClick(object sender, RoutedEventArgs e)
        {
            if (await MBStatic.ShowAskMessage(PocketFtpServer.Resources.AppResources.txt_confirmation, PocketFtpServer.Resources.AppResources.txt_DeleteSelectedJob, PocketFtpServer.Resources.AppResources.txt_yes, PocketFtpServer.Resources.AppResources.txt_no, false) == CustomMessageBoxResult.LeftButton)
            {
                // The job comes from the menu item's DataContext, which carries the DownloadItem
                // bound to its row.
                var item = (sender as Microsoft.Phone.Controls.MenuItem).DataContext as DownloadItem;
                StaticDB.Downloader.DeleteJob(item);
            }
        }

        private void clearDownloaded(object sender, EventArgs e)
        {
            StaticDB.Downloader.ClearDownloaded();
        }
    }

    /// <summary>
    /// Holds one parsed stream-map entry; GetVideoUrl writes url directly through internal access.
    /// </summary>
    public class YouTubeUri
    {
        internal string url;
        /// <summary>
        /// Builds a new absolute Uri on each read and throws if url is not an absolute address.
        /// </summary>
        public Uri Uri { get { return new Uri(url, UriKind.Absolute); } }
        public int Itag { get; set; }
        public string Type { get; set; }

        public bool IsValid
        {
            get
            {
                return url != null && Itag > 0 && Type != null;
            }
        }
    }
}
