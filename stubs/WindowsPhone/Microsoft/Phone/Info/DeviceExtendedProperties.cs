// Stand-in for Microsoft.Phone.Info.DeviceExtendedProperties of Windows Phone 8: the device's properties that
// the app reads, for the stand-in's 480 x 800 screen (System.Windows.Interop.SilverlightHost).
using System.Windows;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            var content = new System.Windows.Interop.SilverlightHost().Content;
            switch (propertyName)
            {
                case "PhysicalScreenResolution":
                    propertyValue = new Size(content.ActualWidth * content.ScaleFactor / 100, content.ActualHeight * content.ScaleFactor / 100);
                    return true;
                default:
                    propertyValue = null;
                    return false;
            }
        }
    }
}
