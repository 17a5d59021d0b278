// Stand-in for Microsoft.Phone.Tasks.WebBrowserTask of Windows Phone 8: records the address it was asked to
// open and tells the device.
using System;

namespace Microsoft.Phone.Tasks
{
    public sealed class WebBrowserTask
    {
        /// <summary>The address of the last task shown.</summary>
        public static Uri LastShown { get; private set; }

        public Uri Uri { get; set; }

        public void Show()
        {
            LastShown = Uri;
            WindowsPhone.PhoneState.Notify("web browser: " + Uri);
        }
    }
}
