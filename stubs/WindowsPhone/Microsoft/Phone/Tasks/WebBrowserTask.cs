// Stand-in for Microsoft.Phone.Tasks.WebBrowserTask (Windows Phone 8): Show tells the device the address the
// app asked the phone's browser to open, which it prints.
using System;

namespace Microsoft.Phone.Tasks
{
    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show() { WindowsPhone.PhoneState.Notify("web browser task " + Uri); }
    }
}
