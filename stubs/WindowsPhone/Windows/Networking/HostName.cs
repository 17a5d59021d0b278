// Stand-in for Windows.Networking.HostName of Windows Phone 8: a host name or address.
namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        public string RawName { get; }
        public string CanonicalName => RawName;
        public string DisplayName => RawName;

        public override string ToString() => RawName;
    }
}
