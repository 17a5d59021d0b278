/*
 * Tests for a MultiStorageProvider that joins several storages under one root, using the same
 * calls MainPage and its actions make. Each test builds a tree from an isolated-store provider
 * under a random folder and a Windows provider for d:, which points at a temp folder. One test
 * adds a Yandex provider backed by CloudFixture's local server. The tests walk the current folder
 * with ChangeFolder and check the listings, reads, writes, renames, moves and copies across
 * storages. They also check that operations on the root or on unknown names fail instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.IsoStorage;
using WPTcpConnections.FileSystemProviders.MultiStorage;
using WPTcpConnections.FileSystemProviders.Windows;
using WPTcpConnections.FileSystemProviders.Yandex;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The app's one tree over every storage (StaticDB.Provider): the isolated store, the SD card d:\ (a temp
    /// folder here) and a Yandex.Disk account on the local replacement, called as MainPage and its actions call it.
    /// </summary>
    public class MultiStorageTests : IDisposable, IClassFixture<CloudFixture>
    {
        readonly CloudFixture _cloud;
        /// <summary>
        /// A random folder name for the isolated store keeps test instances apart. _isoLocal is
        /// where its files land on disk.
        /// </summary>
        readonly string _isoRoot = "m" + Guid.NewGuid().ToString("N");
        readonly string _drive = Path.Combine(Path.GetTempPath(), "d" + Guid.NewGuid().ToString("N"));
        readonly string _isoLocal;
        /// <summary>
        /// Providers are added in the constructor, so every test starts with the two storages and
        /// the view at the root.
        /// </summary>
        readonly MultiStorageProvider _multi = new MultiStorageProvider(Guid.NewGuid());

        public MultiStorageTests(CloudFixture cloud)
        {
            _cloud = cloud;
            Directory.CreateDirectory(_drive);
            // The d: drive of the Windows provider resolves through PHONE_DRIVE_D to this test's
            // temp folder.
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", _drive);
            _isoLocal = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, _isoRoot);
            _multi.AddProvider(new IsoStorageProvider(_isoRoot, @"\", Guid.NewGuid()));
            _multi.AddProvider(new WindowsProvider(@"d:\", Guid.NewGuid(), false));
        }

        public void Dispose()
        {
            Directory.Delete(_drive, true);
            if (Directory.Exists(_isoLocal))
                Directory.Delete(_isoLocal, true);
        }

        async Task<List<string>> Names()
        {
            // Names in the current folder are sorted ordinally, so ".." comes before capitals and
            // capitals before lower case, which gives "..", "Docs", "b.txt".
            return (await _multi.GetItems(false)).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        async Task<FileSystemItem> Item(string name)
        {
            // Single throws if the name is missing or appears twice, which fails the test.
            return (await _multi.GetItems(false)).Single(i => i.Name == name);
        }

        static string Read(Stream stream)
        {
            // The reader disposes the stream, so the streams returned by OpenRead are closed after
            // each read.
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Theory]
        [InlineData("Local Storage")]
        [InlineData("SD Card")]
        public async Task EntersReadsWritesAndLeavesEachStorage(string storage)
        {
            // At the root the storages are the items, and files cannot be created there.
            Assert.Equal(new[] { "Local Storage", "SD Card" }, await Names());
            Assert.True(_multi.IsRootFolder);
            Assert.False(_multi.CanCreateFiles);

            Assert.True(_multi.ChangeFolder(storage));
            Assert.Same(_multi.GetProvider(storage), _multi.CurrentProvider);
            // A fresh storage lists only "..", which leads back to the root.
            Assert.Equal(new[] { ".." }, await Names());
            Assert.True(_multi.CreateFolder("Docs", ""));
            Assert.True(_multi.ChangeFolder("Docs"));
            // CurrentFolder is the storage name plus the path inside it, with no leading
            // backslash.
            Assert.Equal(storage + @"\Docs", _multi.CurrentFolder);
            using (var stream = _multi.OpenFile("a.txt", FileMode.Create, FileAccess.Write))
                stream.Write(Encoding.UTF8.GetBytes("hello"));
            var file = await Item("a.txt");
            Assert.True(await _multi.IsSameFolder(file));
            Assert.Equal("hello", Read(await _multi.OpenRead(file)));

            Assert.True(_multi.RenameFile(file, "b.txt"));
            Assert.Equal(new[] { "b.txt" }, await Names());
            Assert.True(_multi.ChangeFolder(".."));
            Assert.Equal(new[] { "..", "Docs" }, await Names());
            var docs = await Item("Docs");
            Assert.Equal(new[] { "b.txt" }, (await _multi.EnumerateAllItems(docs, new CancellationTokenSource())).Select(i => i.Name));
            // The single file found under Docs is moved by name into the current folder, the top
            // of the storage.
            Assert.True(_multi.MoveItem((await _multi.EnumerateAllItems(docs, null)).Single(), "b.txt"));
            Assert.Equal(new[] { "..", "Docs", "b.txt" }, await Names());
            Assert.True(await _multi.DeleteFileItem(await Item("b.txt")));
            Assert.True(_multi.ChangeFolder("Docs"));
            Assert.True(await _multi.IsSubfolder(docs));
            Assert.True(_multi.ChangeFolder(".."));
            // The second ".." leaves the storage for the root, where CurrentProvider becomes null.
            Assert.True(_multi.ChangeFolder(".."));
            Assert.True(_multi.IsRootFolder);
            Assert.Null(_multi.CurrentProvider);
            Assert.Equal(new[] { "Local Storage", "SD Card" }, await Names());
        }

        /// <summary>As PasteFileAction: the copied folder and every file under it, by stream, into the current folder.</summary>
        async Task Paste(FileSystemItem folder)
        {
            // The folder itself goes first so that it is created too, followed by everything under
            // it in enumeration order.
            var all = new List<FileSystemItem> { folder };
            all.AddRange(await folder.Owner.EnumerateAllItems(folder, new CancellationTokenSource()));
            // OrderBy is stable, so items of the same Type keep their enumeration order.
            foreach (var item in all.OrderBy(x => x.Type))
                if (item.Type == FileSystemItemType.fsiFolder)
                    Assert.True(_multi.CreateFolder(item.EnumRelativePath + item.Name, ""));
                else if (_multi.CanCreateFiles)
                    using (var from = await item.Owner.OpenRead(item))
                    using (var to = _multi.OpenFile(item.EnumRelativePath + Path.GetFileName(item.Name), FileMode.Create, FileAccess.Write))
                        from.CopyTo(to);
                else
                    Assert.True(await _multi.UploadFileStream(item.EnumRelativePath + Path.GetFileName(item.Name), await item.Owner.OpenRead(item), item.FileSize, null, new CancellationTokenSource()));
        }

        [Fact]
        public async Task CopiesAndCutsBetweenStorages()
        {
            Directory.CreateDirectory(Path.Combine(_drive, "Docs", "Sub"));
            File.WriteAllText(Path.Combine(_drive, "Docs", "a.txt"), "from the card");
            File.WriteAllText(Path.Combine(_drive, "Docs", "Sub", "c.txt"), "deeper");
            Assert.True(_multi.ChangeFolder("SD Card"));
            var docs = await Item("Docs");

            // A leading backslash makes the path absolute from the root, whatever the current
            // folder is.
            Assert.True(_multi.ChangeFolder(@"\Local Storage"));
            await Paste(docs);
            Assert.Equal("from the card", File.ReadAllText(Path.Combine(_isoLocal, "Docs", "a.txt")));
            Assert.Equal("deeper", File.ReadAllText(Path.Combine(_isoLocal, "Docs", "Sub", "c.txt")));
            Assert.True(_multi.ChangeFolder(@"\Local Storage\Docs\Sub"));
            Assert.Equal(new[] { "c.txt" }, await Names());
            // From Local Storage\Docs\Sub, three ".." steps reach the root, and the path then goes
            // down into SD Card\Docs.
            Assert.True(_multi.ChangeFolder(@"..\..\..\SD Card\Docs"));
            Assert.Equal(@"SD Card\Docs", _multi.CurrentFolder);
            Assert.False(_multi.ChangeFolder(@"\SD Card\Nowhere"));
            Assert.False(_multi.ChangeFolder(@"\Local Storage\Nowhere"));
            Assert.Equal(new[] { "Sub", "a.txt" }, await Names());
            // A rename within the other storage, both names naming it.
            Assert.True(_multi.Rename(@"\Local Storage\Docs\Sub\c.txt", @"\Local Storage\Docs\Sub\d.txt"));
            Assert.True(File.Exists(Path.Combine(_isoLocal, "Docs", "Sub", "d.txt")));
            Assert.True(File.Exists(Path.Combine(_drive, "Docs", "Sub", "c.txt")));

            // A cut by name from one storage to the other.
            Assert.True(_multi.Rename(@"\Local Storage\Docs\a.txt", @"\SD Card\b.txt"));
            Assert.False(File.Exists(Path.Combine(_isoLocal, "Docs", "a.txt")));
            Assert.Equal("from the card", File.ReadAllText(Path.Combine(_drive, "b.txt")));
            // GetItems with a path lists that folder without a ChangeFolder call.
            Assert.Equal(new[] { "Sub", "a.txt" }, (await _multi.GetItems(@"\SD Card\Docs", false)).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
            // A storage left in a subfolder by the changes above opens again at its top.
            Assert.True(_multi.ChangeFolder(@"\"));
            Assert.True(_multi.ChangeFolder("Local Storage"));
            Assert.Equal(new[] { "..", "Docs" }, await Names());
        }

        [Fact]
        public async Task BrowsesACloudAccountBesideThePhoneStorages()
        {
            // The fixture's new account already holds Docs with a.txt ("alpha") and b.txt, as the
            // later listings and reads show.
            string account = _cloud.NewAccount("yandex");
            Directory.CreateDirectory(Path.Combine(_drive, "Card", "Sub"));
            File.WriteAllText(Path.Combine(_drive, "Card", "Sub", "c.txt"), "charlie");
            _multi.AddProvider(new YandexProvider("app", "pass", "Signing in", "me", Guid.NewGuid()));
            Assert.Equal(new[] { "Local Storage", "SD Card", "Yandex.disk (me)" }, await Names());

            Assert.True(_multi.ChangeFolder("Yandex.disk (me)"));
            Assert.Equal(new[] { "..", "Docs", "b.txt" }, await Names());
            // The cloud account cannot create files, so OpenFile returns null and a rename that
            // moves a card file into it fails, leaving the source in place.
            Assert.False(_multi.CanCreateFiles);
            Assert.Null(_multi.OpenFile("x.txt", FileMode.Create, FileAccess.Write));
            Assert.False(_multi.Rename(@"\SD Card\Card\Sub\c.txt", @"\Yandex.disk (me)\c.txt"));
            Assert.True(File.Exists(Path.Combine(_drive, "Card", "Sub", "c.txt")));

            // Copy a folder of the card into the account (CreateFolder and UploadFileStream), then the account's Docs onto the card.
            Assert.True(_multi.ChangeFolder(@"\SD Card"));
            var card = await Item("Card");
            Assert.True(_multi.ChangeFolder(@"\Yandex.disk (me)\Docs"));
            Assert.Equal(@"Yandex.disk (me)\Docs", _multi.CurrentFolder);
            // Because CanCreateFiles is false here, Paste takes its UploadFileStream branch for
            // the files.
            await Paste(card);
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(account, "Docs", "Card", "Sub", "c.txt")));
            var a = await Item("a.txt");
            Assert.Equal("alpha", Read(await _multi.OpenRead(a)));
            Assert.True(await _multi.IsSameFolder(a));
            Assert.True(await _multi.DeleteFileItem(await Item("Card")));
            Assert.False(Directory.Exists(Path.Combine(account, "Docs", "Card")));
            Assert.True(_multi.ChangeFolder(".."));
            var docs = await Item("Docs");
            // From the account's top, ".." reaches the root, and the path then goes down into SD
            // Card.
            Assert.True(_multi.ChangeFolder(@"..\SD Card"));
            await Paste(docs);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_drive, "Docs", "a.txt")));

            Assert.True(_multi.ChangeFolder(@"\Yandex.disk (me)"));
            Assert.True(_multi.ChangeFolder(".."));
            Assert.True(_multi.IsRootFolder);
        }

        [Fact]
        public async Task RefusesFileWorkAtTheRootAndInUnknownStorages()
        {
            // The first item at the root is a storage entry, not a file or folder inside a
            // storage.
            var storage = (await _multi.GetItems(false)).First();
            Assert.False(_multi.UpdateFileAttributes(storage));
            Assert.True(_multi.DirectoryExists("SD Card"));
            Assert.False(_multi.FileExists(@"\"));
            // Listing a storage by name leaves the view at the root.
            Assert.Empty(await _multi.GetItems("SD Card", false));
            Assert.False(_multi.ChangeFolder("Nowhere"));
            Assert.False(_multi.ChangeFolder(@"\Nowhere\Docs"));
            Assert.True(_multi.IsRootFolder);
            Assert.Null(_multi.OpenFile("a.txt", FileMode.Create, FileAccess.Write));
            Assert.False(await _multi.DeleteFileItem(storage));
            Assert.False(await _multi.IsSubfolder(storage));
            Assert.False(await _multi.IsSameFolder(storage));
            Assert.Empty(await _multi.EnumerateAllItems(storage, null));
            Assert.False(await _multi.UploadFileStream("a.txt", new MemoryStream(), 0, null, null));
            Assert.Null(await _multi.OpenRead(storage));
            // GetFirstPhysicalStorage returns one of the two phone storages.
            Assert.Contains(_multi.GetFirstPhysicalStorage(), new[] { _multi.GetProvider("Local Storage"), _multi.GetProvider("SD Card") });

            // A second storage under a taken name is not added; removing the open storage goes back to the root.
            var iso = _multi.GetProvider("Local Storage");
            // The added provider also uses the name "Local Storage", so the first provider is
            // kept. Its isolated-store folder is deleted by hand because Dispose only removes
            // _isoLocal.
            _multi.AddProvider(new IsoStorageProvider(_isoRoot + "x", @"\", Guid.NewGuid()));
            Assert.Same(iso, _multi.GetProvider("Local Storage"));
            Directory.Delete(_isoLocal + "x");
            Assert.True(_multi.ChangeFolder("Local Storage"));
            _multi.RemoveProvider("Local Storage");
            Assert.True(_multi.IsRootFolder);
            Assert.Null(_multi.CurrentProvider);
            Assert.Equal(new[] { "SD Card" }, await Names());
        }
    }
}
