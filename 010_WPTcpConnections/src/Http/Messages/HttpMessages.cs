/*
 * Builds HTTP response messages. The base class holds the status line and an ordered header list,
 * updated in place or appended to by SetHeader, and starts with Server, Connection: close and Date
 * headers. Text and error responses put their body into the string from GetMessageAsString. File,
 * local-file and proxy responses return only the status line and headers and leave the content in
 * FileStream with its size in ContentLength. IsText tells the two kinds apart.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace WPTcpConnections.Http.Messages
{
    public class HttpResponseBase
    {
        /// <summary>
        /// Gets or sets the file stream.
        /// </summary>
        /// <value>
        /// The file stream.
        /// </value>
        public Stream FileStream { get; set; }

        /// <summary>
        /// Gets or sets the length of the content.
        /// </summary>
        /// <value>
        /// The length of the content.
        /// </value>
        public long ContentLength { get; set; }

        /// <summary>
        /// For example ("HTTP/1.1", "404", "Not Found") gives "HTTP/1.1 404 Not Found"; the proxy
        /// subclass adds the "HTTP/" prefix only when it writes the line out.
        /// </summary>
        protected String _httpFirstLine = "";
        /// <summary>
        /// Headers are written out in list order. The list is public, so a caller adding to it
        /// directly can create duplicate names that SetHeader would otherwise merge.
        /// </summary>
        public List<HttpHeader> Headers = new List<HttpHeader>();

        public HttpResponseBase(String httpVer, String statusNumber, String statusCode)
        {
            _httpFirstLine = httpVer + " " + statusNumber + " " + statusCode;

            SetHeader("Server", "xWp8/RayHttpServer/1.0");
            SetHeader("Connection", "close");
            // The "r" format writes the UTC time in the RFC 1123 layout that HTTP expects for
            // Date.
            SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
        }

        public void SetHeader(string name, string value)
        {
            // Matching is exact and case-sensitive. For example, SetHeader("Connection",
            // "keep-alive") replaces the default "close" and keeps its place in the list, while
            // "connection" in lower case would add a second header.
            HttpHeader h = Headers.Where(x => x.HeaderName == name).FirstOrDefault();
            if (h == null)
            {
                h = new HttpHeader(name, value);
                Headers.Add(h);
            }
            else
                h.HeaderValue = value;
        }

        public void SetHeader(HttpRequestHeader item, string value)
        {
            // Maps the framework's request-header enum to its standard wire name and then takes
            // the string path. A value with no case adds nothing.
            switch (item)
            {
                case HttpRequestHeader.Accept:
                    SetHeader("Accept", value); break;
                case HttpRequestHeader.AcceptCharset:
                    SetHeader("Accept-Charset", value); break;
                case HttpRequestHeader.AcceptEncoding:
                    SetHeader("Accept-Encoding", value); break;
                case HttpRequestHeader.AcceptLanguage:
                    SetHeader("Accept-Language", value); break;
                case HttpRequestHeader.Allow:
                    SetHeader("Allow", value); break;
                case HttpRequestHeader.Authorization:
                    SetHeader("Authorization", value); break;
                case HttpRequestHeader.CacheControl:
                    SetHeader("Cache-Control", value); break;
                case HttpRequestHeader.Connection:
                    SetHeader("Connection", value); break;
                case HttpRequestHeader.ContentEncoding:
                    SetHeader("Content-Encoding", value); break;
                case HttpRequestHeader.ContentLanguage:
                    SetHeader("Content-Language", value); break;
                case HttpRequestHeader.ContentLength:
                    SetHeader("Content-Length", value); break;
                case HttpRequestHeader.ContentLocation:
                    SetHeader("Content-Location", value); break;
                case HttpRequestHeader.ContentMd5:
                    SetHeader("Content-MD5", value); break;
                case HttpRequestHeader.ContentRange:
                    SetHeader("Content-Range", value); break;
                case HttpRequestHeader.ContentType:
                    SetHeader("Content-Type", value); break;
                case HttpRequestHeader.Cookie:
                    SetHeader("Cookie", value); break;
                case HttpRequestHeader.Date:
                    SetHeader("Date", value); break;
                case HttpRequestHeader.Expect:
                    SetHeader("Expect", value); break;
                case HttpRequestHeader.Expires:
                    SetHeader("Expires", value); break;
                case HttpRequestHeader.From:
                    SetHeader("From", value); break;
                case HttpRequestHeader.Host:
                    SetHeader("Host", value); break;
                case HttpRequestHeader.IfMatch:
                    SetHeader("If-Match", value); break;
                case HttpRequestHeader.IfModifiedSince:
                    SetHeader("If-Modified-Since", value); break;
                case HttpRequestHeader.IfNoneMatch:
                    SetHeader("If-None-Match", value); break;
                case HttpRequestHeader.IfRange:
                    SetHeader("If-Range", value); break;
                case HttpRequestHeader.IfUnmodifiedSince:
                    SetHeader("If-Unmodified-Since", value); break;
                case HttpRequestHeader.KeepAlive:
                    SetHeader("Keep-Alive", value); break;
                case HttpRequestHeader.LastModified:
                    SetHeader("Last-Modified", value); break;
                case HttpRequestHeader.MaxForwards:
                    SetHeader("Max-Forwards", value); break;
                case HttpRequestHeader.Pragma:
                    SetHeader("Pragma", value); break;
                case HttpRequestHeader.ProxyAuthorization:
                    SetHeader("Proxy-Authorization", value); break;
                case HttpRequestHeader.Range:
                    SetHeader("Range", value); break;
                case HttpRequestHeader.Referer:
                    SetHeader("Referer", value); break;
                case HttpRequestHeader.Te:
                    SetHeader("TE", value); break;
                case HttpRequestHeader.Trailer:
                    SetHeader("Trailer", value); break;
                case HttpRequestHeader.TransferEncoding:
                    SetHeader("Transfer-Encoding", value); break;
                case HttpRequestHeader.Translate:
                    SetHeader("Translate", value); break;
                case HttpRequestHeader.Upgrade:
                    SetHeader("Upgrade", value); break;
                case HttpRequestHeader.UserAgent:
                    SetHeader("User-Agent", value); break;
                case HttpRequestHeader.Via:
                    SetHeader("Via", value); break;
                case HttpRequestHeader.Warning:
                    SetHeader("Warning", value); break;
            }
        }

        /// <summary>
        /// Sets the type of the content.
        /// </summary>
        /// <param name="contentType">Type of the content.</param>
        public void SetContentType(string contentType)
        {
            SetHeader("Content-Type", contentType);
        }

        /// <summary>
        /// Defaults for a response whose body is text: IsText is true and the base message is
        /// empty; each subclass overrides GetMessageAsString.
        /// </summary>
        public virtual bool IsText()
        {
            return true;
        }

        public virtual String GetMessageAsString()
        {
            return "";
        }
    }

    public class HttpTextResponse : HttpResponseBase
    {
        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        /// <value>
        /// The body.
        /// </value>
        public String Body
        {
            get
            {
                return _body;
            }
            set
            {
                SetBody(value);
            }
        }

        private String _body;

        /// <summary>
        /// Content-Length counts UTF-8 bytes, not characters, so a body of "é" gives 2. Setting a
        /// body always writes Content-Type as HTML in UTF-8, replacing any Content-Type set
        /// earlier; one set after the body stays.
        /// </summary>
        private void SetBody(String value)
        {
            _body = value;
            SetHeader("Content-Length", Encoding.UTF8.GetByteCount(_body).ToString());
            SetHeader("Content-Type", "text/html; charset=utf-8");
        }

        /// <summary>
        /// Always uses HTTP/1.1 as the version.
        /// </summary>
        public HttpTextResponse(String statusNumber, String statusCode) : base("HTTP/1.1", statusNumber, statusCode) { }

        /// <summary>
        /// Writes the status line, each header, a blank line and then the body, in that order.
        /// </summary>
        public override String GetMessageAsString()
        {
            StringBuilder sb = new StringBuilder();
            // Each line ends with CRLF, as HTTP needs.
            sb.Append(_httpFirstLine + "\r\n");
            foreach (HttpHeader h in Headers)
                sb.Append(h.GetHeader() + "\r\n");

            sb.Append("\r\n");
            sb.AppendLine(_body);
            return sb.ToString();
        }
    }

    public class HttpErrorResponse : HttpTextResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpErrorResponse"/> class.
        /// </summary>
        /// <param name="httpVer">The HTTP ver.</param>
        /// <param name="statusNumber">The status number.</param>
        /// <param name="statusCode">The status code.</param>
        public HttpErrorResponse(String httpVer, String statusNumber, String statusCode) : base(statusNumber, statusCode)
        {

            SetHeader("SERVER_PROTOCOL", statusCode);
            Body = "<html><body>" + statusNumber + " " + statusCode + "</body></html>";
        }

        /// <summary>
        /// Same layout as the parent, reading the body through the Body property.
        /// </summary>
        public override String GetMessageAsString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(_httpFirstLine + "\r\n");
            foreach (HttpHeader h in Headers)
                sb.Append(h.GetHeader() + "\r\n");
            sb.Append("\r\n");
            sb.AppendLine(Body);
            return sb.ToString();
        }
    }

    public class HttpFileResponse : HttpResponseBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpFileResponse" /> class.
        /// </summary>
        /// <param name="httpVer">The HTTP ver.</param>
        /// <param name="statusNumber">The status number.</param>
        /// <param name="statusCode">The status code.</param>
        public HttpFileResponse(String httpVer, String statusNumber, String statusCode) : base(httpVer, statusNumber, statusCode)
        {
        }

        /// <summary>
        /// Sets the type of the content and the length.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="fileName">Name of the file.</param>
        public void SetFileStream(System.IO.Stream value, string fileName)
        {
            // Reading Length needs a stream that supports it; a non-seekable stream throws
            // NotSupportedException. The file name is inserted between quotes as given, and
            // "attachment" makes the content a download under that name.
            FileStream = value;
            SetHeader("Content-Disposition", String.Format("attachment; filename=\"{0}\"", fileName));
            ContentLength = value.Length;
            SetHeader("Content-Length", value.Length.ToString());
        }

        /// <summary>
        /// Returns only the status line and headers; the content stays in FileStream for the caller
        /// to send after them.
        /// </summary>
        public override String GetMessageAsString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(_httpFirstLine + "\r\n");
            foreach (HttpHeader h in Headers)
                sb.Append(h.GetHeader() + "\r\n");
            sb.Append("\r\n");
            return sb.ToString();
        }

        public override bool IsText()
        {
            return false;
        }
    }

    /// <summary>
    /// One header as a name and a value; the name cannot change after construction, only the value.
    /// </summary>
    public class HttpHeader
    {
        private String _name;
        private String _value;

        public HttpHeader(String name, String value)
        {
            _name = name;
            _value = value;
        }

        public String GetHeader()
        {
            // Produces the wire form without a line ending, for example "Content-Length: 39"; each
            // serializer adds the line break.
            return _name + ": " + _value;
        }

        public String HeaderName
        {
            get { return _name; }
        }

        public String HeaderValue
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    public class HttpLocalFileResponse : HttpResponseBase
    {
        public HttpLocalFileResponse(String httpVer, String statusNumber, String statusCode)
            : base(httpVer, statusNumber, statusCode)
        {
        }

        /// <summary>
        /// Sets the content of the file.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="contentType">The content type.</param>
        public void SetFileStream(Stream value, String contentType)
        {
            // Same length handling as HttpFileResponse, but the caller also supplies Content-Type.
            FileStream = value;
            ContentLength = value.Length;
            SetHeader("Content-Length", value.Length.ToString());
            SetContentType(contentType);
        }

        /// <summary>
        /// Sets the name of the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void SetFileName(string fileName)
        {
            // Unlike HttpFileResponse, the disposition carries only the file name and no
            // "attachment".
            SetHeader("Content-Disposition", String.Format("filename=\"{0}\"", fileName));
        }

        public override String GetMessageAsString()
        {
            StringBuilder sb = new StringBuilder();
            // AppendLine ends each line with Environment.NewLine, where the other serializers
            // write a literal "\r\n".
            sb.AppendLine(_httpFirstLine);
            foreach (HttpHeader h in Headers)
                sb.AppendLine(h.GetHeader());
            sb.AppendLine();
            return sb.ToString();
        }

        public override bool IsText()
        {
            return false;
        }
    }

    public class HttpProxyResponse : HttpResponseBase
    {
        public HttpWebResponse ProxyResponse;
        /// <summary>
        /// The numeric status comes from casting the HttpStatusCode enum, so NotFound becomes
        /// "404". Passing "1.1" as the version lets GetMessageAsString write "HTTP/1.1 404 Not
        /// Found".
        /// </summary>
        public HttpProxyResponse(HttpWebResponse proxyResponse)
            : base("1.1", Convert.ToInt32(proxyResponse.StatusCode).ToString(), proxyResponse.StatusDescription)
        {
            ProxyResponse = proxyResponse;
            FileStream = proxyResponse.GetResponseStream();
            // HttpWebResponse reports -1 here when the upstream response carries no length.
            ContentLength = proxyResponse.ContentLength;
            // Copies every upstream header as it is, replacing the Server, Connection and Date
            // defaults when upstream sends them; but Transfer-Encoding, since the response stream
            // is already de-chunked.
            foreach (String header in proxyResponse.Headers.AllKeys)
                if (!header.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    SetHeader(header, proxyResponse.Headers[header]);
        }

        public override String GetMessageAsString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/" + _httpFirstLine + "\r\n");
            foreach (HttpHeader h in Headers)
                sb.Append(h.GetHeader() + "\r\n");
            sb.Append("\r\n");
            return sb.ToString();
        }

        public override bool IsText()
        {
            return false;
        }
    }
}
