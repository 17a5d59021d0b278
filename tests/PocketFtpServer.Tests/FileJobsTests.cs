/*
 * Drives the whole app on a Device through text commands, the way a person would. Environment
 * variables point phone drives C and D at a temp tree, and a CloudServer serves the "viewer" Box
 * account from the same tree. The constructor builds the folders and starts the server, and Start
 * launches the app with the Box provider added. Run, Open and Hold send commands and poll the
 * printed output for expected text, and each test then checks the result on disk or in isolated
 * storage. Dispose resets the global state the tests change: settings, the trial flag, the URL
 * variable, temp files, the provider's .cfg and the tree.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CloudServices;
using PhoneDevice;
using PocketFtpServer.Classes;
using Xunit;
using static PocketFtpServer.Tests.MediaPagesTests;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The main page's jobs that hand a file to the phone or take one from it (share a link, open, music
    /// library, ringtone, CSV, photo), done on the device as a person does them over phone drives and a Box
    /// account on the cloud replacement the test makes.
    /// </summary>
    public class FileJobsTests : IDisposable
    {
        /// <summary>
        /// A unique root per test instance, so tests never see one another's files.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly string _pictures;
        readonly string _box;
        readonly CloudServer _cloud;
        readonly WPTcpConnections.FileSystemProviders.BoxProvider _account;
        readonly Device _device = new Device("PocketFtpServer");

        public FileJobsTests()
        {
            _pictures = Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures");
            // The folder name under cloud/box matches the server's Account and the provider's
            // account, "viewer".
            _box = Path.Combine(_phone, "cloud", "box", "viewer");
            Directory.CreateDirectory(_pictures);
            Directory.CreateDirectory(_box);
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            // Cleared settings keep values from earlier runs from changing the app's behaviour.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            _cloud = new CloudServer(Path.Combine(_phone, "cloud")) { Account = "viewer" };
            _cloud.Start();
            // The app finds the cloud server through this variable; Dispose clears it again.
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", _cloud.BaseUrl);
            // A fresh Guid gives the provider its own .cfg, which Dispose deletes.
            _account = new WPTcpConnections.FileSystemProviders.BoxProvider("client", "secret", "Signing in", "viewer", Guid.NewGuid());
            _device.MaxWait = TimeSpan.FromSeconds(60);
        }

        public void Dispose()
        {
            // The device is disposed before the server stops.
            _device.Dispose();
            _cloud.Stop();
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", null);
            // Restores the trial flag that Start clears.
            TrialHelper._isTrial = true;
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(_account.UniqueID + ".cfg"))
                    store.DeleteFile(_account.UniqueID + ".cfg");
                // Only the files in the temp folder are removed; the folder itself stays.
                if (store.DirectoryExists(Temp))
                    foreach (var name in store.GetFileNames(Temp + "/*"))
                        store.DeleteFile(Temp + "/" + name);
            }
            Directory.Delete(_phone, true);
        }

        /// <summary>The app's temp folder in its isolated store (StaticDB.tmpFolderName).</summary>
        const string Temp = "ftp/tmp (will be deleted!)";

        /// <summary>Starts the app over the test's drives with the Box account added, the trial gate cleared.</summary>
        void Start()
        {
            // The trial gate is cleared before the app starts.
            TrialHelper._isTrial = false;
            Phone.Start(_device);
            // Providers are added on the UI thread, as OnUi from MediaPagesTests runs it.
            OnUi(() => StaticDB.MultiProvider.AddProvider(_account));
            // Waits until the refreshed list shows the Box entry.
            Run("menu refresh", "] Box (viewer)\n");
        }

        /// <summary>
        /// Does the command, then waits (at most a minute) until the device has printed the text; gives all it
        /// printed meanwhile, as what the stand-ins tell the device is printed once.
        /// </summary>
        string Run(string command, string until = null)
        {
            // page holds the latest output and all holds everything printed so far; with until
            // null, only one command runs.
            string page = _device.Run(command), all = page;
            // Polls with "wait 0.2" until the text appears or a minute passes.
            for (var end = DateTime.UtcNow.AddMinutes(1); until != null && !all.Contains(until) && DateTime.UtcNow < end;)
                all += "\n" + (page = _device.Run("wait 0.2"));
            // On failure the message shows everything the device printed, so the missing text can
            // be seen in context.
            Assert.True(until == null || all.Contains(until), "No \"" + until + "\" in\n" + all);
            return all;
        }

        string Open(string entry, string until = null)
        {
            // Waits until the entry is listed ("] name") before selecting it, so the select never
            // races the listing.
            Run("wait 0", "] " + entry + "\n");
            return Run("select lstFiles \"" + entry + "\"", until);
        }

        string Hold(string item, string entry, string until)
        {
            // Same as Open: waits for the item, then holds it to open its menu and taps the entry.
            Run("wait 0", "] " + item + "\n");
            Run("hold lstFiles \"" + item + "\"");
            return Run("tap \"" + entry + "\"", until);
        }

        [Fact]
        public async Task ShareALinkToACloudFileThenStopSharingIt()
        {
            File.WriteAllText(Path.Combine(_pictures, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_box, "doc.txt"), "shared text");
            Start();

            // The phone's own storage can neither make a link nor take one back.
            Open("Phone's Storage");
            // Local storage answers a share request with an error box.
            Hold("a.txt", "share link", Resources.AppResources.txt_UnableToGenerateSharedLink);
            // Dismissing the error must not start a request.
            Assert.DoesNotContain(Resources.AppResources.txt_RequestingData, Run("answer " + Resources.AppResources.txt_ok));
            Hold("a.txt", "stop sharing", Resources.AppResources.txt_NoRemoveSharedLinkText);
            Run("answer " + Resources.AppResources.txt_ok);
            Run("back");

            Open("Box (viewer)");
            Hold("doc.txt", "share link", Resources.AppResources.txt_SendByEmail);
            var page = Run("answer \"" + Resources.AppResources.txt_SendByEmail + "\"", "! e-mail compose task");
            // The link is the text after ", body " on the compose-task line.
            string link = page.Split('\n').First(l => l.StartsWith("! e-mail compose task")).Split(", body ")[1].Trim();
            using (var http = new HttpClient())
            {
                Assert.Equal("shared text", await http.GetStringAsync(link));

                Hold("doc.txt", "stop sharing", Resources.AppResources.txt_StopSharingThisItem);
                Run("answer " + Resources.AppResources.txt_yes);
                // Unsharing finishes a little later, so the link is polled up to 100 times with
                // 0.2 s device waits while it still answers OK.
                for (int i = 0; i < 100 && (await http.GetAsync(link)).StatusCode == HttpStatusCode.OK; i++)
                    Run("wait 0.2");
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(link)).StatusCode);
            }
        }

        [Fact]
        public void OpenALocalFileAndACloudFileThroughTheTempFolder()
        {
            File.WriteAllText(Path.Combine(_pictures, "a.txt"), "alpha");
            // Written before Start so it is listed, then deleted before it is tapped.
            File.WriteAllText(Path.Combine(_pictures, "gone.txt"), "deleted after the listing");
            File.WriteAllText(Path.Combine(_box, "doc.txt"), "cloud text");
            Start();
            Open("Phone's Storage");
            // The launcher line must not flag the file as missing.
            Assert.DoesNotContain("(missing)", Open("a.txt", "! launcher: open file a.txt"));
            // A listed file that is gone by the tap shows the open error (the app goes on).
            File.Delete(Path.Combine(_pictures, "gone.txt"));
            Assert.DoesNotContain("unhandled exception", Open("gone.txt", Resources.AppResources.txt_UnableOpenFile));
            Run("answer " + Resources.AppResources.txt_ok);
            Run("back");

            Open("Box (viewer)");
            // A cloud file is downloaded into the temp folder under its own name, then opened from
            // there.
            Assert.DoesNotContain("(missing)", Open("doc.txt", "! launcher: open file doc.txt"));
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var reader = new StreamReader(store.OpenFile(Temp + "/doc.txt", FileMode.Open)))
                Assert.Equal("cloud text", reader.ReadToEnd());
        }

        [Fact]
        public void SaveACloudSongToTheMusicLibraryAndSetAPhoneSongAsRingtone()
        {
            Mp3(Path.Combine(_box, "song.mp3"), 20, "Song", "Band", "Album", 1);
            Mp3(Path.Combine(_pictures, "ring.mp3"), 20, "Ring", "Band", "Album", 2);
            Mp3(Path.Combine(_pictures, "gone.mp3"), 20, "Gone", "Band", "Album", 3);
            Start();
            Open("Box (viewer)");
            Hold("song.mp3", "save to music", Resources.AppResources.txt_save_trick);
            var page = Run("answer " + Resources.AppResources.txt_yes, Resources.AppResources.txt_stored);
            Assert.Contains("! media library: saved song song.mp3", page);
            // The saved song must match the cloud original byte for byte, in the phone's Music
            // folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_box, "song.mp3")), File.ReadAllBytes(Path.Combine(_phone, "c", "Data", "Users", "Public", "Music", "song.mp3")));
            Run("answer " + Resources.AppResources.txt_ok);
            Run("back");

            Open("Phone's Storage");
            Hold("ring.mp3", "set as ringtone", "! save ringtone task: isostore:/");
            // A phone-storage song is copied into the temp folder before the ringtone task gets
            // it.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.True(store.FileExists(Temp + "/ring.mp3"));
            // A listed song that is gone by then shows the ringtone error (the app goes on).
            File.Delete(Path.Combine(_pictures, "gone.mp3"));
            Assert.DoesNotContain("unhandled exception", Hold("gone.mp3", "set as ringtone", Resources.AppResources.txt_UnableToSetRingtone));
            Run("answer " + Resources.AppResources.txt_ok);
            Run("back");

            // A song of the app's Local Storage is handed over where it is.
            string local = "r" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".mp3";
            string path = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "ftp", local);
            Mp3(path, 20, "Local", "Band", "Album", 3);
            try
            {
                Open("Local Storage");
                // No temp copy is made here: the task gets the song's own isostore path under ftp.
                Hold(local, "set as ringtone", "! save ringtone task: isostore:/ftp/" + local);

                // Gone since the list was shown: saving it to music closes its box and tells the error.
                File.Delete(path);
                Hold(local, "save to music", Resources.AppResources.txt_save_trick);
                Run("answer " + Resources.AppResources.txt_yes, Resources.AppResources.txt_UnableToStoreFile);
                // After the error, no Downloading text remains on screen.
                Assert.DoesNotContain(Resources.AppResources.txt_Downloading, _device.Run("wait 0"));
            }
            finally
            {
                // Deleted again in case the test failed before the file was removed.
                File.Delete(path);
            }
        }

        [Fact]
        public void ACutFileTheCloudRefusesStaysOnThePhone()
        {
            File.WriteAllText(Path.Combine(_pictures, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_box, "a.txt"), "older");
            Start();
            Open("Phone's Storage");
            // After a cut, the paste menu entry appears.
            Hold("a.txt", "cut", "[paste]");
            Run("back");
            Open("Box (viewer)");
            Run("menu paste", Resources.AppResources.txt_OverwriteFiles);
            // After the overwrite is confirmed, the paste fails.
            Run("answer " + Resources.AppResources.txt_ok, Resources.AppResources.txt_PasteFailed);
            // The cut source must survive a failed paste, and the cloud copy must stay unchanged.
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "a.txt")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(_box, "a.txt")));
        }

        [Fact]
        public void ConvertACsvFileToAWorkbookBesideIt()
        {
            // A semicolon-separated file with a quoted field that holds the separator.
            File.WriteAllText(Path.Combine(_pictures, "data.csv"), "name;count\n\"Smith; J\";42\n");
            Start();
            Open("Phone's Storage");
            // The workbook is written beside the CSV and shows up in the listing.
            Hold("data.csv", "convert csv", "] data.xlsx\n");
            using (var zip = ZipFile.OpenRead(Path.Combine(_pictures, "data.xlsx")))
            using (var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
            {
                string xml = sheet.ReadToEnd();
                // The quoted field stays one cell, with its space kept, and 42 is written as a
                // number in B2.
                Assert.Contains("<t xml:space=\"preserve\">Smith; J</t>", xml);
                Assert.Contains("<c r=\"B2\"><v>42</v></c>", xml);
            }
        }

        [Fact]
        public void APhotoFromThePicturesIsUploadedIntoTheCloudFolderAndRefusedAtTheRoot()
        {
            Directory.CreateDirectory(Path.Combine(_pictures, "Camera Roll"));
            // A 16 by 8 JPEG from MediaPagesTests placed in the Camera Roll.
            File.WriteAllBytes(Path.Combine(_pictures, "Camera Roll", "pic.jpg"), Jpeg(16, 8));
            Start();
            // With no folder open, adding a photo is refused.
            Run("menu new");
            Run("tap photo", Resources.AppResources.txt_CannotSavePhoto);
            Run("answer " + Resources.AppResources.txt_ok);

            Open("Box (viewer)");
            Run("menu new");
            Run("tap photo", "popup photoChooser");
            // The picked photo is uploaded into the open Box folder and shows up in its listing.
            Run("select photos \"Camera Roll\\pic.jpg\"", "] pic.jpg");
            // The upload must match the picture byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_pictures, "Camera Roll", "pic.jpg")), File.ReadAllBytes(Path.Combine(_box, "pic.jpg")));
        }

        [Fact]
        public void ANewFileOnTheSdCardLandsOnTheCard()
        {
            Directory.CreateDirectory(Path.Combine(_phone, "d", "Music"));
            Start();
            Open("SD Card");
            // Waits until the title shows that SD Card\Music is current.
            Open("Music", "txtCurrent: SD Card\\Music");
            Run("menu new");
            // A new text file is made in the current folder and opened.
            Run("tap \"new text file\"", "! launcher: open file new text.txt");
            Assert.True(File.Exists(Path.Combine(_phone, "d", "Music", "new text.txt")));
            // Nothing is written to the C drive's pictures.
            Assert.Empty(Directory.EnumerateFileSystemEntries(_pictures));
        }
    }
}
