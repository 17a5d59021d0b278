using System;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Tells of an error met while reading the document.
    /// </summary>
    public class ParsingErrorEventArgs : EventArgs
    {
        public ParsingErrorEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }

        public Exception ErrorException { get; private set; }
    }
}
