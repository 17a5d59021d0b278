// Stand-in for Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation: the phone's network is this
// machine's, loopback included (the services the app reaches here are on 127.0.0.1).
using System.Linq;
using System.Net.NetworkInformation;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class DeviceNetworkInformation
    {
        public static bool IsNetworkAvailable
        {
            get { return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback); }
        }
    }
}
