/*
 * Exception for malformed PDF input that carries only a message.
 */
using System;

namespace C1.Phone.PdfViewer
{
    internal class PdfParserException : Exception
    {
        public PdfParserException(string message)
            : base(message)
        {
        }
    }
}
