/*
 * Describes an HTTP/1.1 response whose body is read from a stream rather than held as text. The
 * constructors record the stream and its length and set the Content-Length and content type
 * headers. GetMessageAsString yields only the head of the message.
 */
using System.Text;
using System.IO;

namespace WPTcpConnections.Http.Messages
{
    public class HttpStreamResponse : HttpResponseBase
    {
        public HttpStreamResponse(Stream stream, long length, string contentType)
            : base("HTTP/1.1", "200", "OK")
        {
            this.FileStream = stream;
            this.ContentLength = length;   
            
            // Content-Length comes from the length argument and is not measured from the stream,
            // so the two must agree.
            this.SetHeader("Content-Length", length.ToString());
            this.SetContentType(contentType);
        }

        public HttpStreamResponse(string code, string codeText, Stream stream, long length, string contentType)
            : base("HTTP/1.1", code, codeText)
        {
            this.FileStream = stream;
            this.ContentLength = length;   
            
            this.SetHeader("Content-Length", length.ToString());
            this.SetContentType(contentType);
        }

        public override bool IsText()
        {
            return false;
        }

        public override string GetMessageAsString()
        {
            StringBuilder messageBuffer = new StringBuilder();

            messageBuffer.AppendLine(_httpFirstLine);

            foreach (HttpHeader header in this.Headers)
            {
                messageBuffer.AppendLine(header.GetHeader());
            }

            // The empty line ends the header block and no body is appended, so the stream's bytes
            // must be sent after this string.
            messageBuffer.AppendLine();

            return messageBuffer.ToString();
        }
    }
}
