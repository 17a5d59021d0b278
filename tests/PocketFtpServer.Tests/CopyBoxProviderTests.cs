/*
 * Runs the Copy and Box file-system providers end to end. Each test opens a fresh account folder
 * from the shared CloudFixture and drives a provider through sign-in, listing, folder changes and
 * file operations. It then checks the account directory on disk to confirm the change really
 * happened. Providers keep a current folder, so the tests list a folder before changing into it or
 * acting on it, in the order a user browses. Box providers come from NewBox, so Dispose can delete
 * the token files they save. Token handling is tested by writing the binary stream that
 * LoadFromStream reads.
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
using WPTcpConnections.FileSystemProviders.CopyProvider;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>CopyFileProvider (012) and BoxProvider as the app uses them, against the replacement on 127.0.0.1.</summary>
    public class CopyBoxProviderTests : IClassFixture<CloudFixture>, IDisposable
    {
        /// <summary>
        /// Shared by every test in the class through IClassFixture; isolation comes from each test
        /// calling NewAccount, not from a new fixture.
        /// </summary>
        readonly CloudFixture _cloud;
        /// <summary>
        /// UniqueIDs of the Box providers made by this test instance; xUnit builds a new instance
        /// per test, so Dispose only cleans up after the current test.
        /// </summary>
        readonly List<Guid> _providers = new List<Guid>();

        public CopyBoxProviderTests(CloudFixture cloud) { _cloud = cloud; }

        /// <summary>Box saves its tokens to "&lt;UniqueID&gt;.cfg" in the phone's storage: drop them.</summary>
        public void Dispose()
        {
            // Only ids added by NewBox are here, so nothing is deleted for Copy providers. A
            // missing file is skipped.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (var id in _providers)
                    if (store.FileExists(id + ".cfg")) store.DeleteFile(id + ".cfg");
        }

        /// <summary>
        /// A new Guid each time keeps providers apart. It is not added to _providers, so Dispose
        /// removes nothing for it.
        /// </summary>
        CopyFileProvider NewCopy() => new CopyFileProvider("key", "secret", "Signing in", "me", Guid.NewGuid());

        BoxProvider NewBox(Guid? id = null)
        {
            // Passing an existing id gives a second provider that reads the first one's saved .cfg
            // file.
            var guid = id ?? Guid.NewGuid();
            // A reused id is added twice; that is harmless because Dispose checks FileExists, and
            // the second pass finds the file already gone.
            _providers.Add(guid);
            return new BoxProvider("client", "secret", "Signing in", "me", guid);
        }

        static async Task<string> Read(Stream s)
        {
            // Disposing the reader also closes the stream it was given, so a response stream
            // passed in by Fetch is closed here.
            using (var r = new StreamReader(s)) return await r.ReadToEndAsync();
        }

        /// <summary>
        /// UTF-8 bytes of ASCII text, so "fresh" is 5 bytes and matches the length passed to
        /// UploadFileStream.
        /// </summary>
        static Stream Text(string s) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// Single throws when the name is missing or appears twice, which fails the test.
        /// </summary>
        static FileSystemItem Named(List<FileSystemItem> items, string name) => items.Single(x => x.Name == name);

        /// <summary>
        /// Ordinal order puts ".." (0x2E) and uppercase names before lowercase ones, which is why
        /// "Docs" precedes "b.txt" in the expected arrays.
        /// </summary>
        static string[] Names(List<FileSystemItem> items) => items.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        /// <summary>Loads a direct link as the video relay does: the provider signs the request.</summary>
        static async Task<string> Fetch(BaseFileSystemProvider provider, string link)
        {
            var req = WebRequest.CreateHttp(link);
            // Authorization comes from the provider's own headers set on the request, not from
            // anything in the link.
            provider.SetAuthHeaders(req);
            using (var resp = await req.GetResponseAsync())
                return await Read(resp.GetResponseStream());
        }

        [Fact]
        public async Task Copy_SignsInThroughTheBrowserAndWalksFolders()
        {
            // The account folder holds b.txt and Docs\a.txt, as the assertions below expect; this
            // test adds an empty Docs\Sub.
            string dir = _cloud.NewAccount("copy");
            Directory.CreateDirectory(Path.Combine(dir, "Docs", "Sub"));
            var copy = NewCopy();
            // The first listing signs in; the next line checks that the provider counts as
            // connected after it.
            var root = await copy.GetItems(true);
            Assert.True(copy.IsConnected());
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(root));
            Assert.Equal(FileSystemItemType.fsiFolder, Named(root, "Docs").Type);

            Assert.True(copy.ChangeFolder("Docs"));
            var docs = await copy.GetItems(true);
            // Listings below the root start with a ".." entry; the root listing has none.
            Assert.Equal(new[] { "..", "Sub", "a.txt" }, Names(docs));
            Assert.Equal(5, Named(docs, "a.txt").FileSize);
            // True for an item taken from the listing of the current folder.
            Assert.True(await copy.IsSameFolder(Named(docs, "a.txt")));
            // Pasting a folder walks it depth first, a folder before its contents.
            var all = await copy.EnumerateAllItems(Named(root, "Docs"), new CancellationTokenSource());
            // EnumRelativePath holds the path from the enumerated folder's parent, e.g. "Docs\",
            // so prefix plus Name gives "Docs\a.txt". The folder itself is not returned.
            Assert.Equal(new[] { @"Docs\Sub", @"Docs\a.txt" }, all.Select(x => x.EnumRelativePath + x.Name).OrderBy(x => x, StringComparer.Ordinal));
            Assert.True(copy.ChangeFolder("Sub"));
            // With the current folder at Docs\Sub, the Docs item counts as containing it.
            Assert.True(await copy.IsSubfolder(Named(root, "Docs")));
            // ".." from "Docs\Sub" goes back to "Docs", then to the root.
            Assert.True(copy.ChangeFolder(".."));
            // CurrentFolder has no leading backslash, unlike the full paths GetFile and Rename
            // take.
            Assert.Equal("Docs", copy.CurrentFolder);
            Assert.True(copy.ChangeFolder(".."));
            Assert.True(copy.IsRootFolder);
        }

        [Fact]
        public async Task Copy_UploadDownloadRenameDeleteInAFolder()
        {
            string dir = _cloud.NewAccount("copy");
            var copy = NewCopy();
            await copy.GetItems(true);
            Assert.True(copy.ChangeFolder("Docs"));
            // The name is resolved against the current folder (Docs); 5 is the stream's byte
            // length.
            Assert.True(await copy.UploadFileStream("new.txt", Text("fresh"), 5, null, new CancellationTokenSource()));
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "Docs", "new.txt")));

            var uploaded = Named(await copy.GetItems(true), "new.txt");
            Assert.Equal("fresh", await Read(await copy.OpenRead(uploaded)));
            Assert.Equal("fresh", await Fetch(copy, await copy.GetDirectLink(uploaded)));
            // GetFile takes a path from the root with a leading backslash and needs no listing.
            Assert.Equal(5, copy.GetFile(@"\Docs\new.txt").FileSize);

            Assert.True(copy.RenameFile(uploaded, "renamed.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "renamed.txt")));
            // A fresh listing is needed to get an item under the new name.
            var renamed = Named(await copy.GetItems(true), "renamed.txt");
            Assert.True(await copy.DeleteFileItem(renamed));
            Assert.False(File.Exists(Path.Combine(dir, "Docs", "renamed.txt")));
        }

        [Fact]
        public async Task Copy_CreateFolderMoveAndRename()
        {
            string dir = _cloud.NewAccount("copy");
            var copy = NewCopy();
            var root = await copy.GetItems(true);
            // Created in the current folder, which is the root here.
            Assert.True(copy.CreateFolder("New", null));
            // A relative path with a subfolder puts the file into New without changing folder.
            Assert.True(await copy.UploadFileStream(@"New\c.txt", Text("charlie"), 7, null, new CancellationTokenSource()));
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "New", "c.txt")));

            Assert.True(copy.ChangeFolder("Docs"));
            await copy.GetItems(true);
            // The item comes from the root listing, while the target name is resolved against the
            // current folder. The file therefore moves from the root into Docs.
            Assert.True(copy.MoveItem(Named(root, "b.txt"), "b.txt"));
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(dir, "Docs", "b.txt")));
            // The source is relative to the current folder (Docs) and the target is a full path,
            // so a.txt moves from Docs into New.
            Assert.True(copy.Rename("a.txt", @"\New\a.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "New", "a.txt")));
            // Copy reports neither copying nor sharing, so the app's paste and share paths are not
            // used for it.
            Assert.False(copy.CanCopy || copy.CanShare);
        }

        [Fact]
        public async Task Copy_RefusedTokenGivesEmptyListingAndNoChange()
        {
            string dir = _cloud.NewAccount("copy");
            // Writes a saved state of three length-prefixed strings, the middle one a token the
            // service refuses.
            var saved = new MemoryStream();
            var w = new BinaryWriter(saved);
            w.Write("me"); w.Write("bogus"); w.Write("secret");
            // Rewound so that LoadFromStream reads from the first string.
            saved.Position = 0;
            var copy = NewCopy();
            copy.LoadFromStream(saved);
            // A refused token gives an empty listing rather than an exception, and the calls below
            // report false.
            Assert.Empty(await copy.GetItems(true));
            Assert.False(copy.DeleteFile("b.txt"));
            Assert.False(await copy.UploadFileStream("x.txt", Text("x"), 1, null, new CancellationTokenSource()));
            // The refused calls left the account untouched.
            Assert.True(File.Exists(Path.Combine(dir, "b.txt")));
        }

        [Fact]
        public async Task Box_SignsInThroughTheBrowserListsAndKeepsItsToken()
        {
            _cloud.NewAccount("box");
            var box = NewBox();
            var root = await box.GetItems(true);
            Assert.True(box.IsConnected());
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(root));
            Assert.Equal(FileSystemItemType.fsiFolder, Named(root, "Docs").Type);

            Assert.True(box.ChangeFolder("Docs"));
            var docs = await box.GetItems(true);
            // Unlike the Copy test, no Sub folder is created here, so Docs holds only a.txt.
            Assert.Equal(new[] { "..", "a.txt" }, Names(docs));
            var all = await box.EnumerateAllItems(Named(root, "Docs"), new CancellationTokenSource());
            Assert.Equal(new[] { @"Docs\a.txt" }, all.Select(x => x.EnumRelativePath + x.Name));
            Assert.Equal(5, Named(docs, "a.txt").FileSize);
            Assert.True(await box.IsSubfolder(Named(root, "Docs")));
            Assert.True(box.ChangeFolder(".."));
            Assert.True(box.IsRootFolder);

            // The sign-in saved the token where StaticDB loads the provider from: no browser the next time.
            var again = NewBox(box.UniqueID);
            again.LoadFromFile(box.UniqueID + ".cfg");
            Assert.Equal(new[] { "Docs", "b.txt" }, Names(await again.GetItems(true)));
        }

        [Fact]
        public async Task Box_UploadDownloadRenameShareDelete()
        {
            string dir = _cloud.NewAccount("box");
            var box = NewBox();
            await box.GetItems(true);
            Assert.True(box.ChangeFolder("Docs"));
            await box.GetItems(true);
            Assert.True(await box.UploadFileStream("new.txt", Text("fresh"), 5, null, new CancellationTokenSource()));
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "Docs", "new.txt")));

            var uploaded = Named(await box.GetItems(true), "new.txt");
            Assert.Equal("fresh", await Read(await box.OpenRead(uploaded)));
            Assert.Equal("fresh", await Fetch(box, await box.GetDirectLink(uploaded)));
            Assert.True(box.RenameFile(uploaded, "renamed.txt"));
            var renamed = Named(await box.GetItems(true), "renamed.txt");

            // Returns a public link, fetched below with a plain HttpClient and no provider
            // headers.
            string link = await box.ShareItem(renamed);
            using (var http = new HttpClient())
            {
                Assert.Equal("fresh", await http.GetStringAsync(link));
                Assert.True(Named(await box.GetItems(true), "renamed.txt").IsShared);
                Assert.True(await box.StopShareItem(renamed));
                // Once sharing stops, the same link answers 404.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(link)).StatusCode);
            }
            Assert.True(await box.DeleteFileItem(renamed));
            Assert.False(File.Exists(Path.Combine(dir, "Docs", "renamed.txt")));
        }

        [Fact]
        public async Task Box_CreateFolderMoveCopyDeleteFolder()
        {
            string dir = _cloud.NewAccount("box");
            var box = NewBox();
            var root = await box.GetItems(true);
            Assert.True(box.CreateFolder("New", null));
            // Creating a folder that already exists reports false.
            Assert.False(box.CreateFolder("New", null));
            Assert.True(await box.UploadFileStream(@"New\c.txt", Text("charlie"), 7, null, new CancellationTokenSource()));
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "New", "c.txt")));

            Assert.True(box.ChangeFolder("Docs"));
            var docs = await box.GetItems(true);
            Assert.True(box.MoveItem(Named(root, "b.txt"), "b.txt"));
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(dir, "Docs", "b.txt")));
            // "/" goes straight to the root from any depth.
            Assert.True(box.ChangeFolder("/"));
            var top = await box.GetItems(true);
            // As the paste copies: into the folder its path from the root names, under the item's own name.
            Assert.True(box.CopyItem(Named(docs, "a.txt"), @"\"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "a.txt")));
            // Copying a folder copies its contents too: New\c.txt shows up as Docs\New\c.txt.
            Assert.True(box.CopyItem(Named(top, "New"), @"\Docs"));
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "Docs", "New", "c.txt")));
            // The name is relative to the current folder, which is the root after the
            // ChangeFolder("/") above.
            Assert.True(box.DeleteFolder("New"));
            Assert.False(Directory.Exists(Path.Combine(dir, "New")));
        }

        [Fact]
        public async Task Box_ExpiredTokenIsRenewed_RefusedTokenFails()
        {
            string dir = _cloud.NewAccount("box");
            var signedIn = NewBox();
            await signedIn.GetItems(true);
            var saved = new MemoryStream();
            // SaveToStream writes the account name, the expiry as DateTime.ToBinary, the access
            // token and then the refresh token. The reads below keep the account and the refresh
            // token and skip the others.
            signedIn.SaveToStream(saved);
            saved.Position = 0;
            var reader = new BinaryReader(saved);
            string account = reader.ReadString();
            reader.ReadInt64();
            reader.ReadString();
            string refresh = reader.ReadString();

            // Rebuilds that same layout with chosen tokens and expiry, rewound for LoadFromStream.
            Stream Token(string accessToken, string refreshToken, DateTime expires)
            {
                var s = new MemoryStream();
                var w = new BinaryWriter(s);
                w.Write(account); w.Write(expires.ToBinary()); w.Write(accessToken); w.Write(refreshToken);
                s.Position = 0;
                return s;
            }

            // Refused by the service and not renewable: nothing is listed or changed.
            var refused = NewBox();
            // An expiry an hour ahead means the token is used as it stands; the service refuses
            // it, and the "bogus" refresh token cannot renew it.
            refused.LoadFromStream(Token("bogus", "bogus", DateTime.UtcNow.AddHours(1)));
            Assert.Empty(await refused.GetItems(true));
            Assert.False(refused.DeleteFile("b.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "b.txt")));

            // Run out: renewed with the refresh token first, and the new token is saved.
            var expired = NewBox();
            // An expiry one minute in the past makes the provider renew with the real refresh
            // token before the delete is sent.
            expired.LoadFromStream(Token("stale", refresh, DateTime.UtcNow.AddMinutes(-1)));
            Assert.True(expired.DeleteFile("b.txt"));
            Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
            // The renewed token is written under this provider's UniqueID, and Dispose deletes it
            // because NewBox tracked the id.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.True(store.FileExists(expired.UniqueID + ".cfg"));
        }
    }
}
