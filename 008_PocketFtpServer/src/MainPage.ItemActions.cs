/*
 * Context-menu actions for one entry of the main page's file list: setting a ringtone, unpacking,
 * saving to the music library, converting CSV, deleting, renaming and cutting. Long-running work
 * goes through an action object kept in _runningAction until it finishes, after which the page
 * reloads with LoadFiles(true). Delete and rename act on the file inside the current provider when
 * it allows that; otherwise the entry is looked up by name as a whole provider, which can be
 * removed or renamed unless it is one of the listed built-in types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Media.PhoneExtensions;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.Resources;
using WPTcpConnections.FileSystemProviders;
using Windows.Storage;

namespace PocketFtpServer
{
    public partial class MainPage : PhoneApplicationPage
    {
        private async void SetAsRingtone(FileItem item)
        {
            // Only music entries can become ringtones; any other type returns without a message.
            if (item.FileType != FileTypes.ftMusic)
            {
                return;
            }

            // Trial users get the trial dialog instead of the action, as in most actions below.
            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            bool ringtoneSet = true;
            string errorMessage = "";
            // A phone path ('\\') names its file by the part after the last '\\'.
            string fullPath = item.fsItem.FullPath.Replace('\\', '/');
            string tempPath = null;
            Uri source = null;
            // Files from these two providers are copied into the local temp folder first, and the
            // ringtone source then points there rather than at the original path.
            if (item.fsItem.Owner.TypeID == AllProviders.WindowsProvider || item.fsItem.Owner.TypeID == AllProviders.CopyCom)
            {
                string localFolder = ApplicationData.Current.LocalFolder.Path;
                if (!Directory.Exists(Path.Combine(localFolder, StaticDB.tmpFolderName.Replace('\\', '/'))))
                {
                    Directory.CreateDirectory(Path.Combine(localFolder, StaticDB.tmpFolderName.Replace('\\', '/')));
                }
                // For example, a FullPath of "Music\\song.mp3" becomes "Music/song.mp3", so the
                // temp copy is named "song.mp3" inside the temp folder.
                tempPath = Path.Combine(localFolder, StaticDB.tmpFolderName.Replace('\\', '/'), System.IO.Path.GetFileName(fullPath));
                // Overwrite is on, so a file left over from an earlier ringtone with the same name
                // is replaced. A file gone or not readable since the listing shows the error.
                try
                {
                    // The provider's OS path is used when it has one, and the slash-converted path
                    // otherwise.
                    System.IO.File.Copy(item.fsItem.OSFullPath ?? fullPath, tempPath, true);
                }
                catch (Exception ex)
                {
                    await MBStatic.ShowMessage(AppResources.txt_UnableToSetRingtone + " " + ex.Message, AppResources.txt_error, false);
                    return;
                }
                // The isostore URI is built from the temp folder name and the same file name used
                // for the copy, so it names the file just written.
                source = new Uri("isostore:/" + clearRoot(StaticDB.tmpFolderName + "\\" + System.IO.Path.GetFileName(fullPath)), UriKind.RelativeOrAbsolute);
            }
            else
            {
                // Files from other providers are addressed straight from their own path as an
                // isostore URI.
                source = new Uri("isostore:/" + clearRoot(fullPath), UriKind.Absolute);
            }

            try
            {
                // Only exceptions raised while building or showing the task are caught; the flag
                // defers the error message until after the try block.
                new SaveRingtoneTask()
                {
                    Source = source,
                    IsShareable = true
                }.Show();
            }
            catch (Exception ex)
            {
                ringtoneSet = false;
                errorMessage = ex.Message;
            }

            if (!ringtoneSet)
            {
                await MBStatic.ShowMessage(AppResources.txt_UnableToSetRingtone + " " + errorMessage, AppResources.txt_error, false);
            }
        }

        /// <summary>
        /// The action is kept in _runningAction for as long as it runs, and the list is reloaded
        /// whatever the outcome.
        /// </summary>
        private async void UnpackFile(FileItem item)
        {
            _runningAction = new UnpackFileAction();
            await _runningAction.Execute(item, null);
            LoadFiles(true);
            _runningAction = null;
        }

        private async void SaveToMusicLibrary(FileItem item)
        {
            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            string fullPath = item.fsItem.FullPath;
            bool saved = true;
            string errorMessage = "";
            try
            {
                using (MediaLibrary library = new MediaLibrary())
                {
                    // Copies the song into the media library with no extra metadata; a null result
                    // ends quietly, with neither the saved nor the error message.
                    Song song = library.SaveSong(new Uri(fullPath, UriKind.RelativeOrAbsolute), null, SaveSongOperation.CopyToLibrary);
                    if (song != null)
                    {
                        await MBStatic.ShowMessage(AppResources.txt_saved, AppResources.txt_information, false);
                    }
                }
            }
            catch (Exception ex)
            {
                saved = false;
                errorMessage = ex.Message;
            }

            if (!saved)
            {
                await MBStatic.ShowMessage(AppResources.txt_UnableToSaveSong + " " + errorMessage, AppResources.txt_error, false);
            }
        }

        private async void ConvertCsvFile(FileItem item)
        {
            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            // The list reloads only when the conversion reports success; a failure shows nothing
            // here.
            _runningAction = new ConvertCSVAction();
            bool converted = await _runningAction.Execute(item, null);
            if (converted)
            {
                LoadFiles(true);
            }
            _runningAction = null;
        }

        private async void DeleteItem(FileItem item)
        {
            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            // The "up one level" entry cannot be deleted and is skipped silently.
            if (item.IsFolder && item.FileType == FileTypes.ftUpFolder)
            {
                return;
            }

            // Files need CanDeleteFiles, and folders need CanDeleteFolders as well. With
            // CanDeleteFiles true and CanDeleteFolders false, a file is deleted here, while a
            // folder falls through to the provider checks below.
            if ((!item.IsFolder || StaticDB.Provider.CanDeleteFolders) && StaticDB.Provider.CanDeleteFiles)
            {
                _runningAction = new DeleteFileAction();
                List<FileItem> items = new List<FileItem>();
                items.Add(item);
                bool deleted = await _runningAction.Execute(items);
                if (deleted)
                {
                    LoadFiles(true);
                }
                else if (!_runningAction.IsCanceled())
                {
                    await MBStatic.ShowError(AppResources.txt_UnableToDelete, false);
                }
                return;
            }

            // When a provider is open, or the entry names an SD card, multi-storage or
            // isolated-storage provider, deletion is refused.
            if (StaticDB.MultiProvider.CurrentProvider != null || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.SDCardProvider || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.MultiStorageProvder || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.IsoStorage)
            {
                await MBStatic.ShowError(AppResources.txt_ItemCannotBeDeleted, false);
                return;
            }

            CustomMessageBoxResult answer = await MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_RemoveSelectedFileSystem, AppResources.txt_yes, AppResources.txt_no, false);
            // The left button carries the "yes" text passed above, so only that answer removes the
            // provider.
            if (answer == CustomMessageBoxResult.LeftButton)
            {
                StaticDB.DeleteProvider(StaticDB.MultiProvider.GetProvider(item.Name));
                LoadFiles(true);
            }
        }

        private async void RenameItem(FileItem item)
        {
            if (StaticDB.Provider.CanRename)
            {
                // The "up one level" entry is never renamed.
                if (item.IsFolder && item.FileType == FileTypes.ftUpFolder)
                {
                    return;
                }

                _runningAction = new RenameFileAction();
                bool renamed = await _runningAction.Execute(item, null);
                if (renamed)
                {
                    LoadFiles(true);
                }
                else if (!_runningAction.IsCanceled())
                {
                    await MBStatic.ShowError(AppResources.txt_UnableToRename, false);
                }
                return;
            }

            // Same refusal pattern as for delete, but Windows and CopyCom providers are also
            // excluded, while isolated storage is not.
            if (StaticDB.MultiProvider.CurrentProvider != null || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.SDCardProvider || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.MultiStorageProvder || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.WindowsProvider || StaticDB.MultiProvider.GetProvider(item.Name).TypeID == AllProviders.CopyCom)
            {
                await MBStatic.ShowError(AppResources.txt_ItemCannotBeRenamed, false);
                return;
            }

            BaseFileSystemProvider provider = StaticDB.MultiProvider.GetProvider(item.Name);
            // Renames the provider through its account, then saves the provider list so the new
            // name is kept before the list is reloaded.
            await StaticDB.SetName(provider.Account, provider);
            StaticDB.SaveProviders();
            LoadFiles(true);
        }

        private async void CutItem(FileItem item)
        {
            // Cut is offered only when the current provider can delete files; the clipboard is
            // cleared first so it holds just this item.
            if (StaticDB.Provider.CanDeleteFiles)
            {
                FileClipboard.Clear();
                FileClipboard.AddCut(item);
                return;
            }

            await MBStatic.ShowError(AppResources.txt_CutOperationIsNotSupported, false);
        }
    }
}
