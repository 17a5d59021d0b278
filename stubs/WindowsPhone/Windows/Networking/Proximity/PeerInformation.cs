// Stand-in for Windows.Networking.Proximity.PeerInformation of Windows Phone 8: a peer PeerFinder found (for a
// paired Bluetooth device: its name, its address as HostName, no service name).
using Windows.Networking;

namespace Windows.Networking.Proximity
{
    public sealed class PeerInformation
    {
        internal PeerInformation(string displayName, HostName hostName, string serviceName)
        {
            DisplayName = displayName;
            HostName = hostName;
            ServiceName = serviceName;
        }

        public string DisplayName { get; }
        public HostName HostName { get; }
        public string ServiceName { get; }
        public string Id => HostName?.RawName;
    }
}
