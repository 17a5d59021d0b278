/*
 * Handles the file browser's navigation gestures, the hardware Back key and several app bar
 * buttons on the main page. Most handlers move between folders with doChangeFolder and then
 * refresh the list with LoadFiles. Delete, compress and photo upload store their action in
 * _runningAction while it runs, and the Back key handler reads that field to refuse navigation
 * until the action finishes. StaticDB.Provider holds the current folder and capability flags that
 * every handler checks before it acts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PocketFtpServer.Resources;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using System.IO;
using System.ComponentModel;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Connections;
using Windows.Storage;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.Controls;
using Microsoft.Phone.Tasks;
using WPTcpConnections.FileSystemProviders.MultiStorage;
using WPControls;

namespace PocketFtpServer
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// A horizontal left-to-right flick goes up one folder. It only does so when the page is
        /// not busy, the angle is under 12 and the current folder is not a root form ("", "/" or
        /// "\\").
        /// </summary>
        private async void lsFiles_flick(object sender, FlickGestureEventArgs e)
        {
            // Horizontal flicks with zero or negative velocity are marked handled and ignored, so
            // only the left-to-right direction has any effect.
            if (e.Direction == System.Windows.Controls.Orientation.Horizontal && e.HorizontalVelocity <= 0)
            {
                e.Handled = true;
                return;
            }

            // Left to right -> back
            if (e.Direction == System.Windows.Controls.Orientation.Horizontal && (e.HorizontalVelocity > 0) && !IsBusy && e.Angle < 12 &&
                StaticDB.Provider.CurrentFolder.Trim() != "" && StaticDB.Provider.CurrentFolder.Trim() != "/" && StaticDB.Provider.CurrentFolder.Trim() != "\\")
            {
                e.Handled = true;

                if (IsBusy)
                    return;

                await doChangeFolder("..");

                LoadFiles(false);
            }
        }

        /// <summary>
        /// The checks run in priority order, and the first one that applies consumes the key.
        /// Closing a menu, a running action, multi-select, a pending load and folder-up navigation
        /// all win over the exit prompt.
        /// </summary>
        private async void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            // Runs before the other checks and receives the same event args. If it sets Cancel,
            // the exit prompt at the end is skipped.
            noteOpenMenu(e);

            if (IsInMainMenu)
            {
                e.Cancel = true;
                return;
            }

            if (_inMenu)
            {
                e.Cancel = true;
                HideMenu();
                return;
            }

            // While an action such as delete or upload is unfinished, Back is swallowed so the
            // page cannot be left mid-operation.
            if (_runningAction != null && !_runningAction.IsFinished())
            {
                e.Cancel = true;
                return;
            }

            if (IsMultiSelect)
            {
                IsMultiSelect = false;
                DeselectAll();
                e.Cancel = true;
                return;
            }


            // With the back-button setting on, an in-progress load is cancelled both through the
            // token source and in the provider itself.
            if (Settings.FBUseBackButton && _loadCancel != null)
            {
                _loadCancel.Cancel();
                StaticDB.Provider.CancelOperation();
                e.Cancel = true;
                return;
            }

            if (Settings.FBUseBackButton && StaticDB.Provider.CurrentFolder.Trim() != "" && StaticDB.Provider.CurrentFolder.Trim() != "/" && StaticDB.Provider.CurrentFolder.Trim() != "\\")
            {
                // Cancel must be set before the await. The handler is async void, so it returns to
                // the event raiser at the first await, and a later assignment would come too late
                // to stop navigation.
                e.Cancel = true;
                if (await doChangeFolder(".."))
                {
                    LoadFiles(false);
                }
                return;
            }

            if (!e.Cancel && Settings.AskForExit)
            {
                // The key is cancelled at once and the question is asked later through the
                // dispatcher. The app terminates only if the left (yes) button is chosen.
                e.Cancel = true;

                Dispatcher.BeginInvoke(async () => {
                    CustomMessageBoxResult result = await PocketFtpServer.Classes.MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_ExitFromApp, AppResources.txt_yes, AppResources.txt_no, true);

                    if (result == CustomMessageBoxResult.LeftButton)
                    {
                        Application.Current.Terminate();
                    }
                });
            }
        }

        private async void appBarButton_Delete_Click(object sender, EventArgs e)
        {
            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            // Deleting needs the provider to support both file and folder deletion, because the
            // selection may contain either.
            if (StaticDB.Provider.CanDeleteFolders && StaticDB.Provider.CanDeleteFiles)
            {
                _runningAction = new DeleteFileAction();

                List<FileItem> list = this._allFiles.Where(x => x.IsSelected == true).ToList();
                // _runningAction stays set for the whole await so the Back key handler blocks
                // navigation. It is cleared afterwards whatever the result.
                bool result = await _runningAction.Execute(list);

                if (result)
                {
                    IsMultiSelect = false;
                    LoadFiles(false);
                }

                _runningAction = null;
            }
            else
            {
                await MBStatic.ShowError(AppResources.txt_DeleteNotSupported, false);
            }
        }

        /// <summary>
        /// Maps an absolute or local-storage path to the browser's virtual folder tree and opens
        /// the folder that contains the file. The drive prefix test is case-insensitive through
        /// ToUpper.
        /// </summary>
        public async void Goto(String fileToPlay, bool clearBack)
        {
            String FolderToBrowse;

            if (fileToPlay.ToUpper().StartsWith("C:") || fileToPlay.ToUpper().StartsWith("D:"))
            {
                if (fileToPlay.ToUpper().StartsWith("C:"))
                {
                    // For C: paths, the configured phone memory prefix is removed from the
                    // directory, and the rest is appended under the phone storage root.
                    FolderToBrowse = "Phone's Storage\\" + Path.GetDirectoryName(fileToPlay).Remove(0, StaticDB.PhoneMemoryPath.Length);
                }
                else
                {
                    // For D: paths, only the two drive characters are removed before the rest is
                    // placed under the SD card root.
                    FolderToBrowse = "SD Card\\" + Path.GetDirectoryName(fileToPlay).Remove(0, 2);
                }

                await doChangeFolder(FolderToBrowse);
                LoadFiles(false);
            }
            else
            {
                String localFilePath = ApplicationData.Current.LocalFolder.Path + "\\" + fileToPlay;
                // Any other path is treated as relative to local storage. For example,
                // "Docs\\a.txt" gives the folder "Local Storage\\Docs".
                String ActualFileFolder = Path.GetDirectoryName("Local Storage\\" + fileToPlay);

                await doChangeFolder(ActualFileFolder);
                LoadFiles(false);
            }

            // BeginInvoke defers clearing the back stack or selecting the file until the
            // dispatcher runs its queued work.
            if (clearBack)
            {
                Dispatcher.BeginInvoke(new Action(ClearBackStack));
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(SelectFoundFile));
            }
        }


        private async void appBarButton_Compress_Click(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            if (TrialHelper._isTrial)
            {
                TrialHelper.ShowTrialDialog();
                return;
            }

            // Compression is refused at the virtual root "\\".
            if (StaticDB.Provider.CurrentFolder == "\\")
            {
                await MBStatic.ShowError(AppResources.txt_CannotCompressFromHere, false);
                return;
            }

            _runningAction = new CompressFilesAction();
            bool result = await _runningAction.Execute(this._allFiles.Where(x => x.IsSelected == true).ToList());

            if (result)
            {
                IsMultiSelect = false;
                LoadFiles(true);
            }

            _runningAction = null;
        }


        /// <summary>
        /// Jumps to the root folder. It does nothing while busy or in multi-select mode.
        /// </summary>
        public async void DoNavTopLocal()
        {
            if (this.IsBusy)
            {
                return;
            }

            if (IsMultiSelect)
            {
                return;
            }

            await doChangeFolder("\\");
            LoadFiles(false);
        }

        async void ph_Completed(object sender, Microsoft.Phone.Tasks.PhotoResult e)
        {
            if (e.TaskResult == Microsoft.Phone.Tasks.TaskResult.OK)
            {
                try
                {
                    // Backslashes are turned into forward slashes before Path.GetFileName takes
                    // the last path segment of the chosen photo's original name.
                    string fileName = Path.GetFileName(e.OriginalFileName.Replace('\\', '/'));

                    if (StaticDB.Provider.CanCreateFiles)
                    {
                        // Providers that can create files receive a direct stream copy. Others go
                        // through an upload action that is given the stream length.
                        using (Stream outputFile = StaticDB.Provider.OpenFile(fileName, FileMode.Create, FileAccess.Write))
                        {
                            e.ChosenPhoto.CopyTo(outputFile);
                        }
                    }
                    else
                    {
                        _runningAction = new UploadFileAction();
                        await _runningAction.Execute(e.ChosenPhoto, fileName, e.ChosenPhoto.Length);

                        _runningAction = null;
                    }
                }
                catch { }

                LoadFiles(true);
            }
        }

        private async void appBarButton_TakeAPhoto_Click(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            // A photo can be saved if the provider supports either file creation or upload. The
            // chooser offers the camera too, and its result arrives in ph_Completed.
            if (StaticDB.Provider.CanCreateFiles || StaticDB.Provider.CanUploadFiles)
            {
                PhotoChooserTask photoChooserTask = new PhotoChooserTask();
                photoChooserTask.ShowCamera = true;
                photoChooserTask.Completed += new EventHandler<PhotoResult>(ph_Completed);
                photoChooserTask.Show();
            }
            else
            {
                await MBStatic.ShowError(AppResources.txt_CannotSavePhoto, false);
            }
        }
    }
}
