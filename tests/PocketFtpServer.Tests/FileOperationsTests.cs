/*
 * Drives the app's main page through a scripted Device, sending text commands such as hold, tap,
 * menu, select, type and answer, and reading back the page text after each one. The phone's drives
 * C and D are folders under a fresh temp tree, which the PHONE_DRIVE_ environment variables point
 * at. The constructor seeds Pictures with a.txt and Docs/d.txt and clears the app settings.
 * OpenPhoneStorage starts the app, and Run polls with short waits until the page shows what a step
 * expects. The asserts check both the listed names, read through Phone.Items, and the real files
 * on disk. Dispose stops the device, restores the trial flag and settings, and deletes the whole
 * tree.
 */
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
        /// <summary>
        /// A new root for each test instance, so tests never share files; Dispose deletes it
        /// recursively.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tests expect opening "Phone's Storage" to list this folder: "..", "Docs" and "a.txt"
        /// after seeding.
        /// </summary>
        readonly string _pictures;
        /// <summary>
        /// Owns the running app for this test; every Run goes through it, and Dispose disposes it.
        /// </summary>
        readonly Device _device = new Device("PocketFtpServer");

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from this same seeded
        /// tree and from empty settings.
        /// </summary>
        public FileOperationsTests()
        {
            _pictures = Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures");
            // Creating Docs also creates every parent folder down from the temp root, so no other
            // CreateDirectory call is needed for drive c.
            Directory.CreateDirectory(Path.Combine(_pictures, "Docs"));
            File.WriteAllText(Path.Combine(_pictures, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_pictures, "Docs", "d.txt"), "delta");
            // Drive d is pointed at but not created here; the abort test creates it before it
            // needs the SD Card entry.
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            // Clear and then Save, so settings persisted by an earlier test are not read back by
            // this one.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            // The upper bound for any single device command; the abort test lowers it for one step
            // and then restores it.
            _device.MaxWait = TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// The device is disposed first, before the folders it worked on are deleted.
        /// </summary>
        public void Dispose()
        {
            _device.Dispose();
            // Puts the trial flag back to true, so a later test is gated unless OpenPhoneStorage
            // clears the flag.
            TrialHelper._isTrial = true;
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            // The recursive delete also removes whatever a test moved or copied onto drive d.
            Directory.Delete(_phone, true);
        }

        /// <summary>Does the command; work the app left to other threads is waited for until the page shows the text.</summary>
        string Run(string command, string until = null)
        {
            // A null `until` gives a null predicate, so the other overload returns right after the
            // command and never polls. The cast gives the conditional a common type between null
            // and the lambda.
            return Run(command, until == null ? (Func<string, bool>)null : p => p.Contains(until));
        }

        /// <summary>Does the command; work the app left to other threads is waited for until the page is done.</summary>
        string Run(string command, Func<string, bool> done)
        {
            // The page text the command itself returns; without polling, this is the result.
            var page = _device.Run(command);
            // Polls with "wait 0.2" until `done` is true or 30 seconds have passed. On timeout the
            // last page is returned anyway, and the caller's assertion then fails.
            for (var end = DateTime.UtcNow.AddSeconds(30); done != null && !done(page) && DateTime.UtcNow < end;)
                page = _device.Run("wait 0.2");
            
            return page;
        }

        /// <summary>Starts the app and opens the phone's storage; the trial gate is cleared unless asked not to.</summary>
        string OpenPhoneStorage(bool trial = false)
        {
            // Set before Phone.Start so the started app sees it; the default false lets file
            // operations run without the trial dialog.
            TrialHelper._isTrial = trial;
            Phone.Start(_device);
            // "Docs" appearing shows the storage listing has loaded, so later commands act on real
            // items.
            return Run("select lstFiles \"Phone's Storage\"", "Docs");
        }

        /// <summary>
        /// The predicate holds only once the list shows exactly these names in this order, so Run
        /// waits for the final listing and not for an earlier one.
        /// </summary>
        static Func<string, bool> Listed(params string[] names)
        {
            // SequenceEqual is order-sensitive, so this also checks the app's sort order.
            return p => Phone.Items(p, "lstFiles").SequenceEqual(names);
        }

        /// <summary>
        /// Button texts come from the app's resources, so the answer commands match the dialog
        /// buttons whatever the resource strings are.
        /// </summary>
        static string Yes { get { return Resources.AppResources.txt_yes; } }
        static string Ok { get { return Resources.AppResources.txt_ok; } }

        [Fact]
        public void TrialGatesDeleteAndShowsTheTrialDialog()
        {
            // Trial mode is on, so the delete is expected to show the trial help text instead of
            // the confirmation.
            OpenPhoneStorage(trial: true);
            Run("hold lstFiles a.txt");
            var page = Run("tap delete", Resources.AppResources.txt_TrialHelpText);
            Assert.Contains(Resources.AppResources.txt_TrialHelpText, page);
            // Answering yes is expected to lead to the marketplace detail task instead of any file
            // action.
            page = Run("answer " + Yes, "marketplace detail task");
            Assert.Contains("marketplace detail task", page);
            // The file must still exist, because the trial gate stops the delete.
            Assert.True(File.Exists(Path.Combine(_pictures, "a.txt")));
        }

        [Fact]
        public void DeleteOneItemAfterConfirmation()
        {
            OpenPhoneStorage();
            // Holding an item opens its context menu, where delete is offered.
            Run("hold lstFiles a.txt");
            var page = Run("tap delete", Resources.AppResources.txt_DeleteFileAndFolders);
            Assert.Contains(Resources.AppResources.txt_DeleteFileAndFolders, page);
            // Waits until a.txt has left the list, leaving only ".." and Docs.
            page = Run("answer " + Yes, Listed("..", "Docs"));
            Assert.Equal(new[] { "..", "Docs" }, Phone.Items(page, "lstFiles"));
            Assert.False(File.Exists(Path.Combine(_pictures, "a.txt")));
        }

        [Fact]
        public void DeleteTheSelection()
        {
            OpenPhoneStorage();
            // Turns on multi-select, so the following selects mark items instead of opening them.
            Run("menu select");
            Run("select lstFiles a.txt");
            // Marking the folder Docs is allowed alongside the file a.txt.
            Run("select lstFiles Docs");
            Run("menu delete", Resources.AppResources.txt_DeleteFileAndFolders);
            var page = Run("answer " + Yes, Listed(".."));
            Assert.Equal(new[] { ".." }, Phone.Items(page, "lstFiles"));
            // Pictures is left empty: the folder Docs went with its content d.txt.
            Assert.Empty(Directory.EnumerateFileSystemEntries(_pictures));
        }

        [Fact]
        public void RenameRefusesASlashThenRenames()
        {
            OpenPhoneStorage();
            Run("hold lstFiles a.txt");
            Run("tap rename", Resources.AppResources.txt_NewName);
            // A name containing a slash is offered first; the app must refuse it with the
            // invalid-name message.
            Run("type messageBox x/b.txt");
            var page = Run("answer " + Ok);
            Assert.Contains(Resources.AppResources.txt_InvalidFileName, page);
            // A name longer than the storage takes: the error is told and the wait box is closed.
            Run("type messageBox " + new string('b', 300) + ".txt");
            // The long name is 300 letters plus ".txt", 304 characters in all. The app shows the
            // unable-to-rename error.
            Run("answer " + Ok, Resources.AppResources.txt_UnableToRename);
            // After the error is dismissed, the "Renaming" wait text must be gone from the page.
            Assert.DoesNotContain(Resources.AppResources.txt_Renaming, Run("answer " + Ok));

            // Both failures left a.txt in place, so it can be renamed again from the start.
            Run("hold lstFiles a.txt");
            Run("tap rename", Resources.AppResources.txt_NewName);
            Run("type messageBox b.txt");
            page = Run("answer " + Ok, Listed("..", "Docs", "b.txt"));
            Assert.Equal(new[] { "..", "Docs", "b.txt" }, Phone.Items(page, "lstFiles"));
            // The rename keeps the content, so b.txt still reads "alpha".
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "b.txt")));
        }

        [Fact]
        public void CutAndPasteMovesIntoAnotherFolder()
        {
            OpenPhoneStorage();
            Run("hold lstFiles a.txt");
            // Waits until the page offers "[paste]", which the cut makes available.
            Run("tap cut", "[paste]");
            // Opens Docs and waits until its file d.txt shows.
            Run("select lstFiles Docs", "d.txt");
            // A paste of cut items asks for confirmation before moving.
            Run("menu paste", Resources.AppResources.txt_MoveItemsHere);
            var page = Run("answer " + Yes, Listed("a.txt", "d.txt"));
            Assert.Equal(new[] { "a.txt", "d.txt" }, Phone.Items(page, "lstFiles"));
            // A move leaves nothing at the source; the next line checks the content arrived in
            // Docs.
            Assert.False(File.Exists(Path.Combine(_pictures, "a.txt")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "Docs", "a.txt")));
        }

        [Fact]
        public void CutTwoFoldersAndPasteIntoTheSecond()
        {
            // A second folder, so both marked items are folders and one of them is also the paste
            // target.
            Directory.CreateDirectory(Path.Combine(_pictures, "Music"));
            OpenPhoneStorage();
            Run("menu select");
            Run("select lstFiles Docs");
            Run("select lstFiles Music");
            Run("menu cut", "[paste]");
            // Opens Music, one of the cut items, and waits until the current path shows it.
            Run("select lstFiles Music", "txtCurrent: Phone's Storage\\Music");
            Run("menu paste", Resources.AppResources.txt_MoveItemsHere);
            // Docs moves in; Music cannot move into itself, and the move's box closes all the same.
            var page = Run("answer " + Yes, Listed("..", "Docs"));
            // Even with one item failing, the "Moving" text must be gone once the list settles.
            Assert.DoesNotContain(Resources.AppResources.txt_Moving, page);
            Assert.Equal("delta", File.ReadAllText(Path.Combine(_pictures, "Music", "Docs", "d.txt")));
            // Music stays at its place in Pictures: it was not moved into itself.
            Assert.True(Directory.Exists(Path.Combine(_pictures, "Music")));
        }

        [Fact]
        public void CopyAndPasteInsideOneStorageAndRefusedInTheSameFolder()
        {
            OpenPhoneStorage();
            Run("menu select");
            Run("select lstFiles Docs");
            Run("menu copy", "[paste]");
            // Pasting into the folder the items were copied from is refused with a message.
            var page = Run("menu paste", Resources.AppResources.txt_YouCannotPasterInSameFolder);
            Assert.Contains(Resources.AppResources.txt_YouCannotPasterInSameFolder, page);
            Run("answer " + Ok);

            // Second round: a.txt is copied into Docs. Unlike a move, the copy needs no
            // confirmation within one storage.
            Run("menu select");
            Run("select lstFiles a.txt");
            Run("menu copy");
            Run("select lstFiles Docs", "d.txt");
            // The paste goes straight to the new listing, with no dialog in between.
            page = Run("menu paste", Listed("a.txt", "d.txt"));
            Assert.Equal(new[] { "a.txt", "d.txt" }, Phone.Items(page, "lstFiles"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "Docs", "a.txt")));
            // A copy keeps its source, unlike the cut tests.
            Assert.True(File.Exists(Path.Combine(_pictures, "a.txt")));
        }

        [Fact]
        public void CopyBetweenStoragesThroughTheStreams()
        {
            OpenPhoneStorage();
            Run("menu select");
            Run("select lstFiles Docs");
            Run("menu copy", "[paste]");
            // Goes up to the root, where "Local Storage" is listed beside the phone's storage.
            Run("select lstFiles ..", "Local Storage");
            Run("select lstFiles \"Local Storage\"", "txtCurrent: Local Storage");
            // Pasting across storages asks whether to overwrite files before it starts.
            Run("menu paste", Resources.AppResources.txt_OverwriteFiles);
            var page = Run("answer " + Ok, p => Phone.Items(p, "lstFiles").Contains("Docs"));
            Assert.Contains("Docs", Phone.Items(page, "lstFiles"));
            // Local Storage is the "ftp" folder of the isolated store. It lies outside the temp
            // tree, so the copied files are deleted here and not by Dispose.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Assert.True(store.FileExists("ftp/Docs/d.txt"));
                store.DeleteFile("ftp/Docs/d.txt");
                store.DeleteDirectory("ftp/Docs");
            }
        }

        [Fact]
        public void AnAbortedPasteOfACutFileKeepsIt()
        {
            // Large enough (read as zeros from a sparse file) that the copy still runs when Abort is tapped.
            string big = Path.Combine(_pictures, "big.bin");
            // 2L << 30 is 2,147,483,648 bytes, 2 GiB.
            using (var f = File.Create(big))
                f.SetLength(2L << 30);
            // Creating drive d's folder makes "SD Card" appear at the root.
            Directory.CreateDirectory(Path.Combine(_phone, "d"));
            OpenPhoneStorage();
            Run("hold lstFiles big.bin");
            Run("tap cut", "[paste]");
            // Back from Pictures to the root, where both storages are listed.
            Run("back", "SD Card");
            Run("select lstFiles \"SD Card\"", "txtCurrent: SD Card");
            Run("menu paste", Resources.AppResources.txt_OverwriteFiles);
            // A short MaxWait makes the answer command return while the copy still runs, with the
            // Abort button showing.
            _device.MaxWait = TimeSpan.FromSeconds(0.3);
            Assert.Contains(Resources.AppResources.txt_Abort, Run("answer " + Ok));
            // Restores the normal bound before the abort, which may take longer to settle.
            _device.MaxWait = TimeSpan.FromSeconds(60);
            // Waits until the "Saving" text has gone, which marks the end of the aborted copy.
            Run("answer " + Resources.AppResources.txt_Abort, p => !p.Contains(Resources.AppResources.txt_Saving));
            // One more second for the app to finish after the abort before the files are checked.
            Run("wait 1");
            // A cut whose copy was aborted keeps its source file.
            Assert.True(File.Exists(big));
            // The target holds only the part written before the abort, less than the full 2 GiB.
            Assert.True(new FileInfo(Path.Combine(_phone, "d", "big.bin")).Length < 2L << 30);
        }

        [Fact]
        public void NewFolderAndNewFilesFromTemplates()
        {
            OpenPhoneStorage();
            Run("menu new");
            // "new folder" asks for a name in a message box.
            Run("tap \"new folder\"", Resources.AppResources.txt_Name);
            Run("type messageBox Letters");
            // Waits until the new folder appears in the list.
            Run("answer " + Ok, "Letters");
            Assert.True(Directory.Exists(Path.Combine(_pictures, "Letters")));

            // Opens Letters and waits until the page shows "Letters" followed by a line break.
            Run("select lstFiles Letters", "Letters\n");
            Run("menu new");
            // The Word template creates "new document.docx", and the app hands that file to the
            // launcher to open.
            var page = Run("tap \"new word file\"", "launcher: open file new document.docx");
            Assert.Contains("launcher: open file new document.docx", page);
            Run("menu new");
            Run("tap \"new text file\"", "new text.txt");
            Run("menu new");
            // After three templates the folder lists all three files in name order.
            page = Run("tap \"new excel file\"", Listed("new document.docx", "new document.xlsx", "new text.txt"));
            Assert.Equal(new[] { "new document.docx", "new document.xlsx", "new text.txt" }, Phone.Items(page, "lstFiles"));
            // The spreadsheet template is a zip package, and it must hold the workbook part
            // "xl/workbook.xml".
            using (var zip = ZipFile.OpenRead(Path.Combine(_pictures, "Letters", "new document.xlsx")))
                Assert.NotNull(zip.GetEntry("xl/workbook.xml"));

            // The app's own store is no folder of the phone's disk: the file is refused with a message.
            Run("menu root", "Local Storage");
            // Local Storage opens to a list holding only "..".
            Run("select lstFiles \"Local Storage\"", "..");
            Run("menu new");
            page = Run("tap \"new text file\"", Resources.AppResources.txt_UnableToStoreFile);
            Assert.Contains(Resources.AppResources.txt_UnableToStoreFile, page);
            // Dismissing the message returns to MainPage.
            Assert.Contains("== MainPage", Run("answer " + Ok));
        }

        [Fact]
        public void CompressTheSelectionAndUnpackIt()
        {
            // A file of a type the app does not know sorts by its name and is marked as any other.
            File.WriteAllBytes(Path.Combine(_pictures, "m.bin"), new byte[] { 1, 2, 3 });
            // The first listing must already place m.bin after a.txt, with ".." and folders first.
            Assert.Equal(new[] { "..", "Docs", "a.txt", "m.bin" }, Phone.Items(OpenPhoneStorage(), "lstFiles"));
            Run("menu select");
            Run("select lstFiles a.txt");
            Run("select lstFiles m.bin");
            Run("select lstFiles Docs");
            // Compressing the marked items asks for the archive name.
            Run("menu zip", Resources.AppResources.txt_ZipFileName);
            Run("type messageBox pack.zip");
            var page = Run("answer " + Ok, "pack.zip");
            Assert.Contains("pack.zip", Phone.Items(page, "lstFiles"));
            // Entry names are put in slash form and sorted ordinally, so the check is independent
            // of separator and archive order. The folder Docs is stored with its file as
            // "Docs/d.txt".
            using (var zip = ZipFile.OpenRead(Path.Combine(_pictures, "pack.zip")))
                Assert.Equal(new[] { "Docs/d.txt", "a.txt", "m.bin" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal));

            // A marked file gone since the list was shown: packing fails, so nothing is deleted.
            Run("menu select");
            Run("select lstFiles a.txt");
            Run("select lstFiles m.bin");
            Run("menu zip", Resources.AppResources.txt_ZipFileName);
            Run("type messageBox lost.zip");
            // Ticks the option to delete the marked files once they are packed.
            Run("tap \"" + Resources.AppResources.txt_DeleteFilesAfterCompressing + "\"");
            // a.txt is removed after it was marked, so packing meets a missing file.
            File.Delete(Path.Combine(_pictures, "a.txt"));
            // Waits until the popup has closed.
            Run("answer " + Ok, p => !p.Contains("popup"));
            Run("wait 0.5");
            // m.bin must survive, because the delete-after option acts only on a successful pack.
            Assert.True(File.Exists(Path.Combine(_pictures, "m.bin")));
            // Writes a.txt back, so Pictures holds the same files as before this round.
            File.WriteAllText(Path.Combine(_pictures, "a.txt"), "alpha");
            Run("back");

            Run("hold lstFiles pack.zip");
            // Unpacking pack.zip creates a folder named "pack" beside it and holds its entries.
            page = Run("tap unpack", p => Phone.Items(p, "lstFiles").Contains("pack"));
            Assert.Contains("pack", Phone.Items(page, "lstFiles"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_pictures, "pack", "a.txt")));
            // Nested entries are restored with their folders, so Docs/d.txt comes back under pack.
            Assert.Equal("delta", File.ReadAllText(Path.Combine(_pictures, "pack", "Docs", "d.txt")));
        }
    }
}
