// Stand-in for Windows.Networking.Proximity.ProximityDevice (and its DeviceArrivedEventHandler and
// MessageTransmittedHandler) of Windows Phone 8: the phone's NFC radio. Another NFC device is in range when the
// setting PHONE_NFC_PEER names one (environment variable, any text): attaching a DeviceArrived handler then
// raises it, as a tap would, queued on the UI loop so that the page attaching it has opened first. A published
// message is recorded, told to the device ("nfc message ...") and reported transmitted while the peer is in range,
// after the UI loop's current work (the caller's own handling of the returned id).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Networking.Proximity
{
    public delegate void DeviceArrivedEventHandler(ProximityDevice sender);

    public delegate void MessageTransmittedHandler(ProximityDevice sender, long messageId);

    public sealed class ProximityDevice
    {
        static readonly ProximityDevice Default = new ProximityDevice();
        readonly List<long> _published = new List<long>();
        long _lastId;
        DeviceArrivedEventHandler _arrived;

        ProximityDevice() { }

        static string Peer => Environment.GetEnvironmentVariable("PHONE_NFC_PEER");

        public static ProximityDevice GetDefault() => Default;

        /// <summary>The device interface selector: the proximity interface class of the phone's radio.</summary>
        public static string GetDeviceSelector() => "System.Devices.InterfaceClassGuid:=\"{FB3842CD-9E2A-4F83-8FCC-4B0761139AE9}\"";

        public event DeviceArrivedEventHandler DeviceArrived
        {
            add
            {
                lock (_published) _arrived += value;
                if (!string.IsNullOrEmpty(Peer))
                    global::System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => value(this));
            }
            remove { lock (_published) _arrived -= value; }
        }

        public long PublishUriMessage(Uri message) => PublishUriMessage(message, null);

        public long PublishUriMessage(Uri message, MessageTransmittedHandler messageTransmittedHandler)
        {
            long id;
            lock (_published)
            {
                id = ++_lastId;
                _published.Add(id);
            }
            WindowsPhone.PhoneState.Notify("nfc message " + id + ": " + message);
            // Reported from a worker thread once the UI loop's current work is done, as a transmission
            // comes after the caller has taken the id that PublishUriMessage returns.
            if (!string.IsNullOrEmpty(Peer) && messageTransmittedHandler != null)
                global::System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => Task.Run(() => messageTransmittedHandler(this, id)));
            return id;
        }

        public void StopPublishingMessage(long messageId)
        {
            lock (_published)
                if (!_published.Remove(messageId))
                    return;
            WindowsPhone.PhoneState.Notify("nfc message " + messageId + " withdrawn");
        }
    }
}
