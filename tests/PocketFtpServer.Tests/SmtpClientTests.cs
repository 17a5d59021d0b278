using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        /// <summary>A real SMTP server on 127.0.0.1 that wants AUTH as me@example.com / secret and keeps each message.</summary>
        internal sealed class Server : MessageStore, IDisposable
        {
            public readonly List<string> Messages = new List<string>();
            public readonly int Port;
            readonly SmtpServer.SmtpServer _server;
            readonly CancellationTokenSource _stop = new CancellationTokenSource();

            public Server()
            {
                using (var probe = new TcpListener(IPAddress.Loopback, 0))
                {
                    probe.Start();
                    Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                }
                var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                    .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AuthenticationRequired().AllowUnsecureAuthentication())
                    .Build();
                var services = new SmtpServer.ComponentModel.ServiceProvider();
                services.Add(this);
                services.Add(new DelegatingUserAuthenticator((user, password) => user == "me@example.com" && password == "secret"));
                _server = new SmtpServer.SmtpServer(options, services);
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
                _server.ShutdownTask.Wait(5000);
            }
        }

        sealed class Progress : IProgress<int>
        {
            public readonly List<int> Reports = new List<int>();
            public void Report(int value) { lock (Reports) Reports.Add(value); }
        }

        static MailMessage Message(byte[] attachment)
        {
            // As SendByEmailAction builds it, plus a Cc.
            var msg = new MailMessage();
            msg.Attachment = new MemoryStream(attachment);
            msg.Body = "See the file.";
            msg.Filename = "photo.jpg";
            msg.Subject = "A file";
            msg.To.Add("you@example.com");
            msg.Cc.Add("him@example.com");
            return msg;
        }

        [Fact]
        public async Task SendEmailDeliversHeadersBodyAndAttachment()
        {
            var data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 13)).ToArray();
            using (var server = new Server())
            {
                var progress = new Progress();
                var client = new SmtpClient("127.0.0.1", server.Port, "me@example.com", "me@example.com", "secret", false);
                Assert.True(await client.SendEmail(Message(data), new CancellationTokenSource(), progress).WaitAsync(TimeSpan.FromSeconds(20)), client.LastError);

                string mail = Assert.Single(server.Messages);
                Assert.StartsWith("From: me@example.com <me@example.com>\r\nTo: you@example.com\r\nCc: him@example.com\r\n", mail);
                Assert.Contains("\r\nSubject: A file\r\n", mail);
                string boundary = mail.Split("boundary=")[1].Split("\r\n")[0];
                var parts = mail.Split("--" + boundary);
                Assert.Equal(4, parts.Length);
                Assert.EndsWith("\r\n\r\nSee the file.\r\n\r\n", parts[1]);
                Assert.Contains("Content-Type: image/jpeg; name=\"photo.jpg\"\r\n", parts[2]);
                var lines = parts[2].Split("\r\n\r\n", 2)[1].Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                Assert.All(lines, l => Assert.True(l.Length <= 76));
                Assert.Equal(data, Convert.FromBase64String(string.Concat(lines)));
                Assert.Equal(100, progress.Reports.Last());
            }
        }

        [Fact]
        public async Task SendEmailReturnsFalseWithTheReplyWhenTheLoginIsRefused()
        {
            using (var server = new Server())
            {
                var client = new SmtpClient("127.0.0.1", server.Port, "me@example.com", "me@example.com", "wrong", false);
                Assert.False(await client.SendEmail(Message(new byte[10]), new CancellationTokenSource(), new Progress()).WaitAsync(TimeSpan.FromSeconds(20)));
                Assert.Contains("535", client.LastError);
                Assert.Empty(server.Messages);
            }
        }
    }
}
