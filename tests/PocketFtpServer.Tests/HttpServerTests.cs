/*
 * Checks the app's HttpServer using raw TCP requests read until the server closes. Request splits
 * each reply at the first blank line into head and body. The handlers repeat how the app's pages
 * answer: one sends a file or an error, and one relays a request to a remote item served by an
 * HttpListener. A last test checks how HttpRequestBase parses a request line, its arguments,
 * headers and body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WPTcpConnections.Http;
using WPTcpConnections.Http.Messages;
using Xunit;

namespace PocketFtpServer.Tests
{
    public class HttpServerTests
    {
        /// <summary>
        /// Byte i is i * 7 modulo 256, so a shifted or dropped byte shows up; for example, index
        /// 1000 holds 7000 mod 256, which is 88.
        /// </summary>
        static readonly byte[] Data = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>Sends a raw request and reads the reply until the server closes: (head, body).</summary>
        static (string, byte[]) Request(EndPoint server, string request)
        {
            using (var client = new TcpClient())
            {
                // After 10 seconds without data, the read fails instead of hanging on a server
                // that never closes.
                client.ReceiveTimeout = 10000;
                client.Connect((IPEndPoint)server);
                var stream = client.GetStream();
                stream.Write(Encoding.ASCII.GetBytes(request));
                var reply = new MemoryStream();
                // Reads until the server closes the connection, so the whole reply is read without
                // parsing lengths.
                stream.CopyTo(reply);
                var bytes = reply.ToArray();
                // Latin1 maps each byte to exactly one char, so the index found is the byte offset
                // even with a binary body.
                int end = Encoding.Latin1.GetString(bytes).IndexOf("\r\n\r\n");
                Assert.True(end > 0, "no CRLF CRLF after the header");
                // The head keeps its last CRLF; the body starts after the blank line, 4 bytes on.
                return (Encoding.ASCII.GetString(bytes, 0, end + 2), bytes.Skip(end + 4).ToArray());
            }
        }

        [Fact]
        public void SendByHttpAnswersRootWithTheFileOthersWith404AndANullStreamWith500()
        {
            // Captured by the handler, so changing it between requests changes the answer.
            Stream file = null;
            var server = new HttpServer(1, (uint)(1024 * 64));
            server.Start(new IPEndPoint(IPAddress.Loopback, 0));
            // As SendByHttp.server_TextReceived answers.
            server.TextReceived += (sender, e) =>
            {
                var s = sender as HttpServer;
                if (e.HttpRequest.URL == "/")
                {
                    if (file != null)
                    {
                        var hfr = new HttpFileResponse("HTTP/1.1", "200", "OK");
                        // The file name holds a space, and the header below must quote it.
                        hfr.SetFileStream(file, "a b.bin");
                        s.SendMessage(hfr, e.e);
                    }
                    else
                        s.SendMessage(new HttpErrorResponse("HTTP/1.1", "500", "Server error. Access to file has been blocked"), e.e);
                }
                else
                    s.SendMessage(new HttpErrorResponse("HTTP/1.1", "404", "Not found"), e.e);
            };
            try
            {
                file = new MemoryStream(Data);
                var (head, body) = Request(server.LocalEndpoint, "GET / HTTP/1.1\r\nHost: phone\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", head);
                Assert.Contains("\r\nContent-Disposition: attachment; filename=\"a b.bin\"\r\n", head);
                // The length is taken from the stream: 200000 bytes.
                Assert.Contains("\r\nContent-Length: 200000\r\n", head);
                Assert.Equal(Data, body);

                (head, body) = Request(server.LocalEndpoint, "GET /favicon.ico HTTP/1.1\r\nHost: phone\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 404 Not found\r\n", head);

                // With no stream the handler answers 500.
                file = null;
                (head, body) = Request(server.LocalEndpoint, "GET / HTTP/1.1\r\nHost: phone\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 500 ", head);
            }
            finally
            {
                server.CloseServer();
            }
        }

        [Fact]
        public void VideoPlayerRelaysARangeRequestAndAChunkedAnswerFromTheCloudItem()
        {
            // A free port is found by binding port 0 and releasing it, because HttpListener needs
            // a fixed prefix.
            int port;
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            var cloud = new HttpListener();
            cloud.Prefixes.Add("http://127.0.0.1:" + port + "/");
            cloud.Start();
            // The cloud item: answers a Range with 206 and the bytes asked for, then the whole item chunked.
            var serving = Task.Run(() =>
            {
                var ctx = cloud.GetContext();
                // "bytes=1000-70999" loses its first 6 chars, leaving 1000 and 70999.
                var range = ctx.Request.Headers["Range"].Substring(6).Split('-').Select(int.Parse).ToArray();
                ctx.Response.StatusCode = 206;
                ctx.Response.AddHeader("Content-Range", "bytes " + range[0] + "-" + range[1] + "/" + Data.Length);
                // 70999 - 1000 + 1 = 70000 bytes.
                ctx.Response.ContentLength64 = range[1] - range[0] + 1;
                ctx.Response.OutputStream.Write(Data, range[0], range[1] - range[0] + 1);
                ctx.Response.Close();
                // The second request is answered with the whole item in chunked encoding.
                ctx = cloud.GetContext();
                ctx.Response.SendChunked = true;
                ctx.Response.OutputStream.Write(Data);
                ctx.Response.Close();
            });
            string webLink = "http://127.0.0.1:" + port + "/video.mp4";
            var server = new HttpServer(25, 65536);
            // As VideoPlayer.server_TextReceived relays.
            server.TextReceived += async (sender, e) => await Task.Run(() =>
            {
                try
                {
                    var wC = (HttpWebRequest)WebRequest.CreateHttp(webLink);
                    // The client's Range header is passed on only when the client sent one.
                    if (e.HttpRequest.Headers.ContainsKey("Range"))
                        wC.Headers["Range"] = e.HttpRequest.Headers["Range"];
                    wC.AllowReadStreamBuffering = false;
                    var task = Task<WebResponse>.Factory.FromAsync(wC.BeginGetResponse, wC.EndGetResponse, wC);
                    // Waits up to 20 seconds; if no response arrives by then, nothing is sent to
                    // the client.
                    if (task.Wait(20000))
                        server.SendMessage(new HttpProxyResponse(task.Result as HttpWebResponse), e.e);
                }
                catch (Exception ex)
                {
                    // Any failure is answered with a 404 whose body is the exception's message.
                    var errorResponse = new HttpTextResponse("404", "404");
                    errorResponse.Body = ex.Message;
                    server.SendMessage(errorResponse, e.e);
                }
            });
            server.Start(new IPEndPoint(IPAddress.Loopback, 0));
            try
            {
                var (head, body) = Request(server.LocalEndpoint, "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nRange: bytes=1000-70999\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 206 Partial Content\r\n", head);
                Assert.Contains("\r\nContent-Range: bytes 1000-70999/200000\r\n", head);
                // The 70000 bytes relayed are those from offset 1000.
                Assert.Equal(Data.Skip(1000).Take(70000), body);

                (head, body) = Request(server.LocalEndpoint, "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", head);
                // The chunked answer reaches the client without Transfer-Encoding, as a plain body
                // read until close.
                Assert.DoesNotContain("Transfer-Encoding", head);
                Assert.Equal(Data, body);
                // Both requests to the remote item must have been served.
                Assert.True(serving.Wait(10000));
            }
            finally
            {
                server.CloseServer();
                cloud.Close();
            }
        }

        [Fact]
        public void RequestParserDecodesTheUrlAndArgumentsAndKeepsTheBodyBytes()
        {
            var request = new HttpRequestBase("POST /my%20file.txt?a=1&b=x%26y HTTP/1.1\r\nHost: phone\r\nContent-Length: 4\r\n\r\n\u00ffab\n");
            Assert.Equal("POST", request.Method);
            Assert.Equal("/my file.txt", request.URL);
            Assert.Equal("1", request.Args["a"]);
            Assert.Equal("x&y", request.Args["b"]);
            Assert.Equal("HTTP/1.1", request.HttpVer);
            Assert.Equal("phone", request.Headers["Host"]);
            Assert.Equal(new byte[] { 0xff, (byte)'a', (byte)'b', (byte)'\n' }, request.BodyData);
        }
    }
}
