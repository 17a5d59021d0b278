/*
 * Tests the SkyDrive and Yandex file-system providers and their clients against a local cloud
 * server: sign-in, folder walking, file changes, token renewal and cancellation. CloudFixture
 * starts one server for the whole test class, points CLOUD_SERVICES_URL at it, and starts PhoneUi,
 * whose dispatcher thread hosts the sign-in browser. Each test calls NewAccount to get a fresh
 * account folder, then checks the provider's results against the files on disk. A test that swaps
 * the URL or a server flag restores it in finally, because every test in the class shares the
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CloudServices;
using Microsoft.Phone.Controls;
using SkyDriveClient;
using SkyDriveClient.HelperClasses;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.Yandex;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>The phone's UI: an app whose frame shows a page, its dispatcher loop on a thread of its own.</summary>
    static class PhoneUi
    {
        /// <summary>
        /// Guards against starting a second dispatcher loop; it is read and written only under the
        /// lock.
        /// </summary>
        static bool _started;

        public static void Start()
        {
            lock (typeof(PhoneUi))
            {
                // A device test ends the UI loop when it closes the app; the loop is started again then.
                if (_started && !Deployment.Current.Dispatcher.CheckAccess()) return;
                _started = true;
                var app = Application.Current ?? new Application();
                // A 480x800 frame holding an empty page gives the sign-in browser a visual root to
                // show in.
                app.RootVisual = new PhoneApplicationFrame { Width = 480, Height = 800, Content = new PhoneApplicationPage() };
                // A background thread, so the endless dispatcher loop never keeps the test process
                // alive.
                new Thread(() => Deployment.Current.Dispatcher.Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>The cloud services replacement on 127.0.0.1 over a temp folder, and the setting that points the clients at it.</summary>
    public sealed class CloudFixture : IDisposable
    {
        /// <summary>
        /// A unique root per fixture; Dispose deletes it along with every account folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
        public readonly CloudServer Server;

        public CloudFixture()
        {
            Server = new CloudServer(Root);
            Server.Start();
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", Server.BaseUrl);
            PhoneUi.Start();
        }

        /// <summary>A fresh account folder: Docs/a.txt and b.txt.</summary>
        public string NewAccount(string service)
        {
            // The server's Account chooses which folder under the service the next sign-in uses,
            // and a new one per test keeps tests from seeing each other's files.
            Server.Account = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = Path.Combine(Root, service, Server.Account);
            Directory.CreateDirectory(Path.Combine(dir, "Docs"));
            // a.txt holds 5 bytes, which the listing tests check as its FileSize.
            File.WriteAllText(Path.Combine(dir, "Docs", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "bravo");
            return dir;
        }

        public void Dispose()
        {
            Server.Stop();
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", null);
            Directory.Delete(Root, true);
        }
    }

    public class CloudStorageTests : IClassFixture<CloudFixture>
    {
        readonly CloudFixture _cloud;

        public CloudStorageTests(CloudFixture cloud) { _cloud = cloud; }

        /// <summary>
        /// Each call builds a separate provider with a new Guid, so a test's sign-in is never
        /// shared with another.
        /// </summary>
        static SkydriveProvider NewSkyDrive() =>
            new SkydriveProvider("app", "secret", new[] { "wl.signin", "wl.skydrive_update" }, "", "", "me", Guid.NewGuid());

        static YandexProvider NewYandex() => new YandexProvider("app", "pass", "Signing in", "me", Guid.NewGuid());

        static async Task<string> Read(Stream s)
        {
            using (var r = new StreamReader(s)) return await r.ReadToEndAsync();
        }

        /// <summary>
        /// Encodes as UTF-8, so for ASCII text the sizes the tests pass equal the string lengths,
        /// for example 5 for "fresh".
        /// </summary>
        static Stream Text(string s) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s));

        static FileSystemItem Named(List<FileSystemItem> items, string name) => items.Single(x => x.Name == name);

        /// <summary>Runs its action at the first progress report, on the uploading thread.</summary>
        sealed class AtFirstReport : IProgress<int>
        {
            Action _action;
            public AtFirstReport(Action action) { _action = action; }
            /// <summary>
            /// Takes and clears the action before running it, so it runs on the first report only,
            /// even if the action itself causes further reports.
            /// </summary>
            public void Report(int value) { var action = _action; _action = null; action?.Invoke(); }
        }

        /// <summary>Down Docs\x\y, then back up a level at a time: each folder lists its own items.</summary>
        static async Task ThreeLevelsDownAndUp(BaseFileSystemProvider provider, string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Docs", "x", "y"));
            File.WriteAllText(Path.Combine(dir, "Docs", "x", "y", "c.txt"), "c");
            // Each level is listed before changing into its child, so the child's name is among
            // the items the provider has read.
            await provider.GetItems(true);
            foreach (var name in new[] { "Docs", "x", "y" })
            {
                Assert.True(provider.ChangeFolder(name));
                await provider.GetItems(true);
            }
            Assert.True(provider.ChangeFolder(".."));
            Assert.Equal(@"Docs\x", provider.CurrentFolder);
            // Going up, each listing shows that folder's own items with ".." last; the root
            // listing has no "..".
            Assert.Equal(new[] { "y", ".." }, (await provider.GetItems(true)).Select(x => x.Name));
            Assert.True(provider.ChangeFolder(".."));
            Assert.Equal("Docs", provider.CurrentFolder);
            Assert.Equal(new[] { "a.txt", "x", ".." }, (await provider.GetItems(true)).Select(x => x.Name));
            Assert.True(provider.ChangeFolder(".."));
            Assert.True(provider.IsRootFolder);
        }

        [Fact]
        public async Task SkyDrive_SignsInThroughTheBrowserAndListsFolders()
        {
            string dir = _cloud.NewAccount("skydrive");
            var sky = NewSkyDrive();
            var root = await sky.GetItems(true);
            Assert.True(sky.IsConnected());
            // The service's order at the root is not fixed, so names are sorted ordinally before
            // comparing.
            Assert.Equal(new[] { "Docs", "b.txt" }, root.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(FileSystemItemType.fsiFolder, Named(root, "Docs").Type);

            Assert.True(sky.ChangeFolder("Docs"));
            var docs = await sky.GetItems(true);
            Assert.Equal(new[] { "a.txt", ".." }, docs.Select(x => x.Name));
            Assert.Equal(5, Named(docs, "a.txt").FileSize);
            Assert.True(sky.ChangeFolder(".."));
            Assert.True(sky.IsRootFolder);
            await ThreeLevelsDownAndUp(sky, dir);
        }

        [Fact]
        public async Task SkyDrive_UploadDownloadRenameShareDelete()
        {
            string dir = _cloud.NewAccount("skydrive");
            var sky = NewSkyDrive();
            await sky.GetItems(true);
            Assert.True(await sky.UploadFileStream("new.txt", Text("fresh"), 5, null, new CancellationTokenSource()));
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "new.txt")));

            var uploaded = Named(await sky.GetItems(true), "new.txt");
            Assert.Equal("fresh", await Read(await sky.OpenRead(uploaded)));

            Assert.True(sky.RenameFile(uploaded, "renamed.txt"));
            var renamed = Named(await sky.GetItems(true), "renamed.txt");
            Assert.False(File.Exists(Path.Combine(dir, "new.txt")));

            // The share link must serve the file's content over plain HTTP, and the next listing
            // must mark the item as shared.
            string link = await sky.ShareItem(renamed);
            using (var http = new HttpClient())
                Assert.Equal("fresh", await http.GetStringAsync(link));
            Assert.True(Named(await sky.GetItems(true), "renamed.txt").IsShared);

            Assert.True(await sky.DeleteFileItem(renamed));
            Assert.False(File.Exists(Path.Combine(dir, "renamed.txt")));
        }

        [Fact]
        public async Task SkyDrive_CreateFolderMoveCopy()
        {
            string dir = _cloud.NewAccount("skydrive");
            var sky = NewSkyDrive();
            var root = await sky.GetItems(true);
            Assert.True(sky.CreateFolder("New", null));
            Assert.True(Directory.Exists(Path.Combine(dir, "New")));
            // An upload by relative path finds its folder from the one just made (as pasting a folder tree does).
            Assert.True(await sky.UploadFileStream(@"New\c.txt", Text("charlie"), 7, null, new CancellationTokenSource()));
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "New", "c.txt")));

            Assert.True(sky.ChangeFolder("Docs"));
            var docs = await sky.GetItems(true);
            // Moves the item taken from the root listing into the current folder, Docs, under the
            // name given.
            Assert.True(sky.MoveItem(Named(root, "b.txt"), "b.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "b.txt")));
            // "/" returns to the root, so the copy of Docs/a.txt lands at the root while the
            // original stays in Docs.
            Assert.True(sky.ChangeFolder("/"));
            Assert.True(sky.CopyItem(Named(docs, "a.txt"), "a.txt"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "a.txt")));
        }

        [Fact]
        public async Task SkyDrive_ExpiredTokenIsRenewed_RefusedTokenFails()
        {
            string dir = _cloud.NewAccount("skydrive");
            var signedIn = NewSkyDrive();
            var root = await signedIn.GetItems(true);
            var b = Named(root, "b.txt");
            var saved = new MemoryStream();
            // The saved layout is read back as account, code, an Int64 expiry, refresh token and
            // access token; Token below writes the same layout with a chosen expiry and refresh
            // token and an access token of "stale".
            signedIn.SaveToStream(saved);
            saved.Position = 0;
            var reader = new BinaryReader(saved);
            string account = reader.ReadString(), code = reader.ReadString();
            reader.ReadInt64();
            string refresh = reader.ReadString(), token = reader.ReadString();

            Stream Token(string refreshToken, int minutesLeft = -1)
            {
                var s = new MemoryStream();
                var w = new BinaryWriter(s);
                // minutesLeft defaults to -1, an expiry already passed, so the provider has to
                // renew the token before using it.
                w.Write(account); w.Write(code); w.Write(DateTime.Now.AddMinutes(minutesLeft).ToBinary()); w.Write(refreshToken); w.Write("stale");
                s.Position = 0;
                return s;
            }

            // A refused token: the listing comes back empty, and a change cannot renew it.
            var refused = NewSkyDrive();
            refused.LoadFromStream(Token("bogus"));
            // With a bogus refresh token the renewal fails, so the listing is empty and the delete
            // returns false, leaving the file in place.
            Assert.Empty(await refused.GetItems(true));
            Assert.False(refused.DeleteFile(b.NativeID));
            Assert.True(File.Exists(Path.Combine(dir, "b.txt")));

            // No token at all: a change cannot renew one and fails instead of waiting forever.
            Assert.False(await NewSkyDrive().DeleteFileItem(b).WaitAsync(TimeSpan.FromSeconds(30)));

            // A token refused before its time: the failed folder creation marks it expired, so the next change renews it.
            var early = NewSkyDrive();
            // The expiry is an hour ahead but the access token is refused; the failed folder
            // creation marks it expired, and the delete then renews with the good refresh token
            // and removes Docs.
            early.LoadFromStream(Token(refresh, 60));
            Assert.False(early.CreateFolder("New", null));
            Assert.True(early.DeleteFile(Named(root, "Docs").NativeID));
            Assert.False(Directory.Exists(Path.Combine(dir, "Docs")));

            // A sign-in whose renewal is refused leaves the client free for the next change.
            var client = new SkyDriveAsyncClient("app", "secret", new string[0], "", "", false, "test", false);
            // Expired token with a bogus refresh token: LoginAsync must report CannotRenewToken,
            // and CreateFolderAsync must still run afterwards and succeed with the access token
            // read from the signed-in provider.
            client.UserToken = new LiveUserToken { Token = token, RefreshToken = "bogus", ExpiresIn = DateTime.Now.AddMinutes(-1) };
            Assert.Equal(LoginResult.CannotRenewToken, (await client.LoginAsync(Themes.dark)).result);
            Assert.Equal(OperationResult.Done, (await client.CreateFolderAsync("me/skydrive", "Made", "", null)).Result);
            Assert.True(Directory.Exists(Path.Combine(dir, "Made")));

            // An expired token with a good refresh token is renewed before the change.
            var expired = NewSkyDrive();
            expired.LoadFromStream(Token(refresh));
            // A good refresh token with a past expiry: the delete renews the token first and then
            // succeeds.
            Assert.True(expired.DeleteFile(b.NativeID));
            Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
        }

        [Fact]
        public async Task SkyDrive_ListingWithATokenTheServiceSawExpireRenewsIt()
        {
            // A token that lives a second: once the service finds it expired, a listing renews it and the next one works.
            _cloud.NewAccount("skydrive");
            var sky = NewSkyDrive();
            // The one-second lifetime applies only to the first sign-in; finally sets it back to
            // an hour for the other tests.
            _cloud.Server.LiveTokenSeconds = 1;
            try { await sky.GetItems(true); }
            finally { _cloud.Server.LiveTokenSeconds = 3600; }
            // Two seconds lets the token lapse; the listing after that renews it, and the next
            // listing must show the root items.
            await Task.Delay(2000);
            await sky.GetItems(true);
            Assert.Equal(new[] { "Docs", "b.txt" }, (await sky.GetItems(true)).Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public async Task SkyDrive_FailedSignInEnds_ProviderStaysUsable()
        {
            string dir = _cloud.NewAccount("skydrive");
            var signedIn = NewSkyDrive();
            await signedIn.GetItems(true);
            var saved = new MemoryStream();
            signedIn.SaveToStream(saved);

            // The sign-in page cannot be loaded: the sign-in ends cancelled, and a stored sign-in then works.
            var sky = NewSkyDrive();
            // Points the URL at port 1 on loopback, where nothing is expected to listen, so the
            // sign-in page cannot load; finally puts the URL back.
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", "http://127.0.0.1:1");
            try { Assert.Empty(await sky.GetItems(true)); }
            finally { Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", _cloud.Server.BaseUrl); }
            saved.Position = 0;
            // Loading the saved sign-in into the same provider must work after its failed sign-in.
            sky.LoadFromStream(saved);
            Assert.True(sky.CreateFolder("New", null));
            Assert.True(Directory.Exists(Path.Combine(dir, "New")));

            // The service refuses the sign-in code: the sign-in ends, not signed in.
            var refused = NewSkyDrive();
            _cloud.Server.LiveRefusesCodes = true;
            // WaitAsync limits the wait, so a sign-in that never ends fails the test after 30
            // seconds instead of hanging it.
            try { Assert.Empty(await refused.GetItems(true).WaitAsync(TimeSpan.FromSeconds(30))); }
            finally { _cloud.Server.LiveRefusesCodes = false; }
            Assert.False(refused.IsConnected());
        }

        /// <summary>Upload data that waits to be let through: Reading is set at the first read, which waits for Go.</summary>
        sealed class HeldStream : MemoryStream
        {
            public readonly ManualResetEventSlim Reading = new ManualResetEventSlim(), Go = new ManualResetEventSlim();
            public HeldStream(string s) : base(System.Text.Encoding.UTF8.GetBytes(s)) { }
            /// <summary>
            /// Sets Reading on every read and then blocks until Go, so the test knows when the
            /// upload has started pulling data.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { Reading.Set(); Go.Wait(); return base.Read(buffer, offset, count); }
        }

        [Fact]
        public async Task SkyDrive_CancelledUploadEnds_DownloadLeavesAnUploadCancellable()
        {
            _cloud.NewAccount("skydrive");
            var sky = NewSkyDrive();
            var b = Named(await sky.GetItems(true), "b.txt");
            // The connection fails while the upload opens, or the upload is cancelled before it starts: it ends as failed.
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", "http://127.0.0.1:1");
            // An upload to the unreachable address must end as false within 30 seconds.
            try { Assert.False(await sky.UploadFileStream("y.txt", Text("y"), 1, null, new CancellationTokenSource()).WaitAsync(TimeSpan.FromSeconds(30))); }
            finally { Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", _cloud.Server.BaseUrl); }
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // A source cancelled before the call must also end the upload as false.
            Assert.False(await sky.UploadFileStream("x.txt", Text("x"), 1, null, cancelled).WaitAsync(TimeSpan.FromSeconds(30)));

            // A download while an upload waits for its data: cancel still stops the upload.
            var held = new HeldStream("slow");
            var upload = sky.UploadFileStream("slow.txt", held, 4, null, new CancellationTokenSource());
            // Waits until the upload is blocked reading before starting the download, so the two
            // operations overlap.
            Assert.True(held.Reading.Wait(30000));
            Assert.Equal("bravo", await Read(await sky.OpenRead(b)));
            // Cancel comes before Go is set, so the upload is already cancelled when its read
            // returns, and it must end as false.
            sky.CancelOperation();
            held.Go.Set();
            Assert.False(await upload.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void SkyDrive_ListedItemKeepsItsBooleansAndNumbers()
        {
            // JsonReader gives a listed item's booleans and numbers boxed, as the service sends them.
            var item = (IDictionary<string, object>)new JsonReader(new StringReader("{\"comments_count\":2,\"is_embeddable\":true}")).ReadValue();
            Assert.True(DictReader.GetBool(item, "is_embeddable"));
            Assert.Equal(2, DictReader.GetInt(item, "comments_count"));
        }

        [Fact]
        public async Task Yandex_SignsInThroughTheBrowserAndListsFolders()
        {
            string dir = _cloud.NewAccount("yandex");
            var ya = NewYandex();
            var root = await ya.GetItems(true);
            Assert.True(ya.IsConnected());
            Assert.Equal(new[] { "Docs", "b.txt" }, root.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal));

            Assert.True(ya.ChangeFolder("Docs"));
            var docs = await ya.GetItems(true);
            Assert.Equal(new[] { "a.txt", ".." }, docs.Select(x => x.Name));
            Assert.Equal(5, Named(docs, "a.txt").FileSize);
            Assert.Equal("alpha", await Read(await ya.OpenRead(Named(docs, "a.txt"))));
            // The direct link must end with the file's webdav path.
            Assert.EndsWith("/webdav.yandex.ru/Docs/a.txt", await ya.GetDirectLink(Named(docs, "a.txt")));
            Assert.True(ya.ChangeFolder(".."));
            await ThreeLevelsDownAndUp(ya, dir);
        }

        [Fact]
        public async Task Yandex_UploadRenameDeleteInAFolder()
        {
            string dir = _cloud.NewAccount("yandex");
            var ya = NewYandex();
            await ya.GetItems(true);
            Assert.True(ya.ChangeFolder("Docs"));
            Assert.True(await ya.UploadFileStream("new.txt", Text("fresh"), 5, null, new CancellationTokenSource()));
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "Docs", "new.txt")));

            var uploaded = Named(await ya.GetItems(true), "new.txt");
            Assert.True(ya.RenameFile(uploaded, "renamed.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "renamed.txt")));
            // GetFile finds the renamed item by its new name in the current folder.
            Assert.Equal("renamed.txt", ya.GetFile("renamed.txt").Name);

            Assert.True(await ya.DeleteFileItem(Named(await ya.GetItems(true), "renamed.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "Docs", "renamed.txt")));
        }

        [Fact]
        public async Task Yandex_CreateFolderMoveCopy()
        {
            string dir = _cloud.NewAccount("yandex");
            var ya = NewYandex();
            var root = await ya.GetItems(true);
            Assert.True(ya.CreateFolder("New", null));
            Assert.True(Directory.Exists(Path.Combine(dir, "New")));
            Assert.Equal("New", ya.GetFolder("New").Name);

            // A folder name as the target puts the copy inside New, and the original stays at the
            // root for the move below.
            Assert.True(ya.CopyItem(Named(root, "b.txt"), "New"));
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(dir, "New", "b.txt")));
            Assert.True(ya.ChangeFolder("Docs"));
            // The move uses the item listed at the root; with Docs current, the file lands in Docs
            // and leaves the root.
            Assert.True(ya.MoveItem(Named(root, "b.txt"), "b.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Docs", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
            // The item goes into the current folder under the name given.
            Assert.True(ya.MoveItem(Named(await ya.GetItems(true), "b.txt"), "c.txt"));
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(dir, "Docs", "c.txt")));
        }

        [Fact]
        public async Task Yandex_WalksNamesWithSpacesEndsWhenCancelledAndFailsWhenAListingFails()
        {
            string dir = _cloud.NewAccount("yandex");
            Directory.CreateDirectory(Path.Combine(dir, "Docs", "my notes"));
            File.WriteAllText(Path.Combine(dir, "Docs", "my notes", "c.txt"), "charlie");
            var ya = NewYandex();
            var docs = Named(await ya.GetItems(true), "Docs");
            var all = await ya.EnumerateAllItems(docs, new CancellationTokenSource());
            // EnumRelativePath plus Name gives each item's path from the account root with
            // backslashes, and folders appear as items of their own.
            Assert.Equal(new[] { @"Docs\a.txt", @"Docs\my notes", @"Docs\my notes\c.txt" }, all.Select(x => x.EnumRelativePath + x.Name).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal("charlie", await Read(await ya.OpenRead(Named(all, "c.txt"))));

            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var walk = ya.EnumerateAllItems(docs, cancelled);
            // WhenAny against a 10-second delay checks that the cancelled walk ends rather than
            // hangs, and it must end with no items.
            Assert.Same(walk, await Task.WhenAny(walk, Task.Delay(10000)));
            Assert.Empty(await walk);

            // A refused token fails the walk instead of giving an empty list.
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // Writes only an account and a bogus token, in the layout LoadFromStream reads for
            // this provider.
            w.Write("me"); w.Write("bogus");
            s.Position = 0;
            ya.LoadFromStream(s);
            // A refused listing inside the walk must throw rather than return an empty or partial
            // list.
            await Assert.ThrowsAnyAsync<Exception>(() => ya.EnumerateAllItems(docs, new CancellationTokenSource()));
        }

        [Fact]
        public async Task Yandex_UploadKeepsToItsOwnCancellation()
        {
            string dir = _cloud.NewAccount("yandex");
            var ya = NewYandex();
            await ya.GetItems(true);
            // A listing started and cancelled during the upload leaves the upload going.
            Assert.True(await ya.UploadFileStream("one.txt", Text("first"), 5, new AtFirstReport(() => { ya.GetItems(true).Wait(); ya.CancelOperation(); }), new CancellationTokenSource()));
            Assert.Equal("first", File.ReadAllText(Path.Combine(dir, "one.txt")));
            // The caller's own cancel stops it, though a listing started after it.
            var cancel = new CancellationTokenSource();
            // Here the action cancels the upload's own source after the listing, so the upload
            // ends as false.
            Assert.False(await ya.UploadFileStream("two.txt", Text("second"), 6, new AtFirstReport(() => { ya.GetItems(true).Wait(); cancel.Cancel(); }), cancel));
        }

        [Fact]
        public async Task Yandex_SignInDeniedAfterSigningOutLeavesItSignedOut()
        {
            _cloud.NewAccount("yandex");
            var ya = NewYandex();
            Assert.NotEmpty(await ya.GetItems(true));
            // After Unlink, setting Account to null makes the server deny the next sign-in, which
            // must give an empty listing and leave the provider disconnected.
            ya.Unlink();
            _cloud.Server.Account = null;
            Assert.Empty(await ya.GetItems(true));
            Assert.False(ya.IsConnected());
        }

        [Fact]
        public async Task Yandex_ClientReadsAFolderItMade()
        {
            _cloud.NewAccount("yandex");
            var client = new YandexDiskClient.YandexDiskAsyncClient("app", "pass", false, "Signing in", Guid.NewGuid().ToString(), false);
            Assert.Equal(YandexDiskClient.Classes.OperationResult.Done, (await client.LoginAsync()).Result);
            // CreateFolderEx must return the new folder's item, named New and typed as a
            // directory.
            var made = await client.CreateFolderEx("Docs", "New");
            Assert.Equal(YandexDiskClient.Classes.OperationResult.Done, made.Result);
            Assert.Equal("New", made.File.Name);
            Assert.Equal(YandexDiskClient.Classes.ItemType.itDirectory, made.File.ItemType);
        }

        [Fact]
        public async Task Yandex_RefusedTokenGivesEmptyListingAndFailedUpload()
        {
            string dir = _cloud.NewAccount("yandex");
            var ya = NewYandex();
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write("me"); w.Write("bogus");
            s.Position = 0;
            ya.LoadFromStream(s);
            // With a bogus token the listing is empty and the upload fails without writing a file.
            Assert.Empty(await ya.GetItems(true));
            Assert.False(await ya.UploadFileStream("x.txt", Text("x"), 1, null, new CancellationTokenSource()));
            Assert.False(File.Exists(Path.Combine(dir, "x.txt")));
        }
    }
}
