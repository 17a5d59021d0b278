// Stand-in for Microsoft.Phone.Tasks.PhotoChooserTask (Windows Phone 8): Show opens the phone's picture
// chooser over the page, a popup "photoChooser" listing the pictures under c:\Data\Users\Public\Pictures (the
// phone drive PHONE_DRIVE_C, see Windows/Storage/ApplicationData.cs) in the list "photos", and a "cancel"
// button. The person picks one (select photos NAME): Completed gets it (OK, its phone path and a stream of it);
// cancel gives Cancel.
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Tasks
{
    public sealed class PhotoChooserTask
    {
        const string Pictures = @"c:\Data\Users\Public\Pictures";

        public bool ShowCamera { get; set; }

        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            WindowsPhone.PhoneState.Notify("photo chooser task" + (ShowCamera ? " (with camera)" : ""));
            string root = Windows.Storage.StorageFile.Local(Pictures);
            var names = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                    .Where(f => new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Select(f => Path.GetRelativePath(root, f).Replace('/', '\\')).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                : new System.Collections.Generic.List<string>();
            var photos = new ListBox { Name = "photos", ItemsSource = names };
            var cancel = new Button { Name = "cancel", Content = "cancel" };
            var panel = new StackPanel();
            panel.Children.Add(photos);
            panel.Children.Add(cancel);
            var popup = new Popup { Name = "photoChooser", Child = panel };
            photos.SelectionChanged += (s, e) =>
            {
                var name = photos.SelectedItem as string;
                if (name == null)
                    return;
                popup.IsOpen = false;
                string phonePath = Pictures + "\\" + name;
                Completed?.Invoke(this, new PhotoResult(TaskResult.OK) { ChosenPhoto = File.OpenRead(Windows.Storage.StorageFile.Local(phonePath)), OriginalFileName = phonePath });
            };
            cancel.Click += (s, e) =>
            {
                popup.IsOpen = false;
                Completed?.Invoke(this, new PhotoResult(TaskResult.Cancel));
            };
            popup.IsOpen = true;
        }
    }
}
