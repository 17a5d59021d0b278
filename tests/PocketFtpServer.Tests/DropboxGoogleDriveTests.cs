/*
 * Exercises the Dropbox and Google Drive providers end to end against the local server that
 * CloudFixture runs. Each test asks NewAccount for a fresh account folder and builds a provider
 * under a new Guid. The first GetItems signs in before it lists. Effects are then checked straight
 * in that folder on disk: the asserts expect Docs, Docs\a.txt ("alpha") and b.txt to be there
 * already. Every Guid goes into _ids, so Dispose can remove each provider's saved .cfg from
 * isolated storage, and SavedRecord reads that file back to see which tokens were persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.Dropbox;
using WPTcpConnections.FileSystemProviders.GoogleDrive;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// DropboxProvider and GoogleDriveProvider as AddProvider makes them (account set, then a listing that signs
    /// in through the stand-in browser), against the local replacement of Dropbox API v2 and Drive API v3.
    /// </summary>
    public class DropboxGoogleDriveTests : IClassFixture<CloudFixture>, IDisposable
    {
        /// <summary>
        /// One fixture instance is shared by every test in the class through IClassFixture, so each
        /// test isolates itself by taking its own account from NewAccount.
        /// </summary>
        readonly CloudFixture _cloud;
        /// <summary>
        /// xUnit builds a new class instance per test, so this list starts empty in every test;
        /// _ids[0] is therefore the first provider that test made.
        /// </summary>
        readonly List<Guid> _ids = new List<Guid>();

        public DropboxGoogleDriveTests(CloudFixture cloud) { _cloud = cloud; }

        public void Dispose()
        {
            // Deletes only the .cfg files that exist, since a provider that never signed in may
            // not have saved one.
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (var id in _ids)
                    if (iso.FileExists(id + ".cfg")) iso.DeleteFile(id + ".cfg");
        }

        DropboxProvider NewDropbox()
        {
            // The Guid is appended before construction so _ids.Last() below is this provider's id.
            _ids.Add(Guid.NewGuid());
            return new DropboxProvider("key", "secret", "Signing in", "me", _ids.Last()) { Account = "me" };
        }

        GoogleDriveProvider NewDrive()
        {
            // Same pattern as NewDropbox: record the id first, then hand it to the provider.
            _ids.Add(Guid.NewGuid());
            return new GoogleDriveProvider("id", "secret", "me", _ids.Last()) { Account = "me" };
        }

        static async Task<string> Read(Stream s)
        {
            // Disposing the reader also closes the stream that was passed in.
            using (var r = new StreamReader(s)) return await r.ReadToEndAsync();
        }

        static Stream Text(string s) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// Single throws when the name is missing or appears twice, so a duplicate entry fails the
        /// test too.
        /// </summary>
        static FileSystemItem Named(List<FileSystemItem> items, string name) => items.Single(x => x.Name == name);

        /// <summary>The provider's saved record (its UniqueID.cfg).</summary>
        static BinaryReader SavedRecord(Guid id)
        {
            // The file is copied into memory so the isolated-storage handle is closed before
            // returning, while the returned reader still works after both using blocks.
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
            using (var f = iso.OpenFile(id + ".cfg", FileMode.Open))
            {
                var copy = new MemoryStream();
                f.CopyTo(copy);
                copy.Position = 0;
                return new BinaryReader(copy);
            }
        }

        /// <summary>
        /// Ordinal order sorts by character code: "." (0x2E) &lt; "D" (0x44) &lt; "S" (0x53) &lt;
        /// "b" (0x62), so a listing comes out as "..", "Docs", "Sub", "a.txt", "b.txt" whatever
        /// order the server sends.
        /// </summary>
        static string[] Names(List<FileSystemItem> items) => items.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        [Fact]
        public async Task Dropbox_SignsInThroughTheBrowserAndWalksFolders()
        {
            string dir = _cloud.NewAccount("dropbox");
            // Adds an empty subfolder so the walk has a level below Docs.
            Directory.CreateDirectory(Path.Combine(dir, "Docs", "Sub"));
            var box = NewDropbox();
            // The first listing is what signs in, so IsConnected is only checked after it.
            var root = await box.GetItems(true);
            Assert.True(box.IsConnected());
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(root));
            Assert.Equal(FileSystemItemType.fsiFolder, Named(root, "Docs").Type);

            Assert.True(box.ChangeFolder("Docs"));
            var docs = await box.GetItems(true);
            // Every non-root folder lists ".." as an entry; the root listing above has none.
            Assert.Equal(new[] { "..", "Sub", "a.txt" }, Names(docs));
            // 5 is the byte length of "alpha".
            Assert.Equal(5, Named(docs, "a.txt").FileSize);
            Assert.True(await box.IsSameFolder(Named(docs, "a.txt")));
            Assert.True(box.ChangeFolder("Sub"));
            // With Sub current, Docs from the root listing is an ancestor, so IsSubfolder holds
            // for it.
            Assert.True(await box.IsSubfolder(Named(root, "Docs")));
            // a.txt lives in Docs, which is no longer the current folder.
            Assert.False(await box.IsSameFolder(Named(docs, "a.txt")));
            Assert.True(box.ChangeFolder(".."));
            // CurrentFolder has no leading separator.
            Assert.Equal("Docs", box.CurrentFolder);
            Assert.True(box.ChangeFolder(".."));
            Assert.True(box.IsRootFolder);
        }

        [Fact]
        public async Task Dropbox_UploadDownloadRenameShareDelete()
        {
            string dir = _cloud.NewAccount("dropbox");
            var box = NewDropbox();
            await box.GetItems(true);
            Assert.True(box.ChangeFolder("Docs"));
            // The name is relative to the current folder, and 5 is the byte count of "fresh".
            Assert.True(await box.UploadFileStream("new.txt", Text("fresh"), 5, null, new CancellationTokenSource()));
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "Docs", "new.txt")));

            var uploaded = Named(await box.GetItems(true), "new.txt");
            Assert.Equal("fresh", await Read(await box.OpenRead(uploaded)));
            // RenameFile returns a bool synchronously, so the old file is expected to be gone as
            // soon as it returns.
            Assert.True(box.RenameFile(uploaded, "renamed.txt"));
            Assert.False(File.Exists(Path.Combine(dir, "Docs", "new.txt")));

            var renamed = Named(await box.GetItems(true), "renamed.txt");
            using (var http = new HttpClient())
            {
                // Both links are fetched by a plain HttpClient with no auth header, so they must
                // work without a sign-in.
                Assert.Equal("fresh", await http.GetStringAsync(await box.ShareItem(renamed)));
                Assert.Equal("fresh", await http.GetStringAsync(await box.GetDirectLink(renamed)));
            }
            Assert.True(await box.DeleteFileItem(renamed));
            Assert.False(File.Exists(Path.Combine(dir, "Docs", "renamed.txt")));
        }

        [Fact]
        public async Task Dropbox_CreateFolderMoveCopy()
        {
            string dir = _cloud.NewAccount("dropbox");
            var box = NewDropbox();
            var root = await box.GetItems(true);
            // A folder created at the root; the upload path below is relative to the current
            // folder and uses a backslash separator.
            Assert.True(box.CreateFolder("New", null));
            Assert.True(await box.UploadFileStream(@"New\c.txt", Text("charlie"), 7, null, new CancellationTokenSource()));
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "New", "c.txt")));
            // Creating a folder whose name already exists returns false.
            Assert.False(box.CreateFolder("New", null));

            Assert.True(box.ChangeFolder("Docs"));
            var docs = await box.GetItems(true);
            // An item taken from the root listing is moved into the current folder (Docs) under
            // the same name.
            Assert.True(box.MoveItem(Named(root, "b.txt"), "b.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
            // A target of "\" copies to the root, so a.txt exists in both places afterwards.
            Assert.True(box.CopyItem(Named(docs, "a.txt"), @"\"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "a.txt")));
            // The item goes into the current folder under the name given.
            Assert.True(box.MoveItem(Named(docs, "a.txt"), "c.txt"));
            // The source and target folder are both Docs, so this move amounts to a rename.
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "Docs", "c.txt")));
        }

        [Fact]
        public async Task Dropbox_NewProviderWithoutAccountSavesItsSessionAndWalksTheRoot()
        {
            string dir = _cloud.NewAccount("dropbox");
            Directory.CreateDirectory(Path.Combine(dir, "Docs", "Sub"));
            _ids.Add(Guid.NewGuid());
            // No account name is given, so the saved record's first string is empty.
            var box = new DropboxProvider("key", "secret", "Signing in", null, _ids[0]);
            await box.GetItems(true);
            // The first three strings of the record are the account, an id and the access token,
            // the same order the LoadFromStream inputs in the tests below write.
            var reader = SavedRecord(_ids[0]);
            Assert.Equal("", reader.ReadString());
            reader.ReadString();
            Assert.NotEqual("", reader.ReadString());

            // A null folder is the root; relative paths start at its contents.
            var all = await box.EnumerateAllItems(null, new CancellationTokenSource());
            // Folders are listed alongside files, EnumRelativePath carries the separator, and ".."
            // never appears.
            Assert.Equal(new[] { "Docs", @"Docs\Sub", @"Docs\a.txt", "b.txt" }, all.Select(x => x.EnumRelativePath + x.Name).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public async Task Dropbox_WalkEndsWhenCancelledBeforehandAndFailsWhenAListingFails()
        {
            _cloud.NewAccount("dropbox");
            var box = NewDropbox();
            var docs = Named(await box.GetItems(true), "Docs");
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var walk = box.EnumerateAllItems(docs, cancelled);
            // The ten-second delay is a timeout, so a walk that ignores the cancellation fails the
            // test instead of hanging it.
            Assert.Same(walk, await Task.WhenAny(walk, Task.Delay(10000)));
            Assert.Empty(await walk);

            // A refused token fails the walk instead of giving an empty list.
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // A record with a token the server refuses; the fourth string is left empty.
            w.Write("me"); w.Write("dbid:x"); w.Write("bogus"); w.Write("");
            s.Position = 0;
            box.LoadFromStream(s);
            // Unlike GetItems in the next test, the walk does not sign in again on a refused
            // token; it throws.
            await Assert.ThrowsAnyAsync<Exception>(() => box.EnumerateAllItems(docs, new CancellationTokenSource()));
        }

        [Fact]
        public async Task Dropbox_RefusedTokenSignsInAgainAndSavesTheNewToken()
        {
            _cloud.NewAccount("dropbox");
            var box = NewDropbox();
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write("me"); w.Write("dbid:x"); w.Write("bogus"); w.Write("");
            s.Position = 0;
            box.LoadFromStream(s);

            // With the same refused record loaded, GetItems recovers by signing in again and then
            // lists.
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(await box.GetItems(true)));
            var reader = SavedRecord(_ids[0]);
            // The account name survives the new sign-in, while the token string changes.
            Assert.Equal("me", reader.ReadString());
            reader.ReadString();
            Assert.NotEqual("bogus", reader.ReadString());
        }

        [Fact]
        public async Task GoogleDrive_SignsInThroughTheBrowserAndWalksFolders()
        {
            string dir = _cloud.NewAccount("gdrive");
            Directory.CreateDirectory(Path.Combine(dir, "Docs", "Sub"));
            var drive = NewDrive();
            var root = await drive.GetItems(true);
            Assert.True(drive.IsConnected());
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(root));
            // A fresh Drive provider starts at the root after signing in.
            Assert.True(drive.IsRootFolder);

            Assert.True(drive.ChangeFolder("Docs"));
            var docs = await drive.GetItems(true);
            Assert.Equal(new[] { "..", "Sub", "a.txt" }, Names(docs));
            Assert.Equal(5, Named(docs, "a.txt").FileSize);
            Assert.True(drive.ChangeFolder("Sub"));
            // Sub is empty, so its listing holds only "..".
            Assert.Equal(new[] { ".." }, Names(await drive.GetItems(true)));
            Assert.True(drive.ChangeFolder(".."));
            Assert.Equal("Docs", drive.CurrentFolder);
            // Going back up lists Docs again with the same entries.
            Assert.Equal(new[] { "..", "Sub", "a.txt" }, Names(await drive.GetItems(true)));
            Assert.True(drive.ChangeFolder(".."));
            Assert.True(drive.IsRootFolder);
            // ".." at the root returns false and leaves the folder unchanged.
            Assert.False(drive.ChangeFolder(".."));
            // A name the last listing does not hold lists nothing.
            Assert.Empty(await drive.GetItems("Nope", true));
        }

        [Fact]
        public async Task GoogleDrive_UploadDownloadRenameDelete()
        {
            string dir = _cloud.NewAccount("gdrive");
            var drive = NewDrive();
            await drive.GetItems(true);
            // Uploaded at the root, since no folder has been changed into.
            Assert.True(await drive.UploadFileStream("new.txt", Text("fresh"), 5, null, new CancellationTokenSource()));
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "new.txt")));

            var uploaded = Named(await drive.GetItems(true), "new.txt");
            Assert.Equal("fresh", await Read(await drive.OpenRead(uploaded)));
            // The Drive direct link needs the provider's auth headers, unlike the Dropbox links,
            // so the request goes through SetAuthHeaders.
            var request = WebRequest.CreateHttp(await drive.GetDirectLink(uploaded));
            drive.SetAuthHeaders(request);
            using (var response = request.GetResponse())
                Assert.Equal("fresh", await Read(response.GetResponseStream()));

            Assert.True(drive.RenameFile(uploaded, "renamed.txt"));
            var renamed = Named(await drive.GetItems(true), "renamed.txt");
            // Rename by id is done when it returns.
            Assert.True(drive.Rename(renamed.NativeID, "again.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "again.txt")));
            // Renaming to a name already in the folder (b.txt) returns false.
            Assert.False(drive.Rename(renamed.NativeID, "b.txt"));

            Assert.True(await drive.DeleteFileItem(Named(await drive.GetItems(true), "again.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "again.txt")));
        }

        [Fact]
        public async Task GoogleDrive_CreateFolderMoveCopy()
        {
            string dir = _cloud.NewAccount("gdrive");
            var drive = NewDrive();
            var root = await drive.GetItems(true);
            // No duplicate CreateFolder check is made here, unlike the Dropbox test.
            Assert.True(drive.CreateFolder("New", null));
            Assert.True(await drive.UploadFileStream(@"New\c.txt", Text("charlie"), 7, null, new CancellationTokenSource()));
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "New", "c.txt")));

            Assert.True(drive.ChangeFolder("Docs"));
            var docs = await drive.GetItems(true);
            // An item from the root listing is moved into the current folder, Docs.
            Assert.True(drive.MoveItem(Named(root, "b.txt"), "b.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
            // "/" goes straight to the root from any depth.
            Assert.True(drive.ChangeFolder("/"));
            // The copy lands in the current folder (the root) under the given name, while the Docs
            // original stays.
            Assert.True(drive.CopyItem(Named(docs, "a.txt"), "a.txt"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "a.txt")));
        }

        [Fact]
        public async Task GoogleDrive_RefusedTokenIsRefreshedAndSaved()
        {
            _cloud.NewAccount("gdrive");
            var signedIn = NewDrive();
            await signedIn.GetItems(true);
            var saved = new MemoryStream();
            signedIn.SaveToStream(saved);
            saved.Position = 0;
            var reader = new BinaryReader(saved);
            // The saved layout is an int, the account, the expiry as a DateTime binary, the access
            // token and then the refresh token; the first four are skipped to reach the refresh
            // token.
            reader.ReadInt32(); reader.ReadString(); reader.ReadInt64(); reader.ReadString();
            string refresh = reader.ReadString();

            // Every call makes a new provider, so the providers here take _ids[1] and _ids[2],
            // after signedIn's _ids[0].
            GoogleDriveProvider Loaded(string refreshToken)
            {
                var drive = NewDrive();
                var s = new MemoryStream();
                var w = new BinaryWriter(s);
                // The expiry is set an hour ahead, so the refused access token is still sent
                // rather than treated as expired.
                w.Write(1); w.Write("me"); w.Write(DateTime.UtcNow.AddHours(1).ToBinary()); w.Write("bogus"); w.Write(refreshToken);
                s.Position = 0;
                drive.LoadFromStream(s);
                return drive;
            }

            Assert.Equal(new[] { "Docs", "b.txt" }, Names(await Loaded(refresh).GetItems(true)));
            // The refreshed token was saved, with the refresh token it came from.
            reader = SavedRecord(_ids[1]);
            reader.ReadInt32(); reader.ReadString(); reader.ReadInt64();
            Assert.NotEqual("bogus", reader.ReadString());
            Assert.Equal(refresh, reader.ReadString());

            // A refused refresh token too: the browser signs in again, and the new tokens are saved.
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(await Loaded("bogus").GetItems(true)));
            // _ids[2] is the provider loaded with a refused refresh token, and both of its saved
            // tokens are expected to be replaced.
            reader = SavedRecord(_ids[2]);
            reader.ReadInt32(); reader.ReadString(); reader.ReadInt64();
            Assert.NotEqual("bogus", reader.ReadString());
            Assert.NotEqual("bogus", reader.ReadString());
        }
    }
}
