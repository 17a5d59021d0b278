// Stand-in for Microsoft.Phone.Tasks.ConnectionSettingsTask of Windows Phone 8: Show tells the device which
// settings page the app opened.
namespace Microsoft.Phone.Tasks
{
    public sealed class ConnectionSettingsTask
    {
        public ConnectionSettingsType ConnectionSettingsType { get; set; }

        public void Show() { WindowsPhone.PhoneState.Notify("connection settings task " + ConnectionSettingsType); }
    }
}
