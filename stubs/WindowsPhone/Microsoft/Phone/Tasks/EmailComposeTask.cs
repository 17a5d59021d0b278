// Stand-in for Microsoft.Phone.Tasks.EmailComposeTask (Windows Phone 8): Show opens the phone's mail editor
// with the message; here it records the message (Last) and tells the device, which prints it.
namespace Microsoft.Phone.Tasks
{
    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>The last message shown.</summary>
        internal static EmailComposeTask Last { get; private set; }

        public void Show()
        {
            Last = this;
            WindowsPhone.PhoneState.Notify("e-mail compose task: to " + (To ?? "") + ", subject " + (Subject ?? "") + ", body " + (Body ?? ""));
        }
    }
}
