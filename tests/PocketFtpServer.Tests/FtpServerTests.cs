/*
 * Runs the app's FtpServer on the loopback address against the file system providers it serves: an
 * isolated-store folder, drive d:\ mapped to a temp folder, and a multi-storage root made of both.
 * Provider returns each provider together with the real folder its files land in, so the tests can
 * check the disk directly. Start records every server event in a concurrent queue, and Until polls
 * for the server to settle after clients disconnect. Clients include FluentFTP in passive and
 * active mode, a raw TCP socket that sees the exact reply lines, and the app's own FTPAsyncClient.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.IsoStorage;
using WPTcpConnections.FileSystemProviders.MultiStorage;
using WPTcpConnections.FileSystemProviders.Windows;
using WPTcpConnections.Ftp;
using WPTcpConnections.FtpClient;
using FtpServer = WPTcpConnections.Ftp.FtpServer;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// A real FTP client against FtpServer on 127.0.0.1, over the providers the app serves: the isolated
    /// store and a phone drive (the SD card d:\, a temp folder here).
    /// </summary>
    public class FtpServerTests : IDisposable
    {
        /// <summary>
        /// A unique folder name inside the isolated store; the same folder lies under LocalFolder's
        /// path on disk.
        /// </summary>
        readonly string _isoRoot = "t" + Guid.NewGuid().ToString("N");
        readonly string _drive = Path.Combine(Path.GetTempPath(), "d" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Events are raised on the server's threads while the test thread reads them, hence a
        /// concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<FtpServerEventArgs> _events = new ConcurrentQueue<FtpServerEventArgs>();
        FtpServer _server;

        public FtpServerTests()
        {
            Directory.CreateDirectory(_drive);
            // WindowsProvider's d:\ resolves to this temp folder through the variable.
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", _drive);
        }

        public void Dispose()
        {
            // The server is null if a test failed before Start.
            _server?.Dispose();
            Directory.Delete(_drive, true);
            // The iso folder is removed through its path under LocalFolder, recursively, and only
            // if the store shows it exists.
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                if (iso.DirectoryExists(_isoRoot))
                    Directory.Delete(Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, _isoRoot), true);
        }

        /// <summary>
        /// `localRoot` is where the provider's files appear on disk, so the asserts can read them
        /// without going through FTP.
        /// </summary>
        BaseFileSystemProvider Provider(string kind, out string localRoot)
        {
            if (kind == "iso")
            {
                localRoot = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, _isoRoot);
                return new IsoStorageProvider(_isoRoot, @"\", Guid.NewGuid());
            }
            localRoot = _drive;
            // Any kind other than "iso" serves d:\, which maps to `_drive`.
            return new WindowsProvider(@"d:\", Guid.NewGuid(), false);
        }

        int Start(BaseFileSystemProvider provider, FtpEnabledCommands commands)
        {
            // Logs in with user "u" and password "p"; the listening port is read back from
            // LocalEndpoint once started.
            _server = new FtpServer(5, true, "u", "p", commands, provider, 0);
            _server.Start();
            // Every event is queued for later asserts. No client connects before this method
            // returns, so none is missed.
            _server.OnServerEvent += (s, e) => _events.Enqueue(e);
            return ((IPEndPoint)_server.LocalEndpoint).Port;
        }

        /// <summary>
        /// Tries up to 600 times, 50 ms apart, about 30 seconds in all; the final Assert reports
        /// the failure if the condition never held.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Theory]
        [InlineData("iso", FtpDataConnectionType.AutoPassive)]
        [InlineData("windows", FtpDataConnectionType.PORT)]
        public void ServesTheProviderToAnFtpClient(string kind, FtpDataConnectionType dataConnection)
        {
            int port = Start(Provider(kind, out string local), FtpEnabledCommands.AllEnabled());

            // A wrong password makes Connect throw, and disposing the client closes its
            // connection.
            using (var bad = new FluentFTP.FtpClient("127.0.0.1", "u", "wrong", port))
                Assert.Throws<FtpAuthenticationException>(() => bad.Connect());
            // Waits for the refused connection to be counted out, so the count of exactly 1 below
            // is the good client alone.
            Until(() => _server.ConnectionsCount == 0);

            using (var client = new FluentFTP.FtpClient("127.0.0.1", "u", "p", port))
            {
                client.Config.DataConnectionType = dataConnection;
                client.Connect();
                Assert.Equal(1, _server.ConnectionsCount);

                Assert.True(client.CreateDirectory("/Downloads"));
                Assert.True(Directory.Exists(Path.Combine(local, "Downloads")));
                var bytes = Encoding.UTF8.GetBytes("hello phone");
                Assert.Equal(FtpStatus.Success, client.UploadBytes(bytes, "/Downloads/a.txt"));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(local, "Downloads", "a.txt")));
                // For the iso provider, the file must also be visible through the isolated store
                // API under `_isoRoot`.
                if (kind == "iso")
                    using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                        Assert.True(iso.FileExists(_isoRoot + "/Downloads/a.txt"));

                client.SetWorkingDirectory("Downloads");
                Assert.Equal("/Downloads", client.GetWorkingDirectory());
                var item = Assert.Single(client.GetListing());
                // 11 is the byte length of "hello phone" in UTF-8.
                Assert.Equal(("a.txt", FtpObjectType.File, 11L), (item.Name, item.Type, item.Size));
                Assert.Equal(FtpObjectType.Directory, client.GetListing("/").Single(i => i.Name == "Downloads").Type);

                Assert.True(client.DownloadBytes(out byte[] got, "a.txt"));
                Assert.Equal(bytes, got);
                // The target is an absolute path into the same folder, and the file is expected at
                // b.txt on disk.
                client.Rename("a.txt", "/Downloads/b.txt");
                Assert.True(File.Exists(Path.Combine(local, "Downloads", "b.txt")));
                client.DeleteFile("b.txt");
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(local, "Downloads")));
                client.SetWorkingDirectory("/");
                client.DeleteDirectory("Downloads");
                Assert.False(Directory.Exists(Path.Combine(local, "Downloads")));
            }
            // Two disconnects are expected: the refused client and the good one.
            Until(() => _server.ConnectionsCount == 0 && _events.Count(e => e.CurrentEvent == FtpServerEvents.fseClientDisconnected) == 2);

            // Only events ordered after fseClientDisconnected count as file actions; the filter
            // depends on that enum order.
            var actions = _events.Where(e => e.CurrentEvent > FtpServerEvents.fseClientDisconnected).ToList();
            // Changing folder and listing raise no events, so exactly these six actions appear, in
            // this order.
            Assert.Equal(new[] { FtpServerEvents.fseMakeDir, FtpServerEvents.fseUpload, FtpServerEvents.fseDownload, FtpServerEvents.fseRename, FtpServerEvents.fseDeleteFile, FtpServerEvents.fseDeleteFolder },
                actions.Select(e => e.CurrentEvent));
            // The upload's action data is the full server path, not the name the client passed.
            Assert.Equal("/Downloads/a.txt", actions[1].ActionData);
            // Remote addresses carry the client's port after the colon; disconnect events are left
            // out of this check.
            Assert.All(_events.Where(e => e.CurrentEvent != FtpServerEvents.fseClientDisconnected), e => Assert.StartsWith("127.0.0.1:", e.RemoteAddress));
        }

        [Fact]
        public void UploadsByAbsolutePathIntoAnotherStorageOfTheRoot()
        {
            var multi = new MultiStorageProvider(Guid.NewGuid());
            multi.AddProvider(Provider("iso", out string iso));
            multi.AddProvider(Provider("windows", out string drive));
            int port = Start(multi, FtpEnabledCommands.AllEnabled());

            using (var client = new FluentFTP.FtpClient("127.0.0.1", "u", "p", port))
            {
                client.Connect();
                // The working folder is in one storage while the upload names a path in the other.
                client.SetWorkingDirectory("/Local Storage");
                Assert.Equal(FtpStatus.Success, client.UploadBytes(Encoding.UTF8.GetBytes("card"), "/SD Card/a.txt"));
            }
            // The absolute path was resolved from the multi-storage root, so the file landed on
            // drive d.
            Assert.Equal("card", File.ReadAllText(Path.Combine(drive, "a.txt")));
        }

        [Fact]
        public void RefusesDisabledCommandsAndCommandsBeforeLogin()
        {
            // With every command disabled, the refusal text passed here is what the server answers
            // with.
            int port = Start(Provider("windows", out string local), FtpEnabledCommands.AllDisabled("Read only"));
            File.WriteAllText(Path.Combine(local, "f.txt"), "x");

            // A raw socket, so the exact reply lines can be compared.
            using (var raw = new TcpClient("127.0.0.1", port))
            using (var reader = new StreamReader(raw.GetStream()))
            {
                // Sends one command with its CRLF and returns the single reply line.
                string Send(string line)
                {
                    var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                    raw.GetStream().Write(bytes, 0, bytes.Length);
                    return ReadReply(reader);
                }
                // The greeting comes before any command is sent.
                Assert.Equal("220 PocketFtpServer ready\r\n", ReadReply(reader));
                // A command before login is answered with 530.
                Assert.StartsWith("530 ", Send("PWD"));
                Send("USER u");
                Assert.StartsWith("230 ", Send("PASS p"));
                // Disabled commands are refused with 550 and the given text, and nothing changes
                // on disk.
                Assert.Equal("550 Read only\r\n", Send("MKD new"));
                Assert.Equal("550 Read only\r\n", Send("DELE f.txt"));
                Assert.Equal("550 Read only\r\n", Send("RNFR f.txt"));
                // LIST is not refused as disabled; it fails only because no data connection was
                // opened.
                Assert.Equal("425 Use PASV or PORT first\r\n", Send("LIST"));
                // SIZE still answers, and "x" is 1 byte.
                Assert.Equal("213 1\r\n", Send("SIZE f.txt"));
            }
            Assert.False(Directory.Exists(Path.Combine(local, "new")));
            Assert.True(File.Exists(Path.Combine(local, "f.txt")));
            // No refused command raised a file-action event.
            Assert.DoesNotContain(_events, e => e.CurrentEvent > FtpServerEvents.fseClientDisconnected);
        }

        /// <summary>One reply line with its line end, read char by char so nothing of the next is taken.</summary>
        static string ReadReply(StreamReader reader)
        {
            // Chars are read one at a time, so the reader takes nothing of the next reply; the
            // loop ends at the line's "\n".
            var line = new StringBuilder();
            while (!line.ToString().EndsWith("\n"))
                line.Append((char)reader.Read());
            return line.ToString();
        }

        [Fact]
        public async Task FtpAsyncClientLogsInAndMakesAFolder()
        {
            int port = Start(Provider("iso", out string local), FtpEnabledCommands.AllEnabled());
            // The app's own async client, logging in with the right password.
            var client = new FTPAsyncClient("127.0.0.1", port, "u", "p");
            var cancel = new CancellationTokenSource();
            var refused = new FTPAsyncClient("127.0.0.1", port, "u", "wrong");

            // A wrong password makes Login return the server's reply containing 530.
            Assert.Contains("530", await refused.Login(cancel));
            refused.Close();
            // Login returns an empty string on success.
            Assert.Equal("", await client.Login(cancel));
            Assert.True(await client.MakeFolder("made", cancel));
            Assert.True(Directory.Exists(Path.Combine(local, "made")));
            // A second MakeFolder with the same name returns false, because the folder exists.
            Assert.False(await client.MakeFolder("made", cancel));
            client.Close();
        }
    }
}
