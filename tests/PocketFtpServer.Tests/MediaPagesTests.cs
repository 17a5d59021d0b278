/*
 * Tests that start the app on a phone Device, open pictures, songs, videos and PDFs from the main
 * page's list, and check what each media page prints. The constructor points the phone's C: and D:
 * drives at a fresh temp folder and clears the app's settings; Dispose undoes both. Each test
 * seeds files under the Pictures folder, calls Phone.Start and walks the list with Open, then
 * reads the printed page with WaitFor and Shown. The static helpers build small JPEG, MP3 and WMA
 * files so that the sizes, tags and durations the pages show are known in advance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Controls;
using PhoneDevice;
using PocketFtpServer.Classes;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The app on the device over phone drives the test makes: a picture, a song or a video opened from the
    /// main page's list shows on its page (PicMediaView, MusicPlayerForm, VideoPlayer).
    /// </summary>
    public class MediaPagesTests : IDisposable
    {
        /// <summary>
        /// Per-instance temp root, so xUnit's fresh instance for each test gets its own phone
        /// drives; Dispose deletes it recursively.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly Device _device = new Device("PocketFtpServer");

        public MediaPagesTests()
        {
            // Creating Pictures also creates the c folder tree that PHONE_DRIVE_C points at below.
            Directory.CreateDirectory(Pictures);
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            // Saving the cleared settings keeps values such as the last volume from carrying over
            // between tests.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        public void Dispose()
        {
            _device.Dispose();
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            Directory.Delete(_phone, true);
        }

        string Pictures => Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures");

        /// <summary>
        /// Runs the action on the UI dispatcher and blocks until it finishes, failing the test if
        /// that takes more than 30 s. An exception thrown by the action is caught there and
        /// rethrown on the calling thread, so an assertion made inside the action still fails the
        /// test.
        /// </summary>
        internal static void OnUi(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try { action(); } catch (Exception ex) { error = ex; }
                    done.Set();
                });
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
            if (error != null)
                throw error;
        }

        /// <summary>The device's page once it shows the text (waits up to 20 s).</summary>
        internal static string WaitFor(Device device, string text)
        {
            // One poll of 0.1 s and then up to 100 polls of 0.2 s, about 20 s in all. Only the
            // final Assert.Contains fails the test.
            string page = device.Run("wait 0.1");
            for (int i = 0; i < 100 && !page.Contains(text); i++)
                page = device.Run("wait 0.2");
            Assert.Contains(text, page);
            return page;
        }

        /// <summary>Taps the entry of the main page's list once the list shows it.</summary>
        internal static string Open(Device device, string entry)
        {
            // A list entry prints as "] name" at the end of its line, so a name that is only part
            // of a longer entry does not match.
            WaitFor(device, "] " + entry + "\n");
            return device.Run("select lstFiles \"" + entry + "\"");
        }

        /// <summary>The text the device prints for the named element.</summary>
        internal static string Shown(string page, string name)
        {
            // Lines are trimmed before matching, so indented elements are found. With "txtArtist:
            // Band B" and name "txtArtist" the result is "Band B". If no line matches, the result
            // is null.
            var line = page.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(name + ": "));
            return line?.Substring(name.Length + 2);
        }

        /// <summary>A gray baseline JPEG of the size: one DC-only block per 8x8 pixels.</summary>
        internal static byte[] Jpeg(int width, int height)
        {
            var o = new MemoryStream();
            // Writes a marker segment. Its two-byte big-endian length counts the body plus the
            // length field itself, so a 9-byte body is stored as length 11.
            void Segment(int marker, params byte[] body)
            {
                o.WriteByte(0xFF); o.WriteByte((byte)marker);
                o.WriteByte((byte)((body.Length + 2) >> 8)); o.WriteByte((byte)(body.Length + 2));
                o.Write(body, 0, body.Length);
            }
            o.WriteByte(0xFF); o.WriteByte(0xD8);
            Segment(0xDB, new byte[] { 0 }.Concat(Enumerable.Repeat((byte)1, 64)).ToArray());
            // Height and width are each written as two big-endian bytes, so sizes up to 65535 fit.
            Segment(0xC0, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
            // Each of the two Huffman tables holds a single code of length 1 for symbol 0, so
            // every symbol in the scan is the single bit 0.
            Segment(0xC4, new byte[] { 0x00, 1 }.Concat(new byte[15]).Concat(new byte[] { 0 }).ToArray());
            Segment(0xC4, new byte[] { 0x10, 1 }.Concat(new byte[15]).Concat(new byte[] { 0 }).ToArray());
            Segment(0xDA, 1, 1, 0, 0, 63, 0);
            // Each block needs two 0 bits, one code from each table, and partial blocks round up.
            // For 20x10 that gives 3*2 = 6 blocks and 12 bits. The string is then padded with 4
            // one bits to 16, so two bytes are written.
            int blocks = (width + 7) / 8 * ((height + 7) / 8);
            var bits = new string('0', blocks * 2);
            // The outer % 8 keeps an already whole byte from getting 8 more padding bits. For
            // 10x10, 4 blocks give exactly 8 bits and no padding.
            bits += new string('1', (8 - bits.Length % 8) % 8);
            for (int i = 0; i < bits.Length; i += 8)
                o.WriteByte(Convert.ToByte(bits.Substring(i, 8), 2));
            o.WriteByte(0xFF); o.WriteByte(0xD9);
            return o.ToArray();
        }

        /// <summary>An MP3 of silent 128 kbit/s frames (417 bytes, 26 ms each), tagged through TagLib.</summary>
        internal static void Mp3(string path, int frames, string title, string artist, string album, uint track, byte[] picture = null)
        {
            // Only the four header bytes are set; the rest of each frame stays zero. At 26 ms a
            // frame, 20 frames last about 0.5 s and 200 frames about 5.2 s.
            var frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x00;
            using (var f = File.Create(path))
                for (int i = 0; i < frames; i++)
                    f.Write(frame, 0, frame.Length);
            // The tags are written after the frames are on disk, by reopening the file with
            // TagLib.
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Title = title;
                file.Tag.Performers = new[] { artist };
                file.Tag.Album = album;
                file.Tag.Track = track;
                if (picture != null)
                    file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(picture)) };
                file.Save();
            }
        }

        /// <summary>The header of a WMA (ASF) file with its title, author and album.</summary>
        internal static byte[] Wma(string title, string author, string album)
        {
            // Strings are UTF-16 with a trailing null, so "Third" takes 12 bytes.
            byte[] Text(string t) => Encoding.Unicode.GetBytes(t + "\0");
            // An object is its 16-byte GUID, an 8-byte size that counts those 24 header bytes plus
            // the body, and then the body.
            byte[] Object(string guid, byte[] body) =>
                new Guid(guid).ToByteArray().Concat(BitConverter.GetBytes((long)body.Length + 24)).Concat(body).ToArray();
            var description = new List<byte>();
            // Five length fields come first; only the first two are nonzero, so only the title and
            // the author follow.
            foreach (var length in new[] { Text(title).Length, Text(author).Length, 0, 0, 0 })
                description.AddRange(BitConverter.GetBytes((ushort)length));
            description.AddRange(Text(title).Concat(Text(author)));
            // One attribute follows: its name length and name, a value type of 0, then the album's
            // length and text.
            var extended = new List<byte>(BitConverter.GetBytes((ushort)1));
            extended.AddRange(BitConverter.GetBytes((ushort)Text("WM/AlbumTitle").Length).Concat(Text("WM/AlbumTitle")));
            extended.AddRange(BitConverter.GetBytes((ushort)0).Concat(BitConverter.GetBytes((ushort)Text(album).Length)).Concat(Text(album)));
            var objects = Object("75B22633-668E-11CF-A6D9-00AA0062CE6C", description.ToArray())
                .Concat(Object("D2D0A440-E307-11D2-97F0-00A0C95EA850", extended.ToArray())).ToArray();
            // The outer object's body starts with a 4-byte count of 2 for the two inner objects,
            // then two more bytes, then the objects themselves.
            return Object("75B22630-668E-11CF-A6D9-00AA0062CE6C", BitConverter.GetBytes(2).Concat(new byte[] { 1, 2 }).Concat(objects).ToArray());
        }

        [Fact]
        public void Pictures_OpenOneOfTheFolderSwipeThroughThemInOrderAndZoom()
        {
            // The folder holds three JPEGs of different widths, so each printed size tells which
            // file is on screen, plus a non-picture file.
            string album = Path.Combine(Pictures, "Album");
            Directory.CreateDirectory(album);
            File.WriteAllBytes(Path.Combine(album, "a.jpg"), Jpeg(10, 10));
            File.WriteAllBytes(Path.Combine(album, "b.jpg"), Jpeg(20, 10));
            File.WriteAllBytes(Path.Combine(album, "c.jpg"), Jpeg(30, 10));
            File.WriteAllText(Path.Combine(album, "notes.txt"), "not a picture");
            Phone.Start(_device);
            Open(_device, "Phone's Storage");
            Open(_device, "Album");

            // The viewer is opened at the middle file so both swipe directions can be checked.
            // Flicking left moves to c.jpg and flicking right twice reaches a.jpg.
            Open(_device, "b.jpg");
            WaitFor(_device, "mediaView: image 20x10");
            _device.Run("flick mediaView left");
            WaitFor(_device, "mediaView: image 30x10");
            _device.Run("flick mediaView right");
            _device.Run("flick mediaView right");
            WaitFor(_device, "mediaView: image 10x10");
            Assert.Contains("mediaView: image 10x10 zoomed 2x", _device.Run("pinch mediaView 2"));

            // Back from the viewer returns to the main page, and notes.txt is still listed there
            // even though the viewer skipped it.
            var page = _device.Run("back");
            Assert.Contains("== MainPage", page);
            Assert.Contains("notes.txt", page);
        }
    
        [Fact]
        public void Music_PlaysTheFolderInTrackOrderThroughTheAgentAndShowsTheTags()
        {
            string music = Path.Combine(Pictures, "Music");
            Directory.CreateDirectory(music);
            var art = Jpeg(16, 16);
            // The first track lasts half a second, the second five; the WMA has no track number, so it
            // comes first in the folder's play order.
            Mp3(Path.Combine(music, "one.mp3"), 20, "First", "Band A", "Album A", 1, art);
            Mp3(Path.Combine(music, "two.mp3"), 200, "Second", "Band B", "Album B", 2);
            File.WriteAllBytes(Path.Combine(music, "three.wma"), Wma("Third", "Band C", "Album C"));
            File.WriteAllText(Path.Combine(music, "cover.txt"), "no music");
            Phone.Start(_device);
            Open(_device, "Phone's Storage");
            Open(_device, "Music");

            var page = Open(_device, "one.mp3");
            Assert.Contains("== MusicPlayerForm", page);
            // The opened song's embedded picture is written to the isolated store under
            // StaticDB.albumArt and must match the art bytes exactly.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(StaticDB.albumArt, FileMode.Open))
            {
                var saved = new MemoryStream();
                stream.CopyTo(saved);
                Assert.Equal(art, saved.ToArray());
            }
            // The first track ends; the agent plays the next one of the folder.
            WaitFor(_device, "txtTitle: Second");
            // The second track lasts 200 frames, about 5.2 s, so its length prints as 00:00:05.
            page = WaitFor(_device, " / 00:00:05");
            Assert.Equal("Band B", Shown(page, "txtArtist"));
            Assert.Equal("Album B", Shown(page, "txtAlbum"));
            // The picture element shows album.jpg from the app's local folder.
            Assert.Equal("image " + Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "album.jpg"), Shown(page, "imgArtist"));

            // Skipping past the last track starts the folder again.
            _device.Run("tap btnNext");
            page = WaitFor(_device, "txtTitle: Third");
            Assert.Equal("Band C", Shown(page, "txtArtist"));
            Assert.Equal("Album C", Shown(page, "txtAlbum"));
            _device.Run("tap btnPrev");
            WaitFor(_device, "txtTitle: Second");
            _device.Run("tap btnStop");
            // Stopping reaches the player asynchronously, so the test polls for up to 5 s before
            // asserting the state.
            for (int i = 0; i < 50 && Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.PlayerState != Microsoft.Phone.BackgroundAudio.PlayState.Stopped; i++)
                Thread.Sleep(100);
            Assert.Equal(Microsoft.Phone.BackgroundAudio.PlayState.Stopped, Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.PlayerState);

            // Left, the page no longer follows the playing track's position.
            FrameworkElement left = null;
            // The page is captured before Back so its slider can still be read after the page is
            // left.
            OnUi(() => left = (FrameworkElement)App.RootFrame.Content);
            _device.Run("back");
            double Position() { double v = 0; OnUi(() => v = ((System.Windows.Controls.Slider)left.FindName("sldPosition")).Value); return v; }
            double shown = Position();
            // Playback restarts after the page was left; 2.5 s would move a slider that was still
            // following the track.
            OnUi(() => Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Play());
            Thread.Sleep(2500);
            Assert.Equal(shown, Position());
            OnUi(() => Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Stop());

            // A song whose folder is gone since the list was shown: the error is told, the page stays.
            Directory.Delete(music, true);
            // The list still shows one.mp3 after its folder was deleted. Selecting it must print
            // txt_NoMusicFilesFound without an unhandled exception.
            page = _device.Run("select lstFiles one.mp3");
            Assert.DoesNotContain("unhandled exception", page);
            Assert.Contains(Resources.AppResources.txt_NoMusicFilesFound, page);
        }

        [Fact]
        public void Video_PlaysALocalFileAndACloudFileRelayedOnLoopbackAtTheVolumeLastSet()
        {
            string videos = Path.Combine(Pictures, "Videos");
            Directory.CreateDirectory(videos);
            // Zero-filled dummy videos are used, so the page's printed byte count identifies which
            // source is playing.
            File.WriteAllBytes(Path.Combine(videos, "clip.mp4"), new byte[12345]);
            string cloudRoot = Path.Combine(_phone, "cloud");
            // A local cloud server stands in for the Box service; CLOUD_SERVICES_URL points the
            // app at it.
            var cloud = new CloudServices.CloudServer(cloudRoot) { Account = "viewer" };
            cloud.Start();
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", cloud.BaseUrl);
            var box = new WPTcpConnections.FileSystemProviders.BoxProvider("client", "secret", "Signing in", "viewer", Guid.NewGuid());
            // A random folder name under the local ftp folder keeps this test's Local Storage
            // folder from clashing with others.
            string movies = "m" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string local = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "ftp", movies);
            Directory.CreateDirectory(local);
            File.WriteAllBytes(Path.Combine(local, "local.mp4"), new byte[2345]);
            try
            {
                string account = Path.Combine(cloudRoot, "box", "viewer");
                Directory.CreateDirectory(account);
                var movie = Enumerable.Range(0, 54321).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(account, "movie.mp4"), movie);
                Phone.Start(_device);
                // The provider is added on the UI thread after the app has started, so the main
                // page lists "Box (viewer)".
                OnUi(() => StaticDB.MultiProvider.AddProvider(box));
                Open(_device, "Phone's Storage");
                Open(_device, "Videos");

                Open(_device, "clip.mp4");
                var page = WaitFor(_device, "mediaElement1: playing");
                Assert.StartsWith("playing file://", Shown(page, "mediaElement1"));
                // The first video plays at volume 0.5. Typing 0.8 sets the volume, and the next
                // video is expected to play at 0.8.
                Assert.EndsWith("clip.mp4 (12345 bytes), 00:00:00, volume 0.5", Shown(page, "mediaElement1"));
                _device.Run("type mediaElement1 0.8");

                // Three Backs leave the player, then the Videos list, then Phone's Storage,
                // reaching the main page's list of storages.
                _device.Run("back");
                _device.Run("back");
                _device.Run("back");
                Open(_device, "Box (viewer)");
                WaitFor(_device, "movie.mp4");
                Open(_device, "movie.mp4");
                page = WaitFor(_device, "mediaElement1: playing");
                // The cloud file is not played from the cloud directly. It goes through a relay on
                // a loopback port, which reports the full 54321 bytes.
                Assert.Matches(@"^playing http://127\.0\.0\.1:\d+/ \(54321 bytes\), .*, volume 0\.8$", Shown(page, "mediaElement1"));

                // A video of the app's Local Storage is read from the isolated store.
                _device.Run("back");
                _device.Run("back");
                Open(_device, "Local Storage");
                Open(_device, movies);
                Open(_device, "local.mp4");
                page = WaitFor(_device, "mediaElement1: playing");
                Assert.StartsWith("playing stream (2345 bytes)", Shown(page, "mediaElement1"));

                // A request the relay still forwards when the page is left (the cloud holds it back) is answered.
                _device.Run("back");
                _device.Run("back");
                _device.Run("back");
                Open(_device, "Box (viewer)");
                Open(_device, "movie.mp4");
                string relay = "http://" + Shown(WaitFor(_device, "mediaElement1: playing"), "mediaElement1").Split('/')[2] + "/";
                // A bare listener takes the stopped cloud's port. It accepts the relayed request
                // but never answers it, so the request is still pending when the page is left.
                cloud.Stop();
                var held = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, cloud.Port);
                held.Start();
                using (var http = new System.Net.Http.HttpClient())
                {
                    var answer = http.GetAsync(relay);
                    var forwarded = held.AcceptTcpClientAsync();
                    Assert.True(forwarded.Wait(TimeSpan.FromSeconds(20)));
                    using (forwarded.Result)
                        Assert.Contains("== MainPage", _device.Run("back"));
                    held.Stop();
                    // The relay answers the held request with 404 once the page is gone and the
                    // listener has stopped.
                    Assert.Equal(System.Net.HttpStatusCode.NotFound, answer.Result.StatusCode);
                }
            }
            finally
            {
                // The cleanup runs even when an assertion fails, and it also deletes the Box
                // account's .cfg file that the app may have saved in the isolated store.
                Directory.Delete(local, true);
                _device.Stop();
                cloud.Stop();
                Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", null);
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    if (store.FileExists(box.UniqueID + ".cfg")) store.DeleteFile(box.UniqueID + ".cfg");
            }
        }
    
        [Fact]
        public void Pdf_ShowsTheTextTurnsThePageFindsAWordAndOpensALink()
        {
            // The file sits directly in Pictures, the top of Phone's Storage, so no subfolder
            // needs to be opened.
            File.WriteAllBytes(Path.Combine(Pictures, "doc.pdf"), PdfViewerTests.TwoPagePdf());
            Phone.Start(_device);
            Open(_device, "Phone's Storage");
            Open(_device, "doc.pdf");
            var page = WaitFor(_device, "== InternalPreview");
            Assert.Equal("Hello page one", Shown(page, "pdfView"));

            // Each menu command returns the page, so the text shown on the new PDF page can be
            // read straight from it.
            Assert.Equal("Second page with needle", Shown(_device.Run("menu next"), "pdfView"));
            Assert.Equal("Hello page one", Shown(_device.Run("menu previous"), "pdfView"));
            _device.Run("menu search");
            _device.Run("type txtFind needle");
            Assert.Equal("Second page with needle", Shown(_device.Run("menu \"find next\""), "pdfView"));

            _device.Run("menu previous");
            // The point 50,20 is expected to hit a link on page one; the page reports the browser
            // launch instead of opening one.
            page = _device.Run("tap pdfView 50,20");
            Assert.Contains("! web browser task http://127.0.0.1/doc", page);
        }

        [Fact]
        public void Pdf_ABrokenFileShowsTheMessageAndGoesBack()
        {
            // Only the first 300 bytes of a valid PDF are kept, so the file cannot be opened.
            File.WriteAllBytes(Path.Combine(Pictures, "broken.pdf"), PdfViewerTests.TwoPagePdf().Take(300).ToArray());
            Phone.Start(_device);
            Open(_device, "Phone's Storage");
            Open(_device, "broken.pdf");
            var page = WaitFor(_device, "message box:");
            Assert.Contains(PocketFtpServer.Resources.AppResources.txt_UnableOpenFile, page);
            page = _device.Run("answer ok");
            Assert.Contains("== MainPage", page);
        }
    }
}
