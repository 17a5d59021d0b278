// Stand-in for Windows.Networking.Proximity.PeerFinder of Windows Phone 8. With
// AlternateIdentities["Bluetooth:Paired"] set, FindAllPeersAsync lists the phone's paired Bluetooth devices;
// they are named by the setting PHONE_BLUETOOTH_PEERS (environment variable): "Name=host:port;Name2=host:port",
// where host:port is where the device's stand-in (stubs/ObexPeer) listens; StreamSocket connects there when it
// is asked for a Bluetooth service of the device. With PHONE_BLUETOOTH=off (Bluetooth switched off) that search
// fails as the phone's does. Without that identity, FindAllPeersAsync looks for phones running this app, and
// there are none.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Networking;

namespace Windows.Networking.Proximity
{
    public static class PeerFinder
    {
        public static IDictionary<string, string> AlternateIdentities { get; } = new Dictionary<string, string>();

        public static Task<IReadOnlyList<PeerInformation>> FindAllPeersAsync()
        {
            var peers = new List<PeerInformation>();
            if (AlternateIdentities.ContainsKey("Bluetooth:Paired"))
            {
                if (Environment.GetEnvironmentVariable("PHONE_BLUETOOTH") == "off")
                    return Task.FromException<IReadOnlyList<PeerInformation>>(new global::System.Runtime.InteropServices.COMException("Bluetooth is turned off.", unchecked((int)0x8007048F)));
                foreach (var entry in (Environment.GetEnvironmentVariable("PHONE_BLUETOOTH_PEERS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = entry.IndexOf('=');
                    if (eq > 0)
                        peers.Add(new PeerInformation(entry.Substring(0, eq).Trim(), new HostName(entry.Substring(eq + 1).Trim(), entry.Substring(0, eq).Trim()), ""));
                }
            }
            return Task.FromResult<IReadOnlyList<PeerInformation>>(peers);
        }
    }
}
