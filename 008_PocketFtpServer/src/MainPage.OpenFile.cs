/*
 * Opens whatever the user taps in the main page's file list. Folders switch the current folder and
 * reload the list. Files are routed by type and by their provider's storage type and TypeID: PDFs
 * are launched or downloaded to a temp folder for an internal preview; images and videos go to
 * viewer pages; music goes to the player; anything else is launched by the OS or downloaded and
 * opened. Each target page receives its item through static fields or PhoneApplicationService
 * state, which are set before navigating. openFile handles other file types on HDD-type storage.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;
using System.Linq;
using PocketFtpServer.Resources;
using PocketFtpServer.Classes;
using PocketFtpServer.MediaViewer;
using PocketFtpServer.Classes.Popups;
using Microsoft.Phone.Store;
using Microsoft.Phone.Marketplace;
using PocketFtpServer.Classes.CloudFileSystem;
using Microsoft.Xna.Framework;
using System.Windows.Media;
using Microsoft.Phone.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Phone.Scheduler;
using System.Windows.Threading;
using System.Windows.Shapes;
using PocketFtpServer.Classes.Actions;
using PocketFtpServerCore.Server.Models;
using PocketFtpServer.FtpClients;
using WPTcpConnections.FileSystemProviders.TcpConnections;
using WPTcpConnections.FileSystemProviders.FtpWindows;
using Windows.Storage;
using Windows.System;

namespace PocketFtpServer
{
	public partial class MainPage : PhoneApplicationPage
	{
		/// <summary>
		/// A tap is ignored while IsBusy. In multi-select mode it goes to DoSelect. Otherwise the
		/// tapped item is opened by the first branch below whose file type and storage test
		/// matches.
		/// </summary>
		private async void lstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.lstFiles.SelectedItem != null)
			{
				if (IsBusy)
				{
					// The selection is cleared even when the tap is ignored, so the same entry can
					// raise SelectionChanged again later.
					this.lstFiles.SelectedItem = null;
					return;
				}

				if (IsMultiSelect)
				{
					DoSelect(e);
					return;
				}

				PocketFtpServer.Classes.FileItem item = this.lstFiles.SelectedItem as PocketFtpServer.Classes.FileItem;
				// The item is captured before the selection is cleared, because clearing sets
				// SelectedItem to null.
				this.lstFiles.SelectedItem = null;

				if (item.IsFolder)
				{
					// The list is reloaded only when doChangeFolder reports success.
					if (await doChangeFolder(item.Name))
					{
						LoadFiles(false);
					}
				}
				else
				{
					// PDFs are launched directly when they are on HDD-type storage, or on
					// MultiStorage-type storage from the Windows or multi-storage provider.
					// OSFullPath is used when it is set; otherwise FullPath is used.
					if (item.FileType == PocketFtpServer.Classes.FileTypes.ftPdf && (item.fsItem.Owner.StorageType == WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstHDD || (item.fsItem.Owner.StorageType == WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.MultiStorage && (item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.WindowsProvider || item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.MultiStorageProvder))))
					{
						string itemToOpen = string.IsNullOrEmpty(item.fsItem.OSFullPath) ? item.fsItem.FullPath : item.fsItem.OSFullPath;
						this.Dispatcher.BeginInvoke(() =>
						{
							FileLauncher.Launch(itemToOpen);
						});
					}
					else
					{
						// Other PDFs are handled here when the current provider is not HDD-type.
						// The file is first copied into the local temp folder, and the preview
						// page opens only if that download succeeds.
						if (item.FileType == PocketFtpServer.Classes.FileTypes.ftPdf && StaticDB.Provider.StorageType != WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstHDD)
						{
							DownloadToTemp action = new DownloadToTemp();
							if (await action.Execute(item, null))
							{
								// The path is built with backslashes and then converted to the
								// platform separator. It must match the place where DownloadToTemp
								// stored the file, which is the temp folder joined with the item
								// name.
								PhoneApplicationService.Current.State["fileToView"] = $"{ApplicationData.Current.LocalFolder.Path}\\{StaticDB.tmpFolderName}\\{item.Name}".Replace('\\', System.IO.Path.DirectorySeparatorChar);
								this.NavigationService.Navigate(new Uri("/InternalPreview.xaml", UriKind.Relative));
							}
						}
						else
						if (item.FileType == PocketFtpServer.Classes.FileTypes.ftImage)
						{
							// If the provider cannot read files, tapping an image does nothing.
							if (StaticDB.Provider.CanReadFiles)
							{
								// The image preview list holds only images, while the media viewer
								// list holds both images and videos from the current listing.
								// centerImage must match the tapped item on Name, FullPath and
								// fsItem.FullPath, and it is null if nothing matches.
								MBStatic.PreviewImages = new ObservableCollection<PreviewImage>(this._allFiles.Where(t => t.FileType == PocketFtpServer.Classes.FileTypes.ftImage).Select(item2 => new Classes.PreviewImage { PictureFile = item2 }).ToList());
								MBStatic.MediaViewerItems = new ObservableCollection<object>(this._allFiles.Where(t => t.FileType == PocketFtpServer.Classes.FileTypes.ftImage || t.FileType == PocketFtpServer.Classes.FileTypes.ftVideo).Select(item2 => new PocketFtpServer.MediaViewer.WPMediaFile { PictureFile = item2 }).ToList());
								MBStatic.centerImage = MBStatic.MediaViewerItems.Where(t => (t as WPMediaFile).PictureFile.Name == item.Name && (t as WPMediaFile).PictureFile.FullPath == item.FullPath && (t as WPMediaFile).PictureFile.fsItem.FullPath == item.fsItem.FullPath).FirstOrDefault();
								this.Dispatcher.BeginInvoke(() =>
								{
									this.NavigationService.Navigate(new Uri("/PicMediaView.xaml", UriKind.Relative));

									try
									{
										// Any exception from removing the back entry is discarded,
										// so navigation proceeds either way.
										this.NavigationService.RemoveBackEntry();
									}
									catch
									{

									}
								});
							}
						}
						else if (item.FileType == PocketFtpServer.Classes.FileTypes.ftVideo)
						{
							// A video plays in the app when storage is physical, when the item
							// carries a SourceUrl, or when the provider can give a direct link.
							if (StaticDB.Provider.StorageType == WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstPhysical || item.fsItem.SourceUrl != null || StaticDB.Provider.CanGetDirectLink)
							{
								if (MediaPlayer.State == MediaState.Playing)
								{
									// Any answer other than the left (yes) button cancels playback
									// and leaves the current music playing.
									CustomMessageBoxResult confirmResult = await MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_PlayVideoStopMusic, AppResources.txt_yes, AppResources.txt_no, true);
									if (confirmResult != CustomMessageBoxResult.LeftButton)
										return;
									Microsoft.Xna.Framework.FrameworkDispatcher.Update();
								}

								// VideoPlayer.xaml reads the item to play from StaticDB.editItem,
								// so it must be set before navigating.
								StaticDB.editItem = item;
								this.Dispatcher.BeginInvoke(() =>
								{
									this.NavigationService.Navigate(new Uri("/VideoPlayer.xaml", UriKind.Relative));
								});
							}
							else
							{
								// Videos on virtual storage from the Windows or multi-storage
								// provider are still playable. The extension is upper-cased, so
								// ".mkv" is also handed to the OS launcher, while other formats
								// use the in-app player.
								if (item.fsItem.Owner.StorageType == WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstVirtual && (item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.MultiStorageProvder || item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.WindowsProvider))
								{
									string extension = System.IO.Path.GetExtension(item.Name).ToUpper();
									if (extension == ".MKV")
									{
										try
										{
											StorageFile storageFile = await StorageFile.GetFileFromPathAsync(item.fsItem.FullPath);
											await Launcher.LaunchFileAsync(storageFile);
										}
										catch
										{
											// A file that cannot be reached shows the error, as openFile does.
											await MBStatic.ShowError(AppResources.txt_UnableOpenFile, false);
										}

									}
									else
									{
										StaticDB.editItem = item;
										this.Dispatcher.BeginInvoke(() =>
										{
											this.NavigationService.Navigate(new Uri("/VideoPlayer.xaml", UriKind.Relative));
										});
									}
								}
								else
								{
									// Videos from any other provider cannot be played without a
									// direct link, so only an error is shown.
									await MBStatic.ShowError(AppResources.txt_DirectVideoNotSupported, false);
								}
							}
						}
						else if (item.FileType == PocketFtpServer.Classes.FileTypes.ftMusic && (item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.WindowsProvider || item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.MultiStorageProvder))
						{
							try
							{
								// Music from the Windows or multi-storage provider is queued
								// first. If that throws, an error is shown and the player page is
								// not opened.
								StaticDB.prepareAndPlayFiles(item, null);
							}
							catch
							{
								// A folder gone or not readable since the listing has no music to play.
								await MBStatic.ShowError(AppResources.txt_NoMusicFilesFound, false);
								return;
							}
							this.NavigationService.Navigate(new Uri("/MusicPlayerForm.xaml", UriKind.Relative));
						}
						else
						{
							// Remaining file types are checked against the current provider's
							// storage type: HDD storage goes through openFile.
							if (StaticDB.Provider.StorageType == WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstHDD)
							{
								this.openFile(item);
							}
							else
							{
								if (item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.WindowsProvider || item.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.MultiStorageProvder)
								{
									try
									{
										StorageFile storageFile = await StorageFile.GetFileFromPathAsync(item.fsItem.FullPath);
										await Launcher.LaunchFileAsync(storageFile);
									}
									catch
									{
										// A file gone or not reachable since the listing shows the error, as openFile does.
										await MBStatic.ShowError(AppResources.txt_UnableOpenFile, false);
									}
								}
								else
								{
									// Files from other providers are downloaded and then opened by
									// the action.
									DownloadAndOpenAction action = new DownloadAndOpenAction();
									await action.Execute(item, null);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens a file with the OS launcher, choosing how to locate it by its owner's storage
		/// type. Any exception sets failed, and one "unable to open" error is shown after the try
		/// block.
		/// </summary>
		private async void openFile(PocketFtpServer.Classes.FileItem itemToOpen)
		{
			bool failed = false;
			try
			{
				// IsFileFromMe is raised before launching. It is reset to false only when the HDD
				// branch's launcher reports that nothing was launched.
				MBStatic.IsFileFromMe = true;
				// clearRoot turns the item's full path into a path that is looked up relative to
				// the app's local folder.
				string localPath = clearRoot(itemToOpen.fsItem.FullPath);
				StorageFile file = null;
				if (itemToOpen.fsItem.Owner.StorageType == WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstHDD)
				{
					file = await ApplicationData.Current.LocalFolder.GetFileAsync(localPath);
					bool launched = await Launcher.LaunchFileAsync(file);
					if (!launched)
					{
						MBStatic.IsFileFromMe = false;
					}
				}
				else if (itemToOpen.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.WindowsProvider || itemToOpen.fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.MultiStorageProvder)
				{
					StorageFile storageFile = await StorageFile.GetFileFromPathAsync(itemToOpen.fsItem.FullPath);
					await Launcher.LaunchFileAsync(storageFile);
				}
				else
				{
					DownloadAndOpenAction action = new DownloadAndOpenAction();
					await action.Execute(itemToOpen, null);
				}
			}
			catch
			{
				// Errors from the lookup, the launcher or the download action all end up here and
				// lead to the same message.
				failed = true;
			}

			if (failed)
			{
				await MBStatic.ShowError(AppResources.txt_UnableOpenFile, false);
			}
		}
		
	}
}
