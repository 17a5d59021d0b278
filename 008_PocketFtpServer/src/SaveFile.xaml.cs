/*
 * Page that stores a file handed to the app. A shared-file token is copied into a folder chosen by
 * the file's extension, and a media library picture token is copied into isolated storage under
 * ftp/Downloads. OnNavigatedTo reads the query string and picks one of the two paths, then clears
 * the static IsFileFromMe flag in every case. saveReceivedFile runs asynchronously and reports
 * through the dispatcher, so the result text can appear after navigation completes.
 */
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Media.PhoneExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Phone.Storage.SharedAccess;

namespace PocketFtpServer
{
    public partial class SaveFile : PhoneApplicationPage
    {
        public SaveFile()
        {
            InitializeComponent();
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            var qs = this.NavigationContext.QueryString;
            if (qs.ContainsKey("fileToken"))
            {
                // While the flag is set, the token is not copied and only a notice is shown.
                if (Classes.MBStatic.IsFileFromMe)
                    txtResult.Text = PocketFtpServer.Resources.AppResources.txt_receiveownfiles;
                else
                {
                    // This call is not awaited. The query string is cleared as soon as the copy
                    // starts, so a later OnNavigatedTo on this page instance finds no token to
                    // save again.
                    saveReceivedFile(qs["fileToken"]);
                    NavigationContext.QueryString.Clear();
                }
            }
            else if (qs.ContainsKey("FileId"))
            {
                MediaLibrary library = new MediaLibrary();
                Picture pic = library.GetPictureFromToken(qs["FileId"]);

                // Get access to the picture as a .NET stream.
                Stream pictureStream = pic.GetImage();

                // Save picture to isolated storage.
                using (var isStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isStore.DirectoryExists("ftp/Downloads"))
                    {
                        isStore.CreateDirectory("ftp/Downloads");
                    }
                    // The copy keeps the picture's own file name, and FileMode.Create overwrites
                    // any earlier file with that name.
                    using (var targetStream = isStore.OpenFile("ftp/Downloads/" + Path.GetFileName(pic.GetPath()), FileMode.Create, FileAccess.ReadWrite))
                    {
                        pictureStream.CopyTo(targetStream);
                    }
                    try
                    {
                        txtResult.Text = string.Format(PocketFtpServer.Resources.AppResources.txt_ReceivedImageSaved, Path.GetFileName(pic.GetPath()));
                    }
                    catch
                    {
                        txtResult.Text = string.Format(PocketFtpServer.Resources.AppResources.txt_ReceivedImageSaved, "unknown name");
                    }
                }
                qs.Clear();
            }
            Classes.MBStatic.IsFileFromMe = false;
        }
        async void saveReceivedFile(string fileToken)
        {
            try
            {
                string fileName = SharedStorageAccessManager.GetSharedFileName(fileToken);
                // The extension picks the target: ".tosd" goes to the SD card root, or to the
                // public Pictures folder when there is no card. ".tops" goes to Pictures and
                // ".tols" to the local ftp folder. Any other extension leaves folder null and
                // falls through to the else branch.
                string ext = Path.GetExtension(fileName).ToLower();
                StorageFolder folder = null;
                if (ext == ".tosd")
                {
                    if (Classes.StaticDB.HasSDCard())
                    {
                        folder = await StorageFolder.GetFolderFromPathAsync("d:\\");
                    }
                    else
                    {

                        folder = await StorageFolder.GetFolderFromPathAsync("c:\\Data\\Users\\Public\\Pictures");
                    }
                }
                else if (ext == ".tops")
                {
                    folder = await StorageFolder.GetFolderFromPathAsync("c:\\Data\\Users\\Public\\Pictures");
                }
                else if (ext == ".tols")
                {
                    folder = await ApplicationData.Current.LocalFolder.GetFolderAsync("ftp");
                }
                if (folder != null)
                {
                    // Removes the routing extension before saving, for example "photo.jpg.tosd"
                    // becomes "photo.jpg".
                    fileName = Path.ChangeExtension(fileName, null);
                    // GenerateUniqueName renames the copy when the name is taken, yet the message
                    // below still shows fileName, not saved.Name.
                    var saved = await SharedStorageAccessManager.CopySharedFileAsync(folder, fileName, Windows.Storage.NameCollisionOption.GenerateUniqueName, fileToken);
                    // The code after an await may not be on the UI thread, so the text box is set
                    // through the dispatcher.
                    this.Dispatcher.BeginInvoke(new Action(delegate ()
                   {
                       txtResult.Text = string.Format(PocketFtpServer.Resources.AppResources.txt_ReceivedFileSavedExt, fileName);
                   }));
                }
                else
                {
                    // Creating ftp through isolated storage means the GetFolderAsync call below
                    // can find it.
                    using (var isStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (!isStore.DirectoryExists("ftp"))
                        {
                            isStore.CreateDirectory("ftp");
                        }
                    }
                    if (fileName.Length > 80)
                    {
                        fileName = fileName.Substring(0, 80) + Path.GetExtension(fileName);
                    }
                    folder = await ApplicationData.Current.LocalFolder.GetFolderAsync("ftp");
                    if (folder != null)
                    {
                        // ChangeExtension with "" turns "notes.txt.cfs" into "notes.txt.", and the
                        // trailing dot is then removed to give "notes.txt".
                        if (Path.GetExtension(fileName).ToLower() == ".cfs")
                        {
                            fileName = System.IO.Path.ChangeExtension(fileName, "");
                            if (fileName.EndsWith("."))
                                fileName = fileName.Remove(fileName.Length - 1);
                        }
                        var saved = await SharedStorageAccessManager.CopySharedFileAsync(folder, fileName, Windows.Storage.NameCollisionOption.GenerateUniqueName, fileToken);
                        this.Dispatcher.BeginInvoke(new Action(delegate ()
                         {
                             txtResult.Text = string.Format(PocketFtpServer.Resources.AppResources.txt_ReceivedFileSaved, fileName);
                         }));
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // The button returns to the page before this one in the back stack.
            NavigationService.GoBack();
        }
    }
}
