// Stand-in for Microsoft.Phone.Tasks.EmailComposeTask (Windows Phone 8): Show tells the device the e-mail the
// app asked the phone to compose, which it prints.
namespace Microsoft.Phone.Tasks
{
    public sealed class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public void Show() { WindowsPhone.PhoneState.Notify("email compose task to " + To + ": " + Subject); }
    }
}
