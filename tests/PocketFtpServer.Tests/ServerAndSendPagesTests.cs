/*
 * Drives the app through a simulated device: commands such as tap, hold, menu, type, answer and
 * wait return the text of the pages printed, and the tests assert on that text. Each test gets
 * fresh phone drives under a temporary folder, a 70000-byte file with a random name in the app's
 * ftp folder, and cleared settings; Dispose undoes all of it. The FTP test logs in with FluentFTP,
 * lists, downloads and uploads. The HTTP test fetches the served file and checks the NFC messages,
 * the e-mail test uses the SMTP server from SmtpClientTests, and the Bluetooth test pushes the
 * file to two OBEX receivers. Until is the polling helper the tests use to wait for results that
 * arrive later.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;
using PhoneDevice;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The app on the device: the FTP server page (from the main menu), and the pages that send a file of the
    /// local storage by HTTP, e-mail and Bluetooth (from the file's item menu).
    /// </summary>
    public class ServerAndSendPagesTests : IDisposable
    {
        /// <summary>
        /// Root of the phone drives; it is unique per test, so runs never share files.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The folder the app's local storage lists; the test file is written here.
        /// </summary>
        readonly string _ftp = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "ftp");
        /// <summary>
        /// "s" plus 8 hex digits plus ".bin", so Dispose can find this test's files, including the
        /// uploaded copy, by their first 9 characters.
        /// </summary>
        readonly string _name = "s" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";
        /// <summary>
        /// 70000 bytes, each i * 7 truncated to a byte; byte 40, for example, is 280 - 256 = 24.
        /// </summary>
        readonly byte[] _data = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
        readonly Device _device = new Device("PocketFtpServer");

        public ServerAndSendPagesTests()
        {
            Directory.CreateDirectory(Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures"));
            Directory.CreateDirectory(Path.Combine(_phone, "d"));
            // The drive roots are passed to the device through these variables, which are set
            // before any test calls Phone.Start.
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            Directory.CreateDirectory(_ftp);
            File.WriteAllBytes(Path.Combine(_ftp, _name), _data);
            // Clearing and saving the settings makes each test start from the defaults, so the app
            // never reads values left by another test.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        public void Dispose()
        {
            // Leaving the page stops a server it left running (the fixed ports 2121 and 8080).
            if (_device.IsRunning)
                _device.Run("back");
            _device.Dispose();
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            // Matches the test file and anything named after it, such as the FTP upload ending
            // "u.bin", by the first 9 characters.
            foreach (var f in Directory.GetFiles(_ftp, "s*.bin").Where(f => Path.GetFileName(f).StartsWith(_name.Substring(0, 9))))
                File.Delete(f);
            Directory.Delete(_phone, true);
            // Only some tests set these variables; clearing them keeps them from reaching the next
            // test.
            Environment.SetEnvironmentVariable("PHONE_NFC_PEER", null);
            Environment.SetEnvironmentVariable("PHONE_BLUETOOTH_PEERS", null);
            Environment.SetEnvironmentVariable("PHONE_BLUETOOTH", null);
        }

        static void Set(string key, object value)
        {
            // Saved at once, so an app started afterwards reads the value.
            IsolatedStorageSettings.ApplicationSettings[key] = value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>Runs the action on the UI thread and returns the page once the app is idle again.</summary>
        string OnUi(Action action)
        {
            // The action is queued, not run here. "wait 0" lets the device run it and everything
            // it queues until the app is idle, then returns the pages printed meanwhile.
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(action);
            return _device.Run("wait 0");
        }

        /// <summary>Opens the local storage and taps the item menu's entry for the test's file.</summary>
        string SendFromItemMenu(string entry)
        {
            // The MediaPagesTests helpers open the storage and wait for the file's list entry.
            MediaPagesTests.Open(_device, "Local Storage");
            MediaPagesTests.WaitFor(_device, "] " + _name);
            _device.Run("hold lstFiles " + _name);
            // Passes only when the pages printed since the tap do not include the main page, that
            // is, when the entry's page has been shown.
            return Until(_device, "tap \"" + entry + "\"", p => !p.Contains("== MainPage"));
        }

        /// <summary>Does the command, then waits until the pages printed since (with their notices) show what is wanted.</summary>
        static string Until(Device device, string command, Func<string, bool> condition)
        {
            // Pages are appended, never replaced, so a notice printed in any round still satisfies
            // the condition later.
            string pages = device.Run(command);
            // At most 100 waits of 0.2 seconds, about 20 seconds of device time; after that the
            // assertion fails and shows every page collected.
            for (int i = 0; i < 100 && !condition(pages); i++)
                pages += "\n" + device.Run("wait 0.2");
            Assert.True(condition(pages), pages);
            return pages;
        }

        [Fact]
        public void FtpServerPageServesTheStorageToAClientAndRefusesAWrongPassword()
        {
            // Authentication is switched on with user u and password p, saved before the app
            // starts so the server page reads them.
            Set("FTPUseAuth", true);
            Set("FTPUser", "u");
            Set("FTPPass", "p");
            Phone.Start(_device);
            _device.Run("menu menu");
            var page = _device.Run("tap lstMainMenu \"ftp server\"");
            Assert.Contains("== FtpServerPage", page);
            page = _device.Run("menu start");
            // The page shows the address on the fixed port 2121.
            Assert.Matches(@"txtUrl: ftp://[0-9.]+:2121", page);

            using (var bad = new FtpClient("127.0.0.1", "u", "wrong", 2121))
                Assert.Throws<FtpAuthenticationException>(() => bad.Connect());
            using (var client = new FtpClient("127.0.0.1", "u", "p", 2121))
            {
                client.Connect();
                // The root lists storages as folders, and only the local storage is offered here.
                var storages = client.GetListing("/").Select(i => i.Name).ToList();
                Assert.Contains("Local Storage", storages);
                Assert.Contains(_name, client.GetListing("Local Storage").Select(i => i.Name));
                Assert.DoesNotContain("SD Card", storages);
                Assert.DoesNotContain("Phone's Storage", storages);
                client.SetWorkingDirectory("/Local Storage");
                // After the change of directory, a relative listing with NoPath gives bare names.
                Assert.Contains(_name, client.GetListing("", FtpListOption.NoPath).Select(i => i.Name));
                Assert.True(client.DownloadBytes(out byte[] got, _name));
                Assert.Equal(_data, got);
                // The upload goes to a new name ending "u.bin", so it leaves the test file alone,
                // and Dispose deletes it by prefix.
                Assert.Equal(FtpStatus.Success, client.UploadBytes(Encoding.UTF8.GetBytes("up"), _name.Replace(".bin", "u.bin")));
            }
            Assert.Equal("up", File.ReadAllText(Path.Combine(_ftp, _name.Replace(".bin", "u.bin"))));
            // The server's notices are checked once the upload notice has appeared; each one
            // carries a time and the client's address and port.
            page = Until(_device, "wait 0", p => p.Contains("uploaded by"));
            Assert.Matches(@"\d\d:\d\d:\d\d - Client 127\.0\.0\.1:\d+ connected", page);
            Assert.Contains("File " + _name + " downloaded by 127.0.0.1:", page);

            // Stopping closes the listener, so a new connection is refused.
            page = Until(_device, "menu stop", p => p.Contains("Server closed"));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 2121).Dispose());

            // A client's event still queued when the page is left and its server stopped: the app goes on.
            _device.Run("menu start");
            // Within one UI action, the page is left and a one-second sleep is queued behind it. A
            // client then connects and reads up to 100 bytes, so the server raises its event while
            // the UI thread is still busy and before the queued work runs.
            page = OnUi(() =>
            {
                App.RootFrame.GoBack();
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => Thread.Sleep(1000));
                using (var client = new TcpClient("127.0.0.1", 2121))
                    client.GetStream().Read(new byte[100], 0, 100);
                // Gives the server time to queue its handling of the connection before the action
                // returns.
                Thread.Sleep(300);
            });
            Assert.Contains("== MainPage", page);
            Assert.DoesNotContain("unhandled exception", page);
        }

        [Fact]
        public async Task SendByHttpServesTheFileAndPublishesItsAddressByNfc()
        {
            // Tells the device that an NFC peer is in range, so the page's NFC switch has
            // somewhere to publish.
            Environment.SetEnvironmentVariable("PHONE_NFC_PEER", "phone2");
            Phone.Start(_device);
            SendFromItemMenu("send by http");
            // Waits for the served address, shown on port 8080.
            var page = Until(_device, "wait 0", p => p.Contains("infoTextBlock: http"));
            Assert.Matches(@"infoTextBlock: http://[0-9.]+:8080", page);
            // The address is the last word of the infoTextBlock line.
            string url = page.Split('\n').First(l => l.Contains("infoTextBlock:")).Split(' ').Last().Trim();

            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                var response = await http.GetAsync("http://127.0.0.1:8080/");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(_data, await response.Content.ReadAsByteArrayAsync());
                // Only the root path serves the file; any other path gets 404.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("http://127.0.0.1:8080/other")).StatusCode);
            }

            // Tapping the switch publishes the page's address to the peer, and the test waits
            // until that message is withdrawn.
            page = Until(_device, "tap tsNFC", p => p.Contains("withdrawn"));
            // The NFC message carries the same address the page shows.
            Assert.Contains("! nfc message 1: " + url, page);

            // The switch is saved on: the page opened again publishes at once.
            _device.Run("back");
            _device.Run("hold lstFiles " + _name);
            // The switch is not tapped this time: it was saved on, so the second opening publishes
            // by itself, as message 2.
            page = Until(_device, "tap \"send by http\"", p => p.Contains("withdrawn"));
            Assert.Contains("! nfc message 2: " + url, page);

            _device.Run("back");
            // Going back stops the HTTP server, so port 8080 refuses connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8080).Dispose());
        }

        [Fact]
        public void SendEmailFormMailsTheFileAndShowsARefusedLogin()
        {
            using (var smtp = new SmtpClientTests.Server())
            {
                Set("SmtpServer", "127.0.0.1");
                Set("SmtpPort", smtp.Port);
                Set("SmtpUsername", "me@example.com");
                Set("SmtpPassword", "wrong");
                Phone.Start(_device);
                // Opened with no file chosen, the page goes back.
                var page = OnUi(() =>
                {
                    // With no item chosen the form has no file, so it goes back to the main page
                    // by itself.
                    PocketFtpServer.Classes.StaticDB.editItem = null;
                    App.RootFrame.Navigate(new Uri("/SendEmailForm.xaml", UriKind.Relative));
                });
                Assert.Contains("== MainPage", page);
                Assert.DoesNotContain("unhandled exception", page);

                page = SendFromItemMenu("send by e-mail");
                // The message box is prefilled with the file's name.
                Assert.Contains("txtMessage: [Your message is ready: " + _name + "]", page);
                _device.Run("type txtRecipient you@example.com");
                _device.Run("type txtSubject \"the file\"");

                // The file gone since the list was shown: the send fails with its error.
                File.Delete(Path.Combine(_ftp, _name));
                // The send reports the missing file, and a dialog waits for "answer ok".
                Until(_device, "menu send", p => p.Contains("Sending failed : Could not find file"));
                _device.Run("answer ok");
                File.WriteAllBytes(Path.Combine(_ftp, _name), _data);

                // With the file restored, the login is refused; the form stays open so the send
                // can be tried again.
                page = Until(_device, "menu send", p => p.Contains("Sending failed : "));
                Assert.Contains("== SendEmailForm", page);
                _device.Run("answer ok");

                // The password is changed through the app's Settings on the UI thread, so the next
                // send uses "secret" without a restart.
                OnUi(() => ((App)System.Windows.Application.Current).Settings.SmtpPassword = "secret");
                _device.Run("menu send");
                // A successful send returns to the main page.
                page = Until(_device, "wait 0", p => p.Contains("== MainPage"));
                var message = Assert.Single(smtp.Messages);
                Assert.Contains("Subject: the file", message);
                Assert.Contains("you@example.com", message);
                // The attachment is base64 split into lines, so line breaks are removed before
                // looking for the first 60 characters of the data's encoding.
                Assert.Contains(Convert.ToBase64String(_data).Substring(0, 60), message.Replace("\r\n", ""));
            }
        }

        [Fact]
        public void SendByBTPushesTheFileToThePairedDeviceOrSaysThereIsNoFile()
        {
            string received = Path.Combine(_phone, "peer");
            // Two OBEX receivers on local ports are listed as paired devices below; Watch takes
            // packets of at most 4096 bytes.
            using (var peer = new ObexPeer.ObexReceiver(received))
            using (var watch = new ObexPeer.ObexReceiver(Path.Combine(_phone, "watch")) { MaxPacket = 4096 })
            {
                peer.Start();
                watch.Start();
                // Peers are given as name=host:port pairs separated by semicolons.
                Environment.SetEnvironmentVariable("PHONE_BLUETOOTH_PEERS", "MyPC=127.0.0.1:" + peer.Port + ";Watch=127.0.0.1:" + watch.Port);
                Phone.Start(_device);

                // Opened with no file, the page says so, and the dialog's Ok returns to the main
                // page.
                var page = OnUi(() => App.RootFrame.Navigate(new Uri("/SendByBT.xaml", UriKind.Relative)));
                Assert.Contains("No file selected.", page);
                page = _device.Run("answer Ok");
                Assert.Contains("== MainPage", page);

                // With Bluetooth off the search says so; switched on, refresh finds the devices.
                Environment.SetEnvironmentVariable("PHONE_BLUETOOTH", "off");
                SendFromItemMenu("send by bluetooth");
                Until(_device, "wait 0", p => p.Contains("Bluetooth is turned off."));
                _device.Run("answer Ok");
                Environment.SetEnvironmentVariable("PHONE_BLUETOOTH", null);
                // With Bluetooth back on, refresh finds the devices and the page shows the file's
                // name.
                page = _device.Run("menu refresh");
                Assert.Contains("txtFileName: " + _name, page);
                Assert.DoesNotContain("unhandled exception", page);
                _device.Run("select lbDevices MyPC");
                // Sending to MyPC waits for the ok status.
                page = Until(_device, "menu send", p => p.Contains("txtStatus: ok"));
                Assert.Contains("txtDevName: MyPC", page);

                var file = Assert.Single(peer.Files);
                // The name, the 70000 bytes received and the length announced at connect all match
                // the file.
                Assert.Equal((_name, 70000L, 70000L), (file.Name, file.Length, file.ConnectLength));
                Assert.Equal(_data, File.ReadAllBytes(Path.Combine(received, _name)));

                // A device that takes shorter packets gets the file in packets no longer than that.
                _device.Run("select lbDevices Watch");
                // Stops waiting when Watch has a file or the send has failed, so a failure shows
                // up at the Single below rather than as a timeout.
                Until(_device, "menu send", p => watch.Files.Count > 0 || p.Contains("txtStatus: Failed"));
                Assert.Equal(_data, Assert.Single(watch.Files).Data);

                // A file gone since the list was shown: its copy's box closes and the main page stays.
                _device.Run("back");
                // The file is deleted while the list still shows it.
                File.Delete(Path.Combine(_ftp, _name));
                _device.Run("hold lstFiles " + _name);
                _device.Run("tap \"send by bluetooth\"");
                page = _device.Run("wait 0.5");
                Assert.Contains("== MainPage", page);
                // No downloading text appears, so the copy's progress box was closed.
                Assert.DoesNotContain(Resources.AppResources.txt_Downloading, page);
            }
        }
    }
}
