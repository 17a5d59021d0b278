// Stand-in for Microsoft.Phone.Tasks.ConnectionSettingsType of Windows Phone 8: the settings pages a
// ConnectionSettingsTask opens.
namespace Microsoft.Phone.Tasks
{
    public enum ConnectionSettingsType
    {
        WiFi = 0,
        Bluetooth = 1,
        Cellular = 2,
        AirplaneMode = 3
    }
}
