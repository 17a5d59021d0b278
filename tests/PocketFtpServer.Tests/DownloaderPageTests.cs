/*
 * Drives the app's downloads page on a Device through text commands passed to Run, each of which
 * returns the page as text that Phone.Items reads lists from. Each test gets its own temporary
 * drive folders set through PHONE_DRIVE_C and PHONE_DRIVE_D, empty settings and no leftover job
 * files. Dispose undoes all of this and deletes any job still held by the static downloader. Serve
 * provides an HttpListener on a free loopback port that can hold back or cut off a body, to test
 * stopping, resuming with Range and errors. One test starts a CloudServices server for YouTube
 * addresses. WaitFor polls, because downloads run in the background.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PhoneDevice;
using Xunit;
using Xunit.Abstractions;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The downloads page on the device: jobs added by URL (a local HTTP server) or by a YouTube address (the
    /// CloudServices replacement), started and stopped from the app bar; finished files land in the store's
    /// ftp/Downloads.
    /// </summary>
    public class DownloaderPageTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so tests do not share drive contents; Dispose deletes
        /// it recursively.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly Device _device = new Device("PocketFtpServer");
        readonly ITestOutputHelper _out;

        public DownloaderPageTests(ITestOutputHelper output)
        {
            _out = output;
            // The Pictures folder is created before the drive variables point at the c folder.
            Directory.CreateDirectory(Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            // Clear followed by Save empties the persisted settings as well as the in-memory ones.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            ClearJobs();
        }

        /// <summary>No download jobs, partial files or downloaded files in the app's store.</summary>
        static void ClearJobs()
        {
            // Only files are deleted; the folders stay.
            foreach (var dir in new[] { "jobs", "downloads", "ftp/Downloads" })
                if (Directory.Exists(Store(dir)))
                    foreach (var file in Directory.GetFiles(Store(dir)))
                        File.Delete(file);
        }

        public void Dispose()
        {
            // Jobs a failed test left in the app's (static) downloader go too.
            if (_device.IsRunning)
            {
                // The deletion is queued on the UI dispatcher and waited for up to 30 seconds. On
                // a timeout, Dispose carries on anyway.
                var done = new ManualResetEventSlim();
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    foreach (var job in PocketFtpServer.Classes.StaticDB.Downloader.AllDownloads.ToList())
                        PocketFtpServer.Classes.StaticDB.Downloader.DeleteJob(job);
                    done.Set();
                });
                done.Wait(TimeSpan.FromSeconds(30));
            }
            // The device is closed before the job files are removed and the drive folder is
            // deleted.
            _device.Dispose();
            ClearJobs();
            // Clears the address the YouTube test sets, so later tests do not inherit it.
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", null);
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            Directory.Delete(_phone, true);
        }

        /// <summary>
        /// Maps a relative path into the app's local folder, where jobs, partial files and finished
        /// files live.
        /// </summary>
        static string Store(string path) => Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, path);

        /// <summary>Waits on the device until the page shows what is asked.</summary>
        string WaitFor(Func<string, bool> shown)
        {
            // Polls in 0.2-second steps, at most 151 times (about 30 seconds). The last page is
            // returned even when the condition never held, so the caller's assertion is what
            // fails.
            string page = _device.Run("wait 0.2");
            for (int i = 0; i < 150 && !shown(page); i++)
                page = _device.Run("wait 0.2");
            _out.WriteLine(page);
            return page;
        }

        string OpenDownloads()
        {
            // Starts the app, opens the main menu and taps the downloads tile; returns that page.
            Phone.Start(_device);
            _device.Run("menu menu");
            return _device.Run("tap lstMainMenu downloads");
        }

        string AddDownload(string url)
        {
            // Opens the new-download box, types the address into it and confirms; returns the page
            // with the new job listed.
            _device.Run("menu new");
            _device.Run("type messageBox " + url);
            return _device.Run("answer ok");
        }

        /// <summary>
        /// Serves data on 127.0.0.1 (a Range request gets the rest from its offset); gives the address and the Range
        /// headers seen. With a gate, a request without Range gets its first megabyte, then the rest once the gate opens;
        /// with drop, its first megabyte, then the connection is dropped.
        /// </summary>
        static HttpListener Serve(byte[] data, System.Collections.Concurrent.ConcurrentQueue<string> ranges, out string url, ManualResetEventSlim gate = null, bool drop = false)
        {
            // Binds port 0 to get a free port, then releases it so the HttpListener can take that
            // port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // The last path segment, video.bin, becomes the job's name.
            url = "http://127.0.0.1:" + port + "/files/video.bin";
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is disposed by the caller's using,
                    // which ends the loop.
                    try { ctx = await http.GetContextAsync(); } catch { return; }
                    try
                    {
                        string range = ctx.Request.Headers["Range"];
                        ranges.Enqueue(range ?? "");
                        // Only open-ended ranges are expected. For "bytes=524288-", Substring(6)
                        // leaves "524288-" and TrimEnd gives 524288.
                        int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                        if (range != null)
                        {
                            ctx.Response.StatusCode = 206;
                            // For the 32 MiB test data resumed at 524288, this sends "bytes
                            // 524288-33554431/33554432".
                            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
                        }
                        // The length always announces everything from the offset to the end, even
                        // when drop or gate sends less at first.
                        ctx.Response.ContentLength64 = data.Length - from;
                        if (drop && range == null)
                        {
                            // Drop mode sends 1 MiB and aborts, so the client sees a connection
                            // cut short of the announced length.
                            ctx.Response.OutputStream.Write(data, 0, 1024 * 1024);
                            ctx.Response.Abort();
                            continue;
                        }
                        if (gate != null && range == null)
                        {
                            // Gate mode flushes the first MiB so the client starts writing it,
                            // waits up to 60 seconds, and then sends the rest from 1 MiB on.
                            ctx.Response.OutputStream.Write(data, 0, 1024 * 1024);
                            ctx.Response.OutputStream.Flush();
                            gate.Wait(TimeSpan.FromSeconds(60));
                            from = 1024 * 1024;
                        }
                        ctx.Response.OutputStream.Write(data, from, data.Length - from);
                        ctx.Response.Close();
                    }
                    catch { }
                }
            });
            return http;
        }

        [Fact]
        public void UrlDownloadStopsResumesWithRangeAndLandsInDownloads()
        {
            // 32 MiB of data seeded with Random(1), so the download cannot finish within the first
            // held-back MiB.
            var data = new byte[32 * 1024 * 1024];
            new Random(1).NextBytes(data);
            var ranges = new System.Collections.Concurrent.ConcurrentQueue<string>();
            string url;
            using (var gate = new ManualResetEventSlim())
            using (Serve(data, ranges, out url, gate))
            {
                OpenDownloads();
                var page = AddDownload(url);
                Assert.StartsWith("video.bin", Phone.Items(page, "lstAll").Single());

                // The first megabyte is written while the rest is held back; stopped then, nothing more is written,
                // and started again the rest comes with a Range request.
                _device.Run("menu start all");
                string part = Store("downloads/video.bin");
                // Polls up to 4000 times 5 ms (20 seconds) for the partial file in downloads/.
                for (int i = 0; i < 4000 && !File.Exists(part); i++)
                    Thread.Sleep(5);
                Assert.True(File.Exists(part));
                // Stopped before the gate opens, so the held-back rest goes to a connection the
                // app has already let go.
                _device.Run("menu stop all");
                gate.Set();
                _device.Run("wait 0.5");
                long stoppedAt = new FileInfo(part).Length;
                // The partial file holds some but not more than the first MiB.
                Assert.InRange(stoppedAt, 1, 1024 * 1024);
                Assert.False(File.Exists(Store("ftp/Downloads/video.bin")));

                _device.Run("menu start all");
                page = WaitFor(p => Phone.Items(p, "lstAll").Single().EndsWith("Done"));
                // Exactly two requests were seen: the first had no Range (recorded as ""), and the
                // second had a Range.
                Assert.Equal(new[] { "", "bytes=" + ranges.Last().Substring(6) }, ranges.ToArray());
                // The resume offset lies between 1 and the size the partial file had when stopped.
                Assert.InRange(long.Parse(ranges.Last().Substring(6).TrimEnd('-')), 1, stoppedAt);
                Assert.Equal(data, File.ReadAllBytes(Store("ftp/Downloads/video.bin")));
                // The partial file is gone once the finished file has been moved to ftp/Downloads.
                Assert.False(File.Exists(part));

                // After a restart the finished job is still done: starting it fetches nothing.
                _device.Run("quit");
                OpenDownloads();
                Assert.EndsWith("Done", Phone.Items(_device.Run("menu start all"), "lstAll").Single());
                _device.Run("wait 1.5");
                // Still two requests: starting the finished job after a restart made none.
                Assert.Equal(2, ranges.Count);
                Assert.Equal(new[] { "video.bin" }, Directory.GetFiles(Store("ftp/Downloads")).Select(Path.GetFileName));

                // The main menu's downloads tile counts the finished job; clearing it empties the list.
                page = _device.Run("back");
                _device.Run("menu menu");
                Assert.Contains("downloads | 1 | 0", Phone.Items(_device.Run("wait 0.1"), "lstMainMenu"));
                _device.Run("tap lstMainMenu downloads");
                // Clearing downloaded jobs removes the finished one.
                page = _device.Run("menu clear downloaded");
                Assert.Empty(Phone.Items(page, "lstAll"));
            }
        }

        [Fact]
        public void ADroppedConnectionShowsItsErrorAndStartResumes()
        {
            // 3 MiB of data, of which drop mode sends only the first MiB before aborting.
            var data = new byte[3 * 1024 * 1024];
            new Random(3).NextBytes(data);
            var ranges = new System.Collections.Concurrent.ConcurrentQueue<string>();
            string url;
            using (Serve(data, ranges, out url, drop: true))
            {
                OpenDownloads();
                AddDownload(url);
                _device.Run("menu start all");
                // Waits for the single request and for the job to leave its text ending in "...".
                var page = WaitFor(p => ranges.Count == 1 && !Phone.Items(p, "lstAll").Single().EndsWith("..."));
                // The job shows an error rather than the downloading text.
                Assert.DoesNotContain(Resources.AppResources.txt_Downloading, Phone.Items(page, "lstAll").Single());

                _device.Run("menu start all");
                WaitFor(p => Phone.Items(p, "lstAll").Single().EndsWith("Done"));
                // The second start resumed with a Range request and completed the file.
                Assert.StartsWith("bytes=", ranges.Last());
                Assert.Equal(data, File.ReadAllBytes(Store("ftp/Downloads/video.bin")));
            }
        }

        [Fact]
        public void YouTubeAddressResolvesToItsVideoAndDownloads()
        {
            // CloudServer serves videos from the youtube subfolder, one file per video id.
            string folder = Path.Combine(_phone, "cloud");
            Directory.CreateDirectory(Path.Combine(folder, "youtube"));
            var video = new byte[300 * 1024];
            new Random(2).NextBytes(video);
            File.WriteAllBytes(Path.Combine(folder, "youtube", "dQw4w9WgXcQ.mp4"), video);
            var server = new CloudServices.CloudServer(folder);
            server.Start();
            // Points the app at this server; Dispose clears the variable again.
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", server.BaseUrl);
            try
            {
                OpenDownloads();
                // A video the site does not have: the page tells so and the address itself is queued; the job is deleted.
                AddDownload("https://www.youtube.com/watch?v=missing00000");
                var page = WaitFor(p => p.Contains("YouTube video"));
                Assert.Contains("This is a YouTube page. Download its video?", page);
                _device.Run("answer yes");
                page = WaitFor(p => p.Contains("Unable to find the video's address."));
                Assert.Contains("Unable to find the video's address.", page);
                page = _device.Run("answer ok");
                // The job is queued under the address's last segment.
                Assert.StartsWith("watch?v=missing00000", Phone.Items(page, "lstAll").Single());
                // Holding the item opens its menu; delete asks for confirmation before removing
                // the job.
                _device.Run("hold lstAll 0");
                page = _device.Run("tap delete");
                Assert.Contains("Delete the selected download?", page);
                page = _device.Run("answer yes");
                Assert.Empty(Phone.Items(page, "lstAll"));

                // The extra query parameter does not stop the id from resolving to its file.
                AddDownload("https://www.youtube.com/watch?v=dQw4w9WgXcQ&feature=share");
                WaitFor(p => p.Contains("YouTube video"));
                _device.Run("answer yes");
                page = WaitFor(p => Phone.Items(p, "lstAll").Length == 1);
                // The resolved job is named YoutubeVideo[1].mp4 rather than after the id.
                Assert.StartsWith("YoutubeVideo[1].mp4", Phone.Items(page, "lstAll").Single());
                _device.Run("menu start all");
                WaitFor(p => Phone.Items(p, "lstAll").Single().EndsWith("Done"));
                Assert.Equal(video, File.ReadAllBytes(Store("ftp/Downloads/YoutubeVideo[1].mp4")));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void BadUrlShowsTheErrorAndStaysUndone()
        {
            OpenDownloads();
            var page = AddDownload("not a url");
            // An address that does not parse still makes a job, named "UnknowName".
            Assert.StartsWith("UnknowName", Phone.Items(page, "lstAll").Single());
            _device.Run("menu start all");
            // The parse error appears in the job's list entry once it is started.
            page = WaitFor(p => Phone.Items(p, "lstAll").Single().Contains("Invalid URI"));
            Assert.Contains("Invalid URI", Phone.Items(page, "lstAll").Single());
            // The failed job does not count as downloaded, so clearing downloaded jobs leaves it
            // in the list.
            Assert.Single(Phone.Items(_device.Run("menu clear downloaded"), "lstAll"));
            _device.Run("hold lstAll 0");
            _device.Run("tap delete");
            Assert.Empty(Phone.Items(_device.Run("answer yes"), "lstAll"));
        }
    }
}
