// Stand-in for Microsoft.Phone.Tasks.SaveRingtoneTask (Windows Phone 8): Show hands a sound file of the app's
// isolated storage (an isostore:/ address) to the phone's ringtone page; here it checks the file is there
// (the phone's task fails otherwise), records the request and tells the device, which prints it.
using System;
using System.IO;

namespace Microsoft.Phone.Tasks
{
    public sealed class SaveRingtoneTask
    {
        public Uri Source { get; set; }
        public string DisplayName { get; set; }
        public bool IsShareable { get; set; }

        public void Show()
        {
            string path = Source.OriginalString.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase)
                ? Source.OriginalString.Substring("isostore:".Length).TrimStart('/') : null;
            if (path == null || !File.Exists(Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, path.Replace('\\', '/'))))
                throw new InvalidOperationException("The ringtone must be a file of the app's isolated storage: " + Source);
            WindowsPhone.PhoneState.Notify("save ringtone task: " + Source.OriginalString);
        }
    }
}
