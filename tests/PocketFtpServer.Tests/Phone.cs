using System;
using System.IO.IsolatedStorage;
using System.Reflection;
using PhoneDevice;
using PocketFtpServer.Classes;
using WPTcpConnections.FileSystemProviders.MultiStorage;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// Starts the app as the phone does after it was closed, and shows the storages. The app runs in this
    /// process, so what such a start makes anew is made anew here: the settings are read back from the local
    /// folder, MBStatic starts as the app's first start has it, and StaticDB's storages and accounts are made again over the drives the
    /// test set (on the UI thread, once the app runs, as its own start makes them).
    /// </summary>
    internal static class Phone
    {
        internal static string Start(Device device)
        {
            typeof(IsolatedStorageSettings).GetField("_applicationSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            bool again = System.Windows.Application.Current is App;
            if (again)
            {
                // The compiler leaves out initializers of default values (IsFileFromMe = false): those are set here.
                foreach (var field in typeof(MBStatic).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                typeof(MBStatic).TypeInitializer.Invoke(null, null);
            }
            string page = device.Start();
            if (!again)
                return page;
            MediaPagesTests.OnUi(() =>
            {
                StaticDB.Provider = StaticDB.MultiProvider = new MultiStorageProvider(Guid.NewGuid());
                typeof(StaticDB).GetMethod("LoadProviders", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            });
            return device.Run("menu root");
        }
    }
}
