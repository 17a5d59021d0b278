using System.Collections.Generic;
using System.IO;

namespace WPTcpConnections.SMTP
{
    /// <summary>
    /// An e-mail for SmtpClient.SendEmail: recipients, subject, plain text body and at most one
    /// attachment, read from Attachment and named Filename (null Filename sends no attachment).
    /// </summary>
    public class MailMessage
    {
        public List<string> To = new List<string>();
        public List<string> Cc = new List<string>();
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Filename { get; set; }
        public Stream Attachment { get; set; }
    }
}
