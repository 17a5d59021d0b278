using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using PhoneDevice;
using PocketFtpServer.Classes;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The file operations of the main page, done on the device as a person does them (item menu, app bar,
    /// multi-select) over phone drives the test makes; each leaves the phone's folders as it should.
    /// </summary>
    public class FileOperationsTests : IDisposable
    {
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly string _pictures;
        readonly Device _device = new Device("PocketFtpServer");

        public FileOperationsTests()
        {
            _pictures = Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures");
            Directory.CreateDirectory(Path.Combine(_pictures, "Docs"));
            File.WriteAllText(Path.Combine(_pictures, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_pictures, "Docs", "d.txt"), "delta");
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            // The storages are made once per process (StaticDB): a test's own call makes them again over its drives.
            if (System.Windows.Application.Current != null)
                typeof(StaticDB).TypeInitializer.Invoke(null, null);
            _device.MaxWait = TimeSpan.FromSeconds(60);
        }

        public void Dispose()
        {
            _device.Dispose();
            TrialHelper._isTrial = true;
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            Directory.Delete(_phone, true);
        }

        static List<string> Items(string page, string name)
        {
            return page.Split('\n').SkipWhile(l => !l.StartsWith(name + ":")).Skip(1)
                .TakeWhile(l => l.StartsWith("  ["))
                .Select(l => l.Substring(l.IndexOf(']') + 1).Trim()).ToList();
        }

        /// <summary>Starts the app and opens the phone's storage; the trial gate is cleared unless asked not to.</summary>
        string OpenPhoneStorage(bool trial = false)
        {
            TrialHelper._isTrial = trial;
            _device.Start();
            return _device.Run("select lstFiles \"Phone's Storage\"");
        }

        [Fact]
        public void TrialGatesDeleteAndShowsTheTrialDialog()
        {
            OpenPhoneStorage(trial: true);
            _device.Run("hold lstFiles a.txt");
            var page = _device.Run("tap delete");
            Assert.Contains(Resources.AppResources.txt_TrialHelpText, page);
            page = _device.Run("answer " + Resources.AppResources.txt_yes);
            Assert.Contains("marketplace detail task", page);
            Assert.True(File.Exists(Path.Combine(_pictures, "a.txt")));
        }

        [Fact]
        public void DeleteOneItemAfterConfirmation()
        {
            OpenPhoneStorage();
            _device.Run("hold lstFiles a.txt");
            var page = _device.Run("tap delete");
            Assert.Contains(Resources.AppResources.txt_DeleteFileAndFolders, page);
            page = _device.Run("answer " + Resources.AppResources.txt_yes);
            Assert.Equal(new[] { "..", "Docs" }, Items(page, "lstFiles"));
            Assert.False(File.Exists(Path.Combine(_pictures, "a.txt")));
        }

        [Fact]
        public void DeleteTheSelection()
        {
            OpenPhoneStorage();
            _device.Run("menu select");
            _device.Run("select lstFiles a.txt");
            _device.Run("select lstFiles Docs");
            _device.Run("menu delete");
            var page = _device.Run("answer " + Resources.AppResources.txt_yes);
            Assert.Equal(new[] { ".." }, Items(page, "lstFiles"));
            Assert.Empty(Directory.EnumerateFileSystemEntries(_pictures));
        }

        [Fact]
        public void RenameRefusesASlashThenRenames()
        {
            OpenPhoneStorage();
            _device.Run("hold lstFiles a.txt");
            _device.Run("tap rename");
            _device.Run("type messageBox x/b.txt");
            var page = _device.Run("answer " + Resources.AppResources.txt_ok);
            Assert.Contains(Resources.AppResources.txt_InvalidFileName, page);
            _device.Run("type messageBox b.txt");
            page = _device.Run("answer " + Resources.AppResources.txt_ok);
            Assert.Equal(new[] { "..", "Docs", "b.txt" }, Items(page, "lstFiles"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "b.txt")));
        }

        [Fact]
        public void CutAndPasteMovesIntoAnotherFolder()
        {
            OpenPhoneStorage();
            _device.Run("hold lstFiles a.txt");
            _device.Run("tap cut");
            _device.Run("select lstFiles Docs");
            _device.Run("menu paste");
            var page = _device.Run("answer " + Resources.AppResources.txt_yes);
            Assert.Equal(new[] { "..", "a.txt", "d.txt" }, Items(page, "lstFiles"));
            Assert.False(File.Exists(Path.Combine(_pictures, "a.txt")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "Docs", "a.txt")));
        }

        [Fact]
        public void CopyAndPasteInsideOneStorageAndRefusedInTheSameFolder()
        {
            OpenPhoneStorage();
            _device.Run("menu select");
            _device.Run("select lstFiles Docs");
            _device.Run("menu copy");
            var page = _device.Run("menu paste");
            Assert.Contains(Resources.AppResources.txt_DestFolderIsSubfolderOfSource, page);
            _device.Run("answer " + Resources.AppResources.txt_ok);

            _device.Run("menu select");
            _device.Run("select lstFiles a.txt");
            _device.Run("menu copy");
            _device.Run("select lstFiles Docs");
            page = _device.Run("menu paste");
            Assert.Equal(new[] { "..", "a.txt", "d.txt" }, Items(page, "lstFiles"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "Docs", "a.txt")));
            Assert.True(File.Exists(Path.Combine(_pictures, "a.txt")));
        }

        [Fact]
        public void CopyBetweenStoragesThroughTheStreams()
        {
            OpenPhoneStorage();
            _device.Run("menu select");
            _device.Run("select lstFiles Docs");
            _device.Run("menu copy");
            _device.Run("select lstFiles ..");
            _device.Run("select lstFiles \"Local Storage\"");
            _device.Run("menu paste");
            var page = _device.Run("answer " + Resources.AppResources.txt_ok);
            Assert.Contains("Docs", Items(page, "lstFiles"));
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Assert.True(store.FileExists("ftp/Docs/d.txt"));
                store.DeleteFile("ftp/Docs/d.txt");
                store.DeleteDirectory("ftp/Docs");
            }
        }

        [Fact]
        public void NewFolderAndNewFilesFromTemplates()
        {
            OpenPhoneStorage();
            _device.Run("menu new");
            _device.Run("tap \"new folder\"");
            _device.Run("type messageBox Letters");
            var page = _device.Run("answer " + Resources.AppResources.txt_ok);
            Assert.True(Directory.Exists(Path.Combine(_pictures, "Letters")));

            _device.Run("select lstFiles Letters");
            _device.Run("menu new");
            page = _device.Run("tap \"new word file\"");
            Assert.Contains("launcher: open file new document.docx", page);
            _device.Run("menu new");
            _device.Run("tap \"new text file\"");
            _device.Run("menu new");
            page = _device.Run("tap \"new excel file\"");
            page = _device.Run("wait 1");
            Assert.Equal(new[] { "..", "new document.docx", "new document.xlsx", "new text.txt" }, Items(page, "lstFiles"));
            using (var zip = ZipFile.OpenRead(Path.Combine(_pictures, "Letters", "new document.xlsx")))
                Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
        }

        [Fact]
        public void CompressTheSelectionAndUnpackIt()
        {
            OpenPhoneStorage();
            _device.Run("menu select");
            _device.Run("select lstFiles a.txt");
            _device.Run("select lstFiles Docs");
            _device.Run("menu zip");
            _device.Run("type messageBox pack.zip");
            var page = _device.Run("answer " + Resources.AppResources.txt_ok);
            Assert.Contains("pack.zip", Items(page, "lstFiles"));
            using (var zip = ZipFile.OpenRead(Path.Combine(_pictures, "pack.zip")))
                Assert.Equal(new[] { "Docs/d.txt", "a.txt" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n));

            _device.Run("hold lstFiles pack.zip");
            page = _device.Run("tap unpack");
            Assert.Contains("pack", Items(page, "lstFiles"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "pack", "a.txt")));
            Assert.Equal("delta", File.ReadAllText(Path.Combine(_pictures, "pack", "Docs", "d.txt")));
        }
    }
}
