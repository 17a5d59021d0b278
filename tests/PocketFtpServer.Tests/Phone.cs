using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using PhoneDevice;
using PocketFtpServer.Classes;
using WPTcpConnections.FileSystemProviders.MultiStorage;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// Starts the app as the phone does after it was closed. The app runs in this process, so what such a start
    /// makes anew is made anew here: the settings are read back from the local folder, MBStatic starts as at the
    /// app's first start, StaticDB's storages and accounts are made again over the drives the test set, and its
    /// downloads from their saved jobs.
    /// </summary>
    internal static class Phone
    {
        internal static string Start(Device device)
        {
            typeof(IsolatedStorageSettings).GetField("_applicationSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (System.Windows.Application.Current is App)
            {
                // The compiler leaves out initializers of default values (IsFileFromMe = false): those are set here.
                foreach (var field in typeof(MBStatic).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                typeof(MBStatic).TypeInitializer.Invoke(null, null);
                StaticDB.Provider = StaticDB.MultiProvider = new MultiStorageProvider(Guid.NewGuid());
                typeof(StaticDB).GetMethod("LoadProviders", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                StaticDB.Downloader = new PocketFtpServer.Classes.Downloader.DownloadService();
            }
            return device.Start();
        }

        /// <summary>The items the device prints under the list NAME (their shown text).</summary>
        internal static string[] Items(string page, string name)
        {
            return page.Split('\n').SkipWhile(l => !l.TrimStart().StartsWith(name + ":")).Skip(1)
                .TakeWhile(l => l.TrimStart().StartsWith("[")).Select(l => l.Substring(l.IndexOf(']') + 1).Trim()).ToArray();
        }
    }
}
