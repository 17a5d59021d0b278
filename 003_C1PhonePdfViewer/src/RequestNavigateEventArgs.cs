using System;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// A link of the document asks to open a web address.
    /// </summary>
    public class RequestNavigateEventArgs : EventArgs
    {
        public RequestNavigateEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }
}
