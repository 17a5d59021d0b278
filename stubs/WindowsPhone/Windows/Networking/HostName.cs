// Stand-in for Windows.Networking.HostName of Windows Phone 8: a host name or address (a paired Bluetooth
// device's also has the device's name as DisplayName).
namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
            DisplayName = hostName;
        }

        internal HostName(string hostName, string displayName)
        {
            RawName = hostName;
            DisplayName = displayName;
        }

        public string RawName { get; }
        public string CanonicalName => RawName;
        public string DisplayName { get; }

        public override string ToString() => RawName;
    }
}
