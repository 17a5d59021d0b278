/*
 * Handles four click handlers of the main page's file browser. Three of them create a file in the
 * active provider's current folder and share one flow. They build a Windows path from the
 * provider, resolve it through StorageFolder and get a name from GenerateSeqName. They then write
 * an empty file or copy a packaged template into it, open it with the default app and queue a
 * reload of the list. The fourth hands the selected MP3 files to the tag editor page through
 * StaticDB.editItems and navigates there.
 */
using PocketFtpServer.Classes;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using Windows.Storage;
using Windows.System;
using Microsoft.Phone.Controls.Primitives;
using System.Windows.Controls;
using Microsoft.Phone.Tasks;
using Windows.Storage.Streams;
using System.Windows.Controls.Primitives;

namespace PocketFtpServer
{
    public partial class MainPage : PhoneApplicationPage
    {
        #region openAsyncs

        private async void miNewTxt_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string filename                = null;
                string folder                  = "";

                // Worked example: with CurrentFolder "Music", a Windows provider named "SD Card"
                // gives "D:\Music" and any other Windows provider gives PhoneMemoryPath +
                // "\Music". An SD card provider also gives "D:\Music", so both routes reach the
                // same folder.
                if (StaticDB.MultiProvider.CurrentProvider != null && StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.WindowsProvider)
                    folder                     = (StaticDB.MultiProvider.CurrentProvider.Name == "SD Card" ? "D:" : StaticDB.PhoneMemoryPath) + "\\" + StaticDB.MultiProvider.CurrentProvider.CurrentFolder;
                else if (StaticDB.MultiProvider.CurrentProvider != null && StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.SDCardProvider)
                    folder                     = "D:\\" + StaticDB.MultiProvider.CurrentProvider.CurrentFolder;

                // When no provider matches, folder stays empty and the name is built with an empty
                // folder, so the file lands wherever an empty-folder path resolves.
                // The phone path names a folder of this machine (a Windows path with '\\' names none here).
                folder                         = (await StorageFolder.GetFolderFromPathAsync(folder)).Path;
                // The name is built from the Path that StorageFolder reports, not from the
                // hand-built string, so the file is created under the resolved folder.
                filename                       = GenerateSeqName(folder, "new text", ".txt");
                // File.Create makes a zero-length file and would truncate an existing file of that
                // name. The stream is closed here, before the StorageFile lookup and the launch.
                using (var stream              = File.Create(filename)) stream.Close();
                var file                       = await Windows.Storage.StorageFile.GetFileFromPathAsync(filename);
                // LaunchFileAsync hands the file to the app registered for its extension. Its
                // result is ignored, so a launch that opens nothing raises no error.
                await Windows.System.Launcher.LaunchFileAsync(file);
                // The reload is queued on the UI dispatcher and calls LoadFiles(true) after a 100
                // ms delay. Exceptions thrown there fall outside the try block of this handler.
                Dispatcher.BeginInvoke(async () =>
                {
                    await Task.Delay(100);
                    LoadFiles(true);
                });
            }
            catch
            {
                // Any exception from path resolution, file creation, the StorageFile lookup or the
                // launch lands here, and the user sees the same store error.
                await MBStatic.ShowError(AppResources.txt_UnableToStoreFile, false);
            }
        }

        private async void miNewDoc_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string filename                = null;
                string folder                  = "";

                if (StaticDB.MultiProvider.CurrentProvider != null && StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.WindowsProvider)
                    folder                     = (StaticDB.MultiProvider.CurrentProvider.Name == "SD Card" ? "D:" : StaticDB.PhoneMemoryPath) + "\\" + StaticDB.MultiProvider.CurrentProvider.CurrentFolder;
                else if (StaticDB.MultiProvider.CurrentProvider != null && StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.SDCardProvider)
                    folder                     = "D:\\" + StaticDB.MultiProvider.CurrentProvider.CurrentFolder;

                // The Word file reuses the "new document" base name; the sequence number from
                // GenerateSeqName keeps it apart from existing names with the same extension.
                // The phone path names a folder of this machine (a Windows path with '\\' names none here).
                folder                         = (await StorageFolder.GetFolderFromPathAsync(folder)).Path;
                filename                       = GenerateSeqName(folder, "new document", ".docx");
        
                // The template comes from the app package through the ms-appx scheme, so it is
                // read-only and is copied rather than moved into the target folder.
                var srcFile                    = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///templates/new.docx"));
                using (var stream               = File.Create(filename))
                {
                    var source                 = await srcFile.OpenReadAsync();
                    // CopyTo runs synchronously inside the using block. The target stream is
                    // therefore complete and closed before the file is looked up by path and
                    // launched.
                    source.AsStreamForRead().CopyTo(stream);
                }
                var file                       = await Windows.Storage.StorageFile.GetFileFromPathAsync(filename);
                await Windows.System.Launcher.LaunchFileAsync(file);
                Dispatcher.BeginInvoke(async () =>
                {
                    await Task.Delay(100);
                    LoadFiles(true);
                });
            }
            catch
            {
                await MBStatic.ShowError(AppResources.txt_UnableToStoreFile, false);
            }
        }

        private async void miNewXls_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string filename                = null;
                string folder                  = "";

                if (StaticDB.MultiProvider.CurrentProvider != null && StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.WindowsProvider)
                    folder = (StaticDB.MultiProvider.CurrentProvider.Name == "SD Card" ? "D:" : StaticDB.PhoneMemoryPath) + "\\"  + StaticDB.MultiProvider.CurrentProvider.CurrentFolder;
                else if (StaticDB.MultiProvider.CurrentProvider != null && StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.SDCardProvider)
                    folder = "D:\\" + StaticDB.MultiProvider.CurrentProvider.CurrentFolder;

                // The spreadsheet shares the "new document" base name with Word files; only the
                // extension tells them apart.
                // The phone path names a folder of this machine (a Windows path with '\\' names none here).
                folder                         = (await StorageFolder.GetFolderFromPathAsync(folder)).Path;
                filename                       = GenerateSeqName(folder, "new document", ".xlsx");

                // Same flow as the Word handler, with the packaged new.xlsx template as the
                // source.
                var srcFile                    = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///templates/new.xlsx"));
                using (var stream              = File.Create(filename))
                {
                    var source                 = await srcFile.OpenReadAsync();
                    source.AsStreamForRead().CopyTo(stream);
                }
                var file                       = await Windows.Storage.StorageFile.GetFileFromPathAsync(filename);
                await Windows.System.Launcher.LaunchFileAsync(file);
                Dispatcher.BeginInvoke(async () =>
                {
                    await Task.Delay(100);
                    LoadFiles(true);
                });
            }
            catch
            {
                await MBStatic.ShowError(AppResources.txt_UnableToStoreFile, false);
            }
        }

        private async void miMp3Edit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // While the page is busy the click is dropped without any message.
            if(IsBusy) return;

            // Trial users only see the trial dialog, and nothing is collected or navigated.
            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            // Only selected entries that are files with the .mp3 extension are passed on; folders and
            // other types are skipped without a message.
            var mp3List = _allFiles.Where(c => c.IsSelected == true && !c.IsFolder && System.IO.Path.GetExtension(c.Name).ToUpper() == ".MP3").ToList();
            // This error covers both no selection and a selection holding no MP3 files.
            if (mp3List.Count == 0)
            {
                await MBStatic.ShowError(AppResources.txt_NoMp3Selected);
                return;
            }

            // ToList has already fixed the list, so DeselectAll below does not empty what is
            // handed over. The list keeps references to the same entries that are deselected.
            StaticDB.editItems = mp3List;
            IsMultiSelect      = false;
            DeselectAll();
            // Navigation is queued on the dispatcher, so it runs after this handler has left
            // multi-select mode and cleared the selection.
            Dispatcher.BeginInvoke(() => { NavigationService.Navigate(new Uri("/EditIDTag.xaml", UriKind.Relative)); });
        }
        #endregion

    }
}
