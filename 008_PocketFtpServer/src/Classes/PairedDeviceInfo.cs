using Windows.Networking.Proximity;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// A paired Bluetooth device in the send page's list: Name is shown, Peers is what the socket connects to.
    /// </summary>
    public class PairedDeviceInfo
    {
        public PairedDeviceInfo(string name, string serviceName, string rawName, PeerInformation peers)
        {
            Name = name;
            ServiceName = serviceName;
            RawName = rawName;
            Peers = peers;
        }

        public string Name { get; private set; }
        public string ServiceName { get; private set; }
        public string RawName { get; private set; }
        public PeerInformation Peers { get; private set; }
    }
}
