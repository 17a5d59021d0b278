/*
 * Maps file extensions to content types in one public, mutable dictionary.
 */
using System.Collections.Generic;

namespace WPTcpConnections.Mime
{
    /// <summary>
    /// Content types by file extension (".ext" in lower case), for the attachments sent by
    /// SmtpClient.
    /// </summary>
    public static class MimeHelper
    {
        /// <summary>
        /// Keys include the leading dot and are all lower case. The default comparer is
        /// case-sensitive, so ".JPG" is found only after the caller lowers it. An extension that is
        /// not listed simply has no entry.
        /// </summary>
        public static IDictionary<string, string> _mappings = new Dictionary<string, string>
        {
            { ".txt", "text/plain" }, { ".htm", "text/html" }, { ".html", "text/html" },
            { ".css", "text/css" }, { ".csv", "text/csv" }, { ".xml", "text/xml" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" },
            { ".gif", "image/gif" }, { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".wma", "audio/x-ms-wma" },
            { ".mp4", "video/mp4" }, { ".avi", "video/x-msvideo" }, { ".wmv", "video/x-ms-wmv" }, { ".3gp", "video/3gpp" },
            { ".pdf", "application/pdf" }, { ".zip", "application/zip" }, { ".rar", "application/x-rar-compressed" },
            { ".doc", "application/msword" }, { ".xls", "application/vnd.ms-excel" }, { ".ppt", "application/vnd.ms-powerpoint" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
        };
    }
}
