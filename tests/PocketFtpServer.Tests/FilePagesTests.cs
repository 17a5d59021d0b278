using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using PhoneDevice;
using PocketFtpServer.Classes;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The pages about one file on the device, over phone drives the test makes: a file another app shares, the file
    /// info with a picture's EXIF, the MP3 tag editor and the text view.
    /// </summary>
    public class FilePagesTests : IDisposable
    {
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly string _pictures;
        readonly Device _device = new Device("PocketFtpServer");

        public FilePagesTests()
        {
            _pictures = Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures");
            Directory.CreateDirectory(_pictures);
            Directory.CreateDirectory(Path.Combine(_phone, "d"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        public void Dispose()
        {
            _device.Dispose();
            TrialHelper._isTrial = true;
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            Directory.Delete(_phone, true);
        }

        static string Store(string path) => Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, path);

        /// <summary>Does the command, then waits on the device until the page shows what is asked.</summary>
        string Run(string command, Func<string, bool> shown)
        {
            string page = _device.Run(command);
            for (int i = 0; i < 150 && !shown(page); i++)
                page = _device.Run("wait 0.2");
            return page;
        }

        string OpenPhoneStorage()
        {
            Phone.Start(_device);
            return Run("select lstFiles \"Phone's Storage\"", p => Phone.Items(p, "lstFiles").FirstOrDefault() == "..");
        }

        [Fact]
        public void SharedFilesAreSavedWhereTheirExtensionSays()
        {
            string shared = Path.Combine(_phone, "shared");
            Directory.CreateDirectory(shared);
            File.WriteAllText(Path.Combine(shared, "photo.jpg.tops"), "picture");
            File.WriteAllText(Path.Combine(shared, "notes.txt"), "notes");
            File.WriteAllText(Path.Combine(shared, "card.bin.tosd"), "card");
            File.WriteAllText(Path.Combine(shared, "hub.jpg"), "hub");
            Phone.Start(_device);
            try
            {
                // .tops goes to the phone's Pictures without its routing extension.
                var page = Run("share " + Path.Combine(shared, "photo.jpg.tops"), p => p.Contains("saved as"));
                Assert.Contains("txtResult: The file was saved as photo.jpg.", page);
                Assert.Equal("picture", File.ReadAllText(Path.Combine(_pictures, "photo.jpg")));
                // .tosd goes to the SD card when there is one.
                page = Run("share " + Path.Combine(shared, "card.bin.tosd"), p => p.Contains("saved as card"));
                Assert.Equal("card", File.ReadAllText(Path.Combine(_phone, "d", "card.bin")));
                // Any other file goes to the app's ftp folder, the FTP server's and the browser's Local Storage.
                page = Run("share " + Path.Combine(shared, "notes.txt"), p => p.Contains("saved as notes"));
                Assert.Contains("txtResult: The file was saved as notes.txt.", page);
                Assert.Equal("notes", File.ReadAllText(Store("ftp/notes.txt")));
                // A picture shared from the photos hub goes to ftp/Downloads.
                page = Run("sharepicture " + Path.Combine(shared, "hub.jpg"), p => p.Contains("picture"));
                Assert.Contains("txtResult: The picture hub.jpg was saved.", page);
                Assert.Equal("hub", File.ReadAllText(Store("ftp/Downloads/hub.jpg")));
            }
            finally
            {
                foreach (var f in new[] { "ftp/notes.txt", "ftp/Downloads/hub.jpg" })
                    File.Delete(Store(f));
            }
        }

        /// <summary>A JPEG with an EXIF block: IFD0 (Make, Model, XResolution) and the EXIF IFD (DateTimeDigitized, FNumber, ISO, PixelXDimension).</summary>
        static byte[] JpegWithExif()
        {
            var tiff = new MemoryStream();
            var w = new BinaryWriter(tiff);
            void Entry(ushort tag, ushort type, uint count, uint value) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
            w.Write(Encoding.ASCII.GetBytes("II")); w.Write((ushort)42); w.Write(8u);
            w.Write((ushort)4);
            Entry(0x010F, 2, 8, 62); Entry(0x0110, 2, 8, 70); Entry(0x011A, 5, 1, 78); Entry(0x8769, 4, 1, 86);
            w.Write(0u);
            w.Write(Encoding.ASCII.GetBytes("TestCam\0Model X\0")); w.Write(72u); w.Write(1u);
            w.Write((ushort)4);
            Entry(0x9004, 2, 20, 140); Entry(0x829D, 5, 1, 160); Entry(0x8827, 3, 1, 200); Entry(0xA002, 4, 1, 640);
            w.Write(0u);
            w.Write(Encoding.ASCII.GetBytes("2024:05:06 07:08:09\0")); w.Write(28u); w.Write(10u);
            var exif = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff.ToArray()).ToArray();
            int length = exif.Length + 2;
            return new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(exif).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
        }

        [Fact]
        public void FileInfoShowsSizeAndTheExifOfAPicture()
        {
            var jpeg = JpegWithExif();
            File.WriteAllBytes(Path.Combine(_pictures, "shot.jpg"), jpeg);
            OpenPhoneStorage();
            _device.Run("hold lstFiles shot.jpg");
            var page = Run("tap info", p => Phone.Items(p, "additionalinfoList").Length > 0);
            Assert.Contains("txtFileName: shot.jpg", page);
            Assert.Contains("txtFileSize: " + jpeg.Length.ToString("#,# b"), page);
            var info = Phone.Items(page, "additionalinfoList");
            Assert.Contains("Exif data", info);
            Assert.Contains(Resources.AppResources.txt_Date + " | " + new DateTime(2024, 5, 6, 7, 8, 9), info);
            Assert.Contains("Width | 640 pixels", info);
            Assert.Contains("Horizontal Resolution | 72 dpi", info);
            Assert.Contains("Camera maker | TestCam", info);
            Assert.Contains("Camera | Model X", info);
            Assert.Contains("F-stop | " + 2.8, info);
            Assert.Contains("ISO Speed | 200", info);
        }

        /// <summary>An MP3 of silent MPEG-1 layer III frames, without tags.</summary>
        static byte[] Mp3()
        {
            var data = new byte[417 * 20];
            for (int i = 0; i < data.Length; i += 417)
            {
                data[i] = 0xFF; data[i + 1] = 0xFB; data[i + 2] = 0x90; data[i + 3] = 0x64;
            }
            return data;
        }

        string EditTags(params string[] files)
        {
            _device.Run("menu select");
            foreach (var f in files)
                _device.Run("select lstFiles " + f);
            return Run("menu tags", p => p.Contains("== EditIDTag"));
        }

        Id3.Id3Tag TagOf(string file)
        {
            using (var stream = File.OpenRead(Path.Combine(_pictures, file)))
                return new Id3.Mp3Stream(stream, Id3.Mp3Permissions.Read).GetTag(Id3.Id3TagFamily.Version2x);
        }

        [Fact]
        public void Mp3TagsOfSeveralFilesAreWrittenAndReadBack()
        {
            foreach (var f in new[] { "0.mp3", "a.mp3", "b.mp3" })
                File.WriteAllBytes(Path.Combine(_pictures, f), Mp3());
            TrialHelper._isTrial = false;
            OpenPhoneStorage();

            // Files without tags: the form is empty; with several files the title is left unchecked.
            var page = EditTags("a.mp3", "b.mp3");
            Assert.Contains("txtFileName: a.mp3, b.mp3", page);
            Assert.Contains("[ ] Title [] [x] Track [] [x] Artist [] [x] Contributors [] [x] Album [] [x] Year []", page);
            _device.Run("type txtTrack 3");
            _device.Run("type txtArtist The Band");
            _device.Run("type txtContributors Ann;Bob");
            _device.Run("type txtAlbum First");
            _device.Run("type txtYear 1999");
            _device.Run("select lstGenres Rock");
            Run("menu save", p => p.Contains("== MainPage"));
            Assert.Null(TagOf("a.mp3").Title.Value);
            Assert.Equal(new[] { 3, 4 }, new[] { TagOf("a.mp3").Track.Value, TagOf("b.mp3").Track.Value });
            Assert.Equal("17", TagOf("b.mp3").Genre.Value);

            // One file's tags read back into the form; its title is written.
            page = EditTags("b.mp3");
            Assert.Contains("[x] Title [] [x] Track [4] [x] Artist [The Band] [x] Contributors [Ann;Bob;] [x] Album [First] [x] Year [1999]", page);
            _device.Run("type txtTitle Second Song");
            Run("menu save", p => p.Contains("== MainPage"));
            Assert.Equal(new[] { "The Band", "First", "Second Song" }, new[] { TagOf("b.mp3").Band.Value, TagOf("b.mp3").Album.Value, TagOf("b.mp3").Title.Value });
            // No ID3v1 tag with older values beside it, as players that read ID3v1 would show.
            using (var file = TagLib.File.Create(Path.Combine(_pictures, "b.mp3")))
                Assert.Equal(TagLib.TagTypes.Id3v2, file.TagTypesOnDisk);

            // An untagged file is filled from another one picked from the list.
            page = EditTags("0.mp3", "b.mp3");
            Assert.Contains("[x] Artist [] [x] Contributors [] [x] Album []", page);
            page = Run("menu fill from file", p => p.Contains("popup"));
            page = Run("tap mainList 1", p => p.Contains("Album [First]"));
            Assert.Contains("[x] Artist [The Band] [x] Contributors [Ann;Bob;] [x] Album [First] [x] Year [1999]", page);

            // A file gone since it was chosen: saving says so and the page stays with the edits.
            File.Delete(Path.Combine(_pictures, "0.mp3"));
            page = Run("menu save", p => p.Contains("message box"));
            Assert.Contains(PocketFtpServer.Resources.AppResources.txt_UnableToSaveChanges, page);
            page = _device.Run("answer ok");
            Assert.Contains("== EditIDTag", page);
            Assert.Contains("Album [First]", page);
        }

        [Fact]
        public void TextFileShowsItsText()
        {
            File.WriteAllText(Path.Combine(_pictures, "readme.txt"), "first line\nsecond line\n");
            OpenPhoneStorage();
            _device.Run("hold lstFiles readme.txt");
            var page = Run("tap \"view text\"", p => p.Contains("second line"));
            Assert.Contains("== TextEditor", page);
            Assert.Contains("txtEditor: [first line" + Environment.NewLine + "second line" + Environment.NewLine + "]", page);

            // A file gone from its folder since the list was shown: its box closes and the app goes on.
            Run("back", p => p.Contains("== MainPage"));
            File.Delete(Path.Combine(_pictures, "readme.txt"));
            _device.Run("hold lstFiles readme.txt");
            Assert.DoesNotContain("popup", Run("tap \"view text\"", p => p.Contains("== TextEditor") && !p.Contains("popup")));
            Assert.Contains("== MainPage", _device.Run("back"));
        }
    }
}
