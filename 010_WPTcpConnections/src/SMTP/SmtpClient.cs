/*
 * Sends one email over an SMTP session on a WinRT StreamSocket. SendEmail runs the whole exchange
 * in order: greeting, EHLO, optional STARTTLS with a second EHLO, AUTH LOGIN or AUTH PLAIN,
 * envelope, headers, then either a plain body or a multipart body with one base64 attachment, and
 * finally QUIT. Each command goes out through SendString, and its reply is read by ReadString and
 * checked against expected reply codes by Check_Response and compareResponse. Any failure becomes
 * a false result, with the error text stored in LastError.
 */
using System;
using System.Linq;
using System.IO;
using Windows.Networking.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking;
using Windows.Storage.Streams;
using WPTcpConnections.Mime;

namespace WPTcpConnections.SMTP
{
    public class SmtpClient
    {
        /// <summary>
        /// Set to the exception message when SendEmail completes with false, including "Canceled"
        /// after cancellation; it is not cleared on success.
        /// </summary>
        public String LastError;

        private String _server;
        private int _port;
        private String _userName;
        private String _password;
        private String _name;
        private bool _useSSL;
        TimeSpan ReadTimeout = TimeSpan.FromMilliseconds(5000);
        TimeSpan WriteTimeout = TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// SMTP reply codes that are expected after each command; compareResponse matches them
        /// against the first three characters of a reply.
        /// </summary>
        enum SMTPResponse
        {
            CONNECT_SUCCESS = 220,
            GENERIC_SUCCESS = 250,
            DATA_SUCCESS = 354,
            QUIT_SUCCESS = 221,
            AUTH_SUCCESS = 235,
            LOGIN_USERNAMEPASSWORD = 334
        }

        public SmtpClient(string server, int port, string name, string userName, string password, bool useSsl)
        {
            _server = server;
            _port = port;
            _name = name;
            _userName = userName;
            _password = password;
            _useSSL = useSsl;
        }

        /// <summary>
        /// Path.GetExtension keeps the leading dot, and the result is lower-cased, so "report.PDF"
        /// is looked up as ".pdf". A name with no extension, or an extension not in
        /// MimeHelper._mappings, falls back to application/octet-stream.
        /// </summary>
        public static string GetMimeType(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLower();
            if (MimeHelper._mappings.ContainsKey(ext))
            {
                return MimeHelper._mappings[ext];
            }
            return "application/octet-stream";
        }

        /// <summary>
        /// The returned task comes from _compl and always ends with a result rather than a fault,
        /// because every exception inside is caught. The result is true once the message is
        /// accepted and false otherwise. Cancellation is polled between steps, and the token is
        /// also passed to the attachment read.
        /// </summary>
        public Task<bool> SendEmail(MailMessage message, CancellationTokenSource token, IProgress<int> progress)      
        {
            var _compl = new TaskCompletionSource<bool>();
            Task t = new Task(async () =>
              {
                  StreamSocket _cmdClient = new StreamSocket();
                  try
                  {
                   
                      checkCancel(token);
                      await _cmdClient.ConnectAsync(new HostName(_server), _port.ToString(),
                          _useSSL ? SocketProtectionLevel.Ssl : SocketProtectionLevel.PlainSocket);

                      // The server must greet with 220 before any command is sent.
                      await Check_Response(_cmdClient, SMTPResponse.CONNECT_SUCCESS);
                      await SendString(_cmdClient, string.Format("EHLO {0}\r\n", "192.168.1.34"));
                      string ehloReply = await ReadString(_cmdClient);
                      // When STARTTLS is advertised, the connection is upgraded and EHLO is sent
                      // again. The capability list read after TLS replaces the first one, so the
                      // AUTH choice below uses the post-TLS list.
                      if (ehloReply.Contains("STARTTLS"))
                      {
                          await SendString(_cmdClient, "STARTTLS\r\n");
                          await Check_Response(_cmdClient, SMTPResponse.CONNECT_SUCCESS);
                          await _cmdClient.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new HostName(_server));
                          await SendString(_cmdClient, string.Format("EHLO {0}\r\n", "192.168.1.34"));
                          ehloReply = await ReadString(_cmdClient);
                      }

                      
                      checkCancel(token);
                      if (ehloReply != null)
                      {
                          // AUTH LOGIN is preferred when advertised. The server prompts with 334
                          // for the base64 user name and again for the base64 password, and then
                          // 235 confirms the login.
                          if (ehloReply.Contains("AUTH") && ehloReply.Contains("LOGIN"))
                          {
                              await SendString(_cmdClient, string.Format("AUTH LOGIN\r\n"));
                              await Check_Response(_cmdClient, SMTPResponse.LOGIN_USERNAMEPASSWORD);

                              await SendString(_cmdClient, string.Format("{0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(_userName))));
                              await Check_Response(_cmdClient, SMTPResponse.LOGIN_USERNAMEPASSWORD);
                              await SendString(_cmdClient, string.Format("{0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(_password))));
                              await Check_Response(_cmdClient, SMTPResponse.AUTH_SUCCESS);
                          }
                          else if (ehloReply.Contains("AUTH") && ehloReply.Contains("PLAIN"))
                          {
                              //AUTH PLAIN base64(USER+NULL+PASSWORD)
                              await SendString(_cmdClient, string.Format("AUTH PLAIN {0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("\0{0}\0{1}", _userName, _password)))));
                              await Check_Response(_cmdClient, new SMTPResponse[] { SMTPResponse.AUTH_SUCCESS, SMTPResponse.AUTH_SUCCESS });
                          }
                      }
                      else
                      {
                          // This branch runs only when ehloReply is null. compareResponse then
                          // fails on Substring and returns false, so this always throws "Login
                          // failed".
                          if (!compareResponse(ehloReply, SMTPResponse.GENERIC_SUCCESS))
                              throw new Exception("Login failed");
                      }
                      checkCancel(token);
                      // The user name doubles as the envelope sender. StripLineBreaks keeps a CR
                      // or LF in any value from starting an extra command or header line.
                      await SendString(_cmdClient, string.Format("MAIL From: <{0}> {1}", StripLineBreaks(_userName), "\r\n"));
                      await Check_Response(_cmdClient, SMTPResponse.GENERIC_SUCCESS);
                      // Every To and Cc address gets its own RCPT TO, and each one needs 250
                      // before the next is sent.
                      foreach (string to in message.To)
                      {
                          await SendString(_cmdClient, string.Format("RCPT TO: <{0}>\r\n", StripLineBreaks(to)));
                          await Check_Response(_cmdClient, SMTPResponse.GENERIC_SUCCESS);
                      }
                      checkCancel(token);
                      foreach (string cc in message.Cc)
                      {
                          await SendString(_cmdClient, string.Format("RCPT TO: <{0}>\r\n", StripLineBreaks(cc)));
                          await Check_Response(_cmdClient, SMTPResponse.GENERIC_SUCCESS);
                      }
                      checkCancel(token);
                      // The server must answer 354 before header and body text is accepted.
                      await SendString(_cmdClient, "DATA\r\n");
                      await Check_Response(_cmdClient, SMTPResponse.DATA_SUCCESS);
                      StringBuilder SB = new StringBuilder();
                      checkCancel(token);
                      SB.Append(string.Format("From: {0} <{1}>\r\n", StripLineBreaks(_name), StripLineBreaks(_userName)));      //from
                      SB.Append("To: ");

                      // Recipients are joined with commas and no spaces into a single header line.
                      for (int i = 0; i < message.To.Count; i++)
                      { //send to
                          SB.Append(i > 0 ? "," : "");
                          SB.Append(StripLineBreaks(message.To[i]));
                      }
                      SB.Append("\r\n");
                      if (message.Cc.Count > 0)
                      { 
                          SB.Append("Cc: "); //send cc
                          for (int i = 0; i < message.Cc.Count; i++)
                          {
                              SB.Append(i > 0 ? "," : "");
                              SB.Append(StripLineBreaks(message.Cc[i]));
                          }
                          SB.Append("\r\n");
                      }
                      SB.Append("Date: ");
                      // The zzz format gives an offset such as "+02:00". Removing the character
                      // three from the end, the colon, yields "+0200".
                      string date = DateTime.Now.ToString("ddd, d MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
                      SB.Append(date.Remove(date.Length - 3, 1));
                      SB.Append("\r\n");
                      SB.Append("Subject: " + StripLineBreaks(message.Subject) + "\r\n");
                      SB.Append("X-Mailer: PocketFileManager " + "\r\n");

                      // Headers are sent without a blank line after them. Each branch below
                      // supplies the line that ends the header block.
                      await SendString(_cmdClient, SB.ToString());

                      if (message.Filename != null)
                      {

                          progress.Report(0);
                          SB.Clear();
                          // A fresh GUID serves as the multipart boundary, so it is unlikely to
                          // occur inside the body or the encoded attachment.
                          string boundary = Guid.NewGuid().ToString();
                          SB.Append("MIME-Version: 1.0\r\n");
                          SB.Append("Content-Type: multipart/mixed; boundary=" + boundary + "\r\n");
                          // This blank line ends the message headers; the preamble text that
                          // follows is for readers that do not parse MIME.
                          SB.Append("\r\n");
                          SB.Append("This is a multi-part message in MIME format.\r\n");
                          await SendString(_cmdClient, SB.ToString());

                          StringBuilder builder = new StringBuilder();

                          builder.Append("--" + boundary + "\r\n");
                          builder.Append("Content-Type: text/plain\r\n");
                          builder.Append("Content-Transfer-Encoding: 7Bit\r\n");
                          builder.Append("\r\n");
                          // Lines of the body that start with a dot get a second dot. Without
                          // this, a line holding only "." would end the DATA section early.
                          builder.Append(Regex.Replace(message.Body, "^\\.", "..", RegexOptions.Multiline) + "\r\n");
                          builder.Append("\r\n");
                          builder.Append("--" + boundary + "\r\n");
                          builder.Append("Content-Type: " + GetMimeType(message.Filename) + "; name=\"" + StripLineBreaks(message.Filename) + "\"\r\n");
                          builder.Append("Content-Transfer-Encoding: base64\r\n");
                          builder.Append("Content-Disposition: attachment; filename=\"" + StripLineBreaks(message.Filename) + "\"\r\n");
                          builder.Append("\r\n");
                          await SendString(_cmdClient, builder.ToString());
                          builder.Clear();
                          // 0x39 is 57 bytes, which base64 turns into exactly 76 characters, so
                          // each full read becomes one 78-character line with its CRLF.
                          byte[] buff = new byte[0x39];
                          while (true)
                          {
                              if (token.IsCancellationRequested)
                              {
                                  throw new Exception("Canceled");
                              }

                              // With throwOnEndOfStream false, the final read can return fewer
                              // than 57 bytes, and 0 means the attachment is exhausted and ends
                              // the loop.
                              int read = await message.Attachment.ReadAtLeastAsync(buff, buff.Length, false, token.Token);
                              // Progress is the fraction of the attachment consumed so far. For
                              // example, position 570 of length 1140 reports 50.
                              int percent = (int)(((double)message.Attachment.Position / message.Attachment.Length) * 100);
                              progress.Report(percent);
                              if (read != 0)
                              {
                                  builder.Append(Convert.ToBase64String(buff, 0, read) + "\r\n");
                                  // Encoded lines are batched before sending. Twelve full lines
                                  // make 936 characters, so the batch goes out after the
                                  // thirteenth line at 1014.
                                  if (builder.Length > 1000)
                                  {
                                      await SendString(_cmdClient, builder.ToString());
                                      builder.Clear();
                                  }
                                  continue;
                              }
                              // Sends any lines left over from the last batch, which hold fewer
                              // than 13 lines.
                              if (builder.Length > 0)
                              {
                                  await SendString(_cmdClient, builder.ToString());
                                  builder.Clear();
                              }
                              break;
                          }

                          // The closing boundary ends with "--". The lone "." line that follows
                          // ends DATA, and the server must answer 250.
                          builder.Append("\r\n--" + boundary + "--\r\n");
                          await SendString(_cmdClient, builder.ToString());
                          await SendString(_cmdClient, "\r\n");
                          await SendString(_cmdClient, ".\r\n");
                          await Check_Response(_cmdClient, SMTPResponse.GENERIC_SUCCESS);
                      }
                      else
                      {
                          progress.Report(100);
                          // The same dot-stuffing as the multipart body. The body is made to end
                          // in CRLF so that "." lands on a line of its own.
                          string buff = Regex.Replace(message.Body, "^\\.", "..", RegexOptions.Multiline);
                          if (!buff.EndsWith("\r\n")) buff = buff + "\r\n";
                          SB.Clear();
                          // This CRLF is the blank line that ends the headers sent earlier.
                          SB.Append("\r\n");
                          SB.Append(buff);
                          SB.Append(".\r\n");
                          await SendString(_cmdClient, SB.ToString());
                          await Check_Response(_cmdClient, SMTPResponse.GENERIC_SUCCESS);
                      }
                      await SendString(_cmdClient, "QUIT\r\n");
                      // The message has already been accepted at this point, so a missing or
                      // unexpected 221 reply does not turn the result into false.
                      try
                      {
                          await Check_Response(_cmdClient, SMTPResponse.QUIT_SUCCESS);
                      }
                      catch { }
                      _compl.SetResult(true);
                  }
                  catch (Exception ex)
                  {
                      LastError = ex.Message;
                      _compl.SetResult(false);
                  }
                  finally
                  {
                      // The attachment stream and the socket are released whether the send
                      // succeeded, failed or was canceled. Errors while closing are ignored, so
                      // they cannot mask the result already set.
                      if (message.Attachment != null)
                      {
                          try
                          {
                              message.Attachment.Close();
                          }
                          catch { }
                      }
                      try
                      {
                          _cmdClient.Dispose();
                      }
                      catch { }
                  }
              });
            t.Start();
            return _compl.Task;
        }

        /// <summary>
        /// Null passes through unchanged; otherwise every CR and LF is removed, not replaced with a
        /// space.
        /// </summary>
        private static string StripLineBreaks(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Throws a plain Exception instead of OperationCanceledException. SendEmail catches it
        /// like any other error, so a cancel yields false with LastError set to "Canceled".
        /// </summary>
        private void checkCancel(CancellationTokenSource token)
        {
            if (token.IsCancellationRequested)
            {
                throw new Exception("Canceled");
            }
        }

        private Task<bool> Check_Response(StreamSocket socket, SMTPResponse expected)
        {
            return Check_Response(socket, new SMTPResponse[] {expected});
        }
        private bool compareResponse(string resp, SMTPResponse expected)
        {
            return compareResponse(resp, new SMTPResponse[] { expected });
        }

        /// <summary>
        /// Reads one reply and returns true if its code matches any entry in expectedResponses.
        /// Otherwise it throws, and the exception message carries the reply text. A reply starting
        /// with "550-5.7.1" is thrown as it stands, while any other mismatch is prefixed with the
        /// name of the first expected code, for example "GENERIC_SUCCESS not received.".
        /// </summary>
        private Task<bool> Check_Response(StreamSocket socket, SMTPResponse[] expectedResponses)
        {
            return Task.Run(async () =>
            {
                string response = await ReadString(socket);
                if (response != null)
                {
                    if (compareResponse(response, expectedResponses))
                        return true;
                }

                if (response.StartsWith("550-5.7.1"))
                {
                    throw new Exception(response);
                }
                else
                {
                    throw new Exception(expectedResponses[0].ToString() + " not received." + response);
                }
            });
        }


        /// <summary>
        /// The first three characters are parsed as the reply code, so "250-SIZE" gives 250. A
        /// null, short or non-numeric reply makes Substring or Convert throw, and that is caught as
        /// a false result.
        /// </summary>
        private bool compareResponse(string response, SMTPResponse[] expectedResponses)
        {
            bool retVal = false;
            try
            {
                int resp = Convert.ToInt32(response.Substring(0, 3));
                foreach (SMTPResponse expected in expectedResponses)
                    if (resp == (int)expected)
                    {
                        retVal = true;
                        break;
                    }
            }
            catch
            {
            }
            return retVal;
        }

        private async Task<bool> SendString(StreamSocket socket, string data)
        {

            // An empty string returns at once, without writing anything to the socket.
            if (data.Length == 0)
                return true;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
            DataWriter writer = new DataWriter(socket.OutputStream);
            writer.WriteBuffer(bytes.AsBuffer());
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching gives the socket's output stream back without closing it, so later calls
            // can create their own DataWriter on the same stream.
            writer.DetachStream();
            return true;
        }

        private Task<string> ReadString(StreamSocket socket)
        {
            // With Partial, LoadAsync completes as soon as some bytes arrive, up to 2048. The
            // returned string is whatever that single load delivered, decoded with the reader's
            // default UTF-8 encoding.
            return Task.Run(async () =>
            {
                string response = null;
                var reader = new DataReader(socket.InputStream);
                reader.InputStreamOptions = Windows.Storage.Streams.InputStreamOptions.Partial;
                await reader.LoadAsync(2048);
                response = reader.ReadString(reader.UnconsumedBufferLength);
                // Detaching keeps the input stream open for the next ReadString call on the same
                // socket.
                reader.DetachStream();
                return response;

            });

        }
    }

}
