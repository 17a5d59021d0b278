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
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The app's one tree over every storage (StaticDB.Provider): the isolated store and the SD card d:\ (a temp
    /// folder here), called as MainPage and its actions call it.
    /// </summary>
    public class MultiStorageTests : IDisposable
    {
        readonly string _isoRoot = "m" + Guid.NewGuid().ToString("N");
        readonly string _drive = Path.Combine(Path.GetTempPath(), "d" + Guid.NewGuid().ToString("N"));
        readonly string _isoLocal;
        readonly MultiStorageProvider _multi = new MultiStorageProvider(Guid.NewGuid());

        public MultiStorageTests()
        {
            Directory.CreateDirectory(_drive);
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
            return (await _multi.GetItems(false)).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        async Task<FileSystemItem> Item(string name)
        {
            return (await _multi.GetItems(false)).Single(i => i.Name == name);
        }

        static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Theory]
        [InlineData("Local Storage")]
        [InlineData("SD Card")]
        public async Task EntersReadsWritesAndLeavesEachStorage(string storage)
        {
            Assert.Equal(new[] { "Local Storage", "SD Card" }, await Names());
            Assert.True(_multi.IsRootFolder);
            Assert.False(_multi.CanCreateFiles);

            Assert.True(_multi.ChangeFolder(storage));
            Assert.Same(_multi.GetProvider(storage), _multi.CurrentProvider);
            Assert.Equal(new[] { ".." }, await Names());
            Assert.True(_multi.CreateFolder("Docs", ""));
            Assert.True(_multi.ChangeFolder("Docs"));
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
            Assert.True(_multi.MoveItem((await _multi.EnumerateAllItems(docs, null)).Single(), "b.txt"));
            Assert.Equal(new[] { "..", "Docs", "b.txt" }, await Names());
            Assert.True(await _multi.DeleteFileItem(await Item("b.txt")));
            Assert.True(_multi.ChangeFolder("Docs"));
            Assert.True(await _multi.IsSubfolder(docs));
            Assert.True(_multi.ChangeFolder(".."));
            Assert.True(_multi.ChangeFolder(".."));
            Assert.True(_multi.IsRootFolder);
            Assert.Null(_multi.CurrentProvider);
            Assert.Equal(new[] { "Local Storage", "SD Card" }, await Names());
        }

        [Fact]
        public async Task CopiesAndCutsBetweenStorages()
        {
            File.WriteAllText(Path.Combine(_drive, "a.txt"), "from the card");
            Assert.True(_multi.ChangeFolder("SD Card"));
            var file = await Item("a.txt");

            // Paste of a copied file into the other storage: the source's stream into a file of the current one.
            Assert.True(_multi.ChangeFolder(@"\Local Storage"));
            using (var from = await file.Owner.OpenRead(file))
            using (var to = _multi.OpenFile(file.Name, FileMode.Create, FileAccess.Write))
                from.CopyTo(to);
            Assert.Equal("from the card", File.ReadAllText(Path.Combine(_isoLocal, "a.txt")));

            // A cut: the name moves from one storage to the other.
            Directory.CreateDirectory(Path.Combine(_drive, "Docs"));
            Assert.True(_multi.Rename(@"\Local Storage\a.txt", @"\SD Card\Docs\b.txt"));
            Assert.False(File.Exists(Path.Combine(_isoLocal, "a.txt")));
            Assert.Equal(new[] { "b.txt" }, (await _multi.GetItems(@"\SD Card\Docs", false)).Select(i => i.Name));
            Assert.Equal("from the card", File.ReadAllText(Path.Combine(_drive, "Docs", "b.txt")));
        }

        [Fact]
        public async Task RefusesFileWorkAtTheRootAndInUnknownStorages()
        {
            var storage = (await _multi.GetItems(false)).First();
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
        }
    }
}
