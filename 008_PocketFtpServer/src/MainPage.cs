/*
 * These handlers carry out the page's file commands: create folder, paste, delete a
 * multi-selection, pick a photo, cut and copy. Cut and copy fill FileClipboard from the selected
 * items in _allFiles and leave multi-select. Paste later reads that clipboard and chooses move,
 * copy, or paste followed by delete, depending on whether the items come from the current storage.
 * Each action is kept in _runningAction while it runs, and the listing is reloaded with
 * LoadFiles(true) afterwards. IsBusy keeps some handlers from starting during other work, and
 * trial mode blocks cut, copy and multi-delete.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PocketFtpServer
{
	public partial class MainPage : PhoneApplicationPage
	{

		async void doCreateFolderTask()
		{
			if (IsBusy)
				return;
			if (StaticDB.Provider.CanCreateFolders)
			{
				_runningAction = new CreateFolderAction();
				// CreateFolderAction gets an empty FileItem and null, and the listing is reloaded
				// only when it reports that it finished.
				bool isDone = await _runningAction.Execute(new FileItem(), null);
				if (isDone == true)
					LoadFiles(true);
			}
			else
			{
				await MBStatic.ShowError(AppResources.txt_CreateFoldersNotSupportedHere);
			}
		}
		async void doPasteTask()
		{
			if (IsBusy)
				return;
			// Paste needs a provider that can take new files, by creating or by uploading, and a
			// clipboard with items in it.
			if ((StaticDB.Provider.CanCreateFiles || StaticDB.Provider.CanUploadFiles) && (!FileClipboard.IsEmpty))
			{
				// The cast expects StaticDB.Provider to be a MultiStorageProvider. Comparing its
				// CurrentProvider ID with the owner of the first clipboard item tells whether
				// source and destination share a storage, and only then is a paste into the
				// source's own subfolder refused.
				if (((StaticDB.Provider as WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider).CurrentProvider.UniqueID.Equals(this.FileClipboard.Files[0].fsItem.Owner.UniqueID)) &&
				   (this.FileClipboard.ContainsFolder == true) &&
				   (await StaticDB.Provider.IsSubfolder(this.FileClipboard.FirstFolder) == true))
				{
					await MBStatic.ShowError(AppResources.txt_DestFolderIsSubfolderOfSource);
					return;
				}
				if (((StaticDB.Provider as WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider).CurrentProvider.UniqueID.Equals(this.FileClipboard.Files[0].fsItem.Owner.UniqueID)) &&
					 (this.FileClipboard.ContainsFolder == true) &&
					 (await StaticDB.Provider.IsSameFolder(this.FileClipboard.FirstFolder) == true))
				{
					await MBStatic.ShowError(AppResources.txt_YouCannotPasterInSameFolder);
					return;
				}
				bool isDone = false;

				// A cut within the same storage becomes a move and empties the clipboard. A copy
				// within the same storage becomes a native copy if the provider allows it. Every
				// other case, including pastes from another storage, goes through PasteFileAction,
				// and only that branch sets isDone.
				if ((this.FileClipboard.IsCut) &&
					((StaticDB.Provider as WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider).CurrentProvider.UniqueID.Equals(this.FileClipboard.Files[0].fsItem.Owner.UniqueID)) &&
					(StaticDB.Provider.CanMove)
					)
				{
					_runningAction = new MoveItemAction();
					await _runningAction.Execute(this.FileClipboard.Files);
					FileClipboard.Clear();
				}
				else
					if (
						(this.FileClipboard.IsCut == false) &&
						((StaticDB.Provider as WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider).CurrentProvider.UniqueID.Equals(this.FileClipboard.Files[0].fsItem.Owner.UniqueID)) &&
						(StaticDB.Provider.CanCopy) &&
						(StaticDB.Provider.CanCopyItem(FileClipboard.Files[0].fsItem))
						)
				{
					_runningAction = new CopyItemAction();
					await _runningAction.Execute(this.FileClipboard.Files);
				}
				else
				{
					_runningAction = new PasteFileAction();
					isDone = await _runningAction.Execute(this.FileClipboard.Files);
					// A cut between storages is done as a paste followed by deleting the sources
					// without a prompt. IsBusy and the wait indicator stay on during the delete,
					// and any exception is caught so that both are always reset.
					if ((this.FileClipboard.IsCut == true) && (isDone == true))
					{
						{
							IsBusy = true;
							startVisualWait();

							try
							{
								_runningAction = new DeleteFileAction();
								(_runningAction as DeleteFileAction).DoNotAskForConfirmation = true;
								await _runningAction.Execute(this.FileClipboard.Files);
								FileClipboard.Clear();
							}
							catch { }

							stopVisualWait();
							IsBusy = false;
						}
					}
					else
						if (isDone == false && _runningAction.IsCanceled() == false)
					{
						await MBStatic.ShowError(AppResources.txt_PasteFailed);
					}
				}
				// The listing is reloaded after every paste branch, including a failed paste.
				LoadFiles(true);
			}
			else
				await MBStatic.ShowError(AppResources.txt_PasteNotSupported);
		}
		async void doMultSelDeleteTask()
		{
			if (TrialHelper._isTrial)
			{
				TrialHelper.ShowTrialDialog();
				return;
			}
			if (_allFiles.Any(x => x.IsSelected))
			{
				// A selection can hold both files and folders, so the provider must be able to
				// delete both.
				if ((StaticDB.Provider.CanDeleteFolders) && (StaticDB.Provider.CanDeleteFiles))
				{
					_runningAction = new DeleteFileAction();
					List<FileItem> selectedItems = _allFiles.Where(x => x.IsSelected).ToList();
					bool done = await _runningAction.Execute(selectedItems);
					if (done == true)
					{
						IsMultiSelect = false;
						LoadFiles(true);
					}
					// _runningAction is cleared whether or not the delete succeeded.
					_runningAction = null;
				}
				else
				{
					await MBStatic.ShowError(AppResources.txt_DeleteNotSupported);
				}
			}
		}

		async void doReceiveFilesFromPhotoGalleryTask()
		{
			if (IsBusy)
				return;
			if ((StaticDB.Provider.CanCreateFiles) || (StaticDB.Provider.CanUploadFiles))
			{
				PhotoChooserTask ph = new PhotoChooserTask ();
				ph.ShowCamera = true;
				// This method only opens the chooser, with the camera allowed; ph_Completed
				// handles the chosen photo.
				ph.Completed += ph_Completed;
				ph.Show ();
			}
			else
			{
				await MBStatic.ShowError(AppResources.txt_CannotSavePhoto);
			}
		}

		async void doCutTask()
		{
			if (TrialHelper._isTrial)
			{
				TrialHelper.ShowTrialDialog();
				return;
			}
			// Cut needs file deletion because a later paste removes the source items.
			if (StaticDB.Provider.CanDeleteFiles)
			{
				FileClipboard.Clear();
				foreach (FileItem file in _allFiles.Where(x => x.IsSelected))
				{
					FileClipboard.AddCut(file);
					file.IsSelected = false;
				}
				this.UpdateMultiSelMenu();
				IsMultiSelect = false;
				DeselectAll();
			}
			else
			{
				await MBStatic.ShowError(AppResources.txt_CutOperationIsNotSupported);
			}
		}
		async void doCopyTask()
		{
			if (TrialHelper._isTrial)
			{
				TrialHelper.ShowTrialDialog();
				return;
			}
			// Copy needs both CanCopy and CanUploadFiles, unlike paste, which accepts creating or
			// uploading.
			if ((StaticDB.Provider.CanCopy) && (StaticDB.Provider.CanUploadFiles))
			{
				FileClipboard.Clear();
				foreach (FileItem file in _allFiles.Where(x => x.IsSelected))
				{
					FileClipboard.AddCopy(file);
					file.IsSelected = false;
				}
				this.UpdateMultiSelMenu();
				IsMultiSelect = false;
				DeselectAll();
			}
			else
			{
				await MBStatic.ShowError(AppResources.txt_CopyOperationIsNotSupported);
			}
		}
	}
}
