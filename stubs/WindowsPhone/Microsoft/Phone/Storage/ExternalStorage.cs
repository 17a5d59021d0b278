// Stand-in for Microsoft.Phone.Storage.ExternalStorage of Windows Phone 8: the SD card is present when the
// folder that stands for the phone's d:\ drive (PHONE_DRIVE_D, see Windows/Storage/ApplicationData.cs) exists.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;

namespace Microsoft.Phone.Storage
{
    public sealed class ExternalStorageDevice
    {
        internal ExternalStorageDevice(StorageFolder root) { RootFolder = root; }

        public StorageFolder RootFolder { get; }
    }

    public static class ExternalStorage
    {
        public static async Task<IEnumerable<ExternalStorageDevice>> GetExternalStorageDevicesAsync()
        {
            var devices = new List<ExternalStorageDevice>();
            try
            {
                devices.Add(new ExternalStorageDevice(await StorageFolder.GetFolderFromPathAsync(@"d:\")));
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            return devices;
        }
    }
}
