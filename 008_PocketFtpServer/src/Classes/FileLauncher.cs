using System;
using Windows.Storage;
using Windows.System;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// Opens a file on the phone's disk, by its full path, in the app the phone picks for its type.
    /// </summary>
    public static class FileLauncher
    {
        public static async void Launch(string path)
        {
            await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(path));
        }
    }
}
