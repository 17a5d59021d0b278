using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using WPTcpConnections.SMTP;
using Xunit;

namespace PocketFtpServer.Tests
{
    public class SmtpClientTests
    {
        /// <summary>
        /// A real SMTP server on 127.0.0.1 that wants AUTH as me@example.com / secret and keeps each message;
        /// given a certificate, it offers STARTTLS and AUTH only after it. Commands lists the commands it was given.
        /// </summary>
        internal sealed class Server : MessageStore, IDisposable
        {
            /// <summary>
            /// Holds each message as received; additions are locked because sessions run on server
            /// threads.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            public readonly List<string> Commands = new List<string>();
            public readonly int Port;
            readonly SmtpServer.SmtpServer _server;
            readonly CancellationTokenSource _stop = new CancellationTokenSource();

            public Server(X509Certificate2 certificate = null)
            {
                // Binding port 0 lets the system pick a free port, which is released so the SMTP
                // server can bind the same number.
                using (var probe = new TcpListener(IPAddress.Loopback, 0))
                {
                    probe.Start();
                    Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                }
                var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                    .Endpoint(b =>
                    {
                        // AUTH is required, and it is allowed over plain TCP only when there is no
                        // certificate, so with one the client must send STARTTLS first.
                        b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AuthenticationRequired().AllowUnsecureAuthentication(certificate == null);
                        if (certificate != null)
                            b.Certificate(certificate);
                    })
                    .Build();
                var services = new SmtpServer.ComponentModel.ServiceProvider();
                // The server object is also the message store, so SaveAsync receives each message.
                services.Add(this);
                services.Add(new DelegatingUserAuthenticator((user, password) => user == "me@example.com" && password == "secret"));
                _server = new SmtpServer.SmtpServer(options, services);
                // Records each session's command names in order, under a lock because sessions may
                // run in parallel.
                _server.SessionCreated += (s, e) => e.Context.CommandExecuting += (c, a) => { lock (Commands) Commands.Add(a.Command.Name); };
                // Not awaited: the server runs in the background until Dispose cancels _stop.
                _server.StartAsync(_stop.Token);
            }

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                lock (Messages)
                    Messages.Add(Encoding.ASCII.GetString(buffer.ToArray()));
                return Task.FromResult(SmtpResponse.Ok);
            }

            public void Dispose()
            {
                _stop.Cancel();
                // Waits up to 5 seconds for the server to stop; running out of time does not
                // throw.
                _server.ShutdownTask.Wait(5000);
            }
        }

        sealed class Progress : IProgress<int>
        {
            public readonly List<int> Reports = new List<int>();
            /// <summary>
            /// Locked because the client may report from another thread.
            /// </summary>
            public void Report(int value) { lock (Reports) Reports.Add(value); }
        }

        static MailMessage Message(byte[] attachment)
        {
            // As SendByEmailAction builds it, plus a Cc.
            var msg = new MailMessage();
            // The attachment is a plain memory stream here; the download case swaps in Download.
            msg.Attachment = new MemoryStream(attachment);
            msg.Body = "See the file.";
            msg.Filename = "photo.jpg";
            msg.Subject = "A file";
            msg.To.Add("you@example.com");
            msg.Cc.Add("him@example.com");
            return msg;
        }

        /// <summary>A cloud file's download stream, which hands out a few bytes a read.</summary>
        sealed class Download : MemoryStream
        {
            public Download(byte[] data) : base(data) { }
            /// <summary>
            /// Both async overloads cap a read at 10 bytes, so the client must loop until the
            /// stream ends; 10000 bytes, for example, take 1000 reads.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel) => base.ReadAsync(buffer, offset, Math.Min(count, 10), cancel);
            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default) => base.ReadAsync(buffer.Slice(0, Math.Min(buffer.Length, 10)), cancel);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SendEmailDeliversHeadersBodyAndAttachment(bool downloaded)
        {
            // 10000 bytes, each i * 13 truncated to a byte.
            var data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 13)).ToArray();
            using (var server = new Server())
            {
                var progress = new Progress();
                var client = new SmtpClient("127.0.0.1", server.Port, "me@example.com", "me@example.com", "secret", false);
                var msg = Message(data);
                if (downloaded)
                    msg.Attachment = new Download(data);
                // On failure the client's LastError is the assertion message, and the 20-second
                // limit keeps a stuck send from hanging the run.
                Assert.True(await client.SendEmail(msg, new CancellationTokenSource(), progress).WaitAsync(TimeSpan.FromSeconds(20)), client.LastError);

                string mail = Assert.Single(server.Messages);
                // The headers begin with From, To and Cc, in that order.
                Assert.StartsWith("From: me@example.com <me@example.com>\r\nTo: you@example.com\r\nCc: him@example.com\r\n", mail);
                Assert.Contains("\r\nSubject: A file\r\n", mail);
                // The date header holds a weekday, day, month, year, time and a numeric zone
                // offset.
                Assert.Matches(@"\r\nDate: [A-Z][a-z]{2}, \d{1,2} [A-Z][a-z]{2} \d{4} \d\d:\d\d:\d\d [+-]\d{4}\r\n", mail);
                // The boundary is read from the first "boundary=" to the end of its line, as it
                // stands.
                string boundary = mail.Split("boundary=")[1].Split("\r\n")[0];
                var parts = mail.Split("--" + boundary);
                // Splitting by the boundary gives the headers, the body, the attachment and the
                // closing "--" remainder: four parts, so exactly two MIME parts.
                Assert.Equal(4, parts.Length);
                // The body part ends with the text followed by a blank line.
                Assert.EndsWith("\r\n\r\nSee the file.\r\n\r\n", parts[1]);
                Assert.Contains("Content-Type: image/jpeg; name=\"photo.jpg\"\r\n", parts[2]);
                // The attachment's base64 lines follow the blank line after its headers.
                var lines = parts[2].Split("\r\n\r\n", 2)[1].Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                // No line is longer than 76 characters, the MIME base64 limit.
                Assert.All(lines, l => Assert.True(l.Length <= 76));
                Assert.Equal(data, Convert.FromBase64String(string.Concat(lines)));
                // The last progress report is 100 once the send completes.
                Assert.Equal(100, progress.Reports.Last());
            }
        }

        [Fact]
        public async Task SendEmailWithoutAttachmentKeepsABodyLineOfOneDot()
        {
            using (var server = new Server())
            {
                var msg = Message(new byte[0]);
                // Without a filename the message is sent with no attachment part, so the body ends
                // the message.
                msg.Filename = null;
                msg.Body = "One\r\n.\r\nTwo";
                var client = new SmtpClient("127.0.0.1", server.Port, "me@example.com", "me@example.com", "secret", false);
                Assert.True(await client.SendEmail(msg, new CancellationTokenSource(), new Progress()).WaitAsync(TimeSpan.FromSeconds(20)), client.LastError);

                // A line holding only a dot would end the DATA section, so the client must double
                // it and the server removes the extra dot; the stored message ends with the body
                // unchanged.
                Assert.EndsWith("\r\n\r\nOne\r\n.\r\nTwo", Assert.Single(server.Messages));
            }
        }

        [Fact]
        public async Task SendEmailSaysEhloAgainAfterStartTls()
        {
            // The server's certificate for 127.0.0.1, trusted for the run.
            using (var key = RSA.Create(2048))
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                // Valid from a day before now to a day after.
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // Added to the user's trusted roots so the client's TLS check accepts it; the
                    // finally block removes it even if the test fails.
                    store.Add(certificate);
                    try
                    {
                        using (var server = new Server(certificate))
                        {
                            var client = new SmtpClient("127.0.0.1", server.Port, "me@example.com", "me@example.com", "secret", false);
                            Assert.True(await client.SendEmail(Message(new byte[10]), new CancellationTokenSource(), new Progress()).WaitAsync(TimeSpan.FromSeconds(20)), client.LastError);
                            Assert.Single(server.Messages);
                            // After STARTTLS the client greets again with EHLO before AUTH, since
                            // the server offers AUTH only on the encrypted session.
                            Assert.Equal(new[] { "EHLO", "STARTTLS", "EHLO", "AUTH" }, server.Commands.Take(4));
                        }
                    }
                    finally
                    {
                        store.Remove(certificate);
                    }
                }
            }
        }

        [Fact]
        public async Task SendEmailReturnsFalseWithTheReplyWhenTheLoginIsRefused()
        {
            using (var server = new Server())
            {
                var client = new SmtpClient("127.0.0.1", server.Port, "me@example.com", "me@example.com", "wrong", false);
                // With a wrong password, SendEmail returns false rather than throwing.
                Assert.False(await client.SendEmail(Message(new byte[10]), new CancellationTokenSource(), new Progress()).WaitAsync(TimeSpan.FromSeconds(20)));
                // LastError holds the server's reply, with code 535 for failed authentication.
                Assert.Contains("535", client.LastError);
                Assert.Empty(server.Messages);
            }
        }
    }
}
