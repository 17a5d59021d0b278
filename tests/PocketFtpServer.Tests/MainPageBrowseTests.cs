/*
 * Builds throwaway phone drives in a temp folder, points PHONE_DRIVE_C and PHONE_DRIVE_D at them
 * and clears the local folder, then starts the app with Phone.Start. It drives the device with
 * text commands and reads each list from the printed page with Phone.Items. ListAfter polls
 * because the list fills off the UI thread. Dispose stops the device, clears saved settings and
 * deletes the drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using PhoneDevice;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The app started by the device as the phone starts it, over phone drives (c:, d:) the test makes: the main
    /// page browses the storages through StaticDB's MultiStorageProvider.
    /// </summary>
    public class MainPageBrowseTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps one run's files out of the next.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly Device _device = new Device("PocketFtpServer");

        public MainPageBrowseTests()
        {
            string pictures = Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures");
            Directory.CreateDirectory(Path.Combine(pictures, "Photos"));
            // 100 bytes against 1, so size order puts b.txt first while name order puts a.txt
            // first.
            File.WriteAllText(Path.Combine(pictures, "a.txt"), new string('a', 100));
            File.WriteAllText(Path.Combine(pictures, "b.txt"), "b");
            Directory.CreateDirectory(Path.Combine(_phone, "d", "Music"));
            // Set before Phone.Start, which rebuilds StaticDB's storages over these drives.
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            // A new user: no saved settings (sort order, start count), no accounts.
            AppPagesTests.ClearLocalFolder();
        }

        public void Dispose()
        {
            _device.Dispose();
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            Directory.Delete(_phone, true);
        }

        /// <summary>The list NAME once it shows the expected items (the load runs off the UI thread), within 10 s.</summary>
        string[] ListAfter(string page, string name, string[] expected)
        {
            // 50 waits of 0.2 s; on timeout the last list is still returned, so the assertion
            // shows what was actually listed.
            for (int i = 0; i < 50 && !Phone.Items(page, name).SequenceEqual(expected); i++)
                page = _device.Run("wait 0.2");
            return Phone.Items(page, name);
        }

        [Fact]
        public void StartListsStoragesEntersOneGoesBackAndSorts()
        {
            var page = Phone.Start(_device);
            Assert.Equal(new[] { "Local Storage", "Phone's Storage", "SD Card" }, ListAfter(page, "lstFiles", new[] { "Local Storage", "Phone's Storage", "SD Card" }));

            page = _device.Run("select lstFiles \"Phone's Storage\"");
            Assert.Equal(new[] { "..", "Photos", "a.txt", "b.txt" }, ListAfter(page, "lstFiles", new[] { "..", "Photos", "a.txt", "b.txt" }));

            _device.Run("menu sort");
            page = _device.Run("tap sortList \"by size\"");
            Assert.Equal(new[] { "..", "Photos", "b.txt", "a.txt" }, ListAfter(page, "lstFiles", new[] { "..", "Photos", "b.txt", "a.txt" }));
            // A second tap on the same order reverses it; ".." and the folder stay ahead of the
            // files either way.
            page = _device.Run("tap sortList \"by size\"");
            Assert.Equal(new[] { "..", "Photos", "a.txt", "b.txt" }, ListAfter(page, "lstFiles", new[] { "..", "Photos", "a.txt", "b.txt" }));

            // The first back only closes the sort popup; the second leaves the storage for the
            // storage list.
            page = _device.Run("back");
            Assert.DoesNotContain("popup sortMenu", page);
            page = _device.Run("back");
            Assert.Equal(new[] { "Local Storage", "Phone's Storage", "SD Card" }, ListAfter(page, "lstFiles", new[] { "Local Storage", "Phone's Storage", "SD Card" }));
        }
    }
}
