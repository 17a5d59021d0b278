// Stand-in for Windows.System.Launcher of Windows Phone 8: opening a file or an address in the app the phone
// picks for it. It records the request and tells the device, which prints it; the phone has an app for
// every file here, so the launch succeeds when the file exists.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.System
{
    public sealed class LauncherOptions
    {
        public bool DisplayApplicationPicker { get; set; }
    }

    public static class Launcher
    {
        public static Task<bool> LaunchFileAsync(StorageFile file)
        {
            return LaunchFileAsync(file, null);
        }

        public static Task<bool> LaunchFileAsync(StorageFile file, LauncherOptions options)
        {
            bool exists = file.LocalPath == null || File.Exists(file.LocalPath);
            WindowsPhone.PhoneState.Notify("launcher: open file " + file.Name + (exists ? "" : " (missing)"));
            return Task.FromResult(exists);
        }

        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            WindowsPhone.PhoneState.Notify("launcher: open " + uri);
            return Task.FromResult(true);
        }
    }
}
