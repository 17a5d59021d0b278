/*
 * Builds and drives the main file browser. On first load it lays out the page, wires the
 * clipboard, loads the current folder and runs a rating-prompt counter kept in Settings. LoadFiles
 * calls loadFilesAsync, which clears the list and awaits LoadFilesList; that method asks
 * StaticDB.Provider for items, classifies each one with getFileType and returns them sorted, and
 * the result becomes _allFiles. Tapping an entry dispatches on its FileType: folders open, images
 * and media go to MediaFilesHelper, and other files are copied to a temporary file and offered to
 * another app, or handed to DownloadingDialog or InternalVideoFFM through StaticDB.FileTempPath
 * and FileTempPathForHUD. DownloadAndOpenViaFTP checks a hash-keyed cache before downloading, then
 * calls OpenTempFileDownloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PocketFtpServer.Classes;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Info;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;

using Windows.Storage;
using Windows.Storage.FileProperties;

using PocketFtpServer.Amazon;
using Microsoft.Phone.Shell;
using System.Windows.Resources;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.DataBinding;
using Windows.Phone.System.UserProfile;


using System.Xml.Linq;
using PocketFtpServer.PictureRotate;
using PocketFtpServer.Classes.Upload;
using PocketFtpServer.FSManagers;
using System.Windows.Shapes;
using PocketFtpServer.MediaViewer;
using PocketFtpServer.Properties;

namespace PocketFtpServer
{
	public partial class MainPage : PhoneApplicationPage
	{
		async void MainPage_Loaded(object sender, RoutedEventArgs e)
		{
			// The Loaded event can fire again when the page is returned to, so _isLoaded keeps
			// menu, clipboard and list setup to the first run.
			if (_isLoaded) 
				return;

			GenerateMainMenu();
			try
			{
				// The layout root is cut 60 pixels short of the page and grid is placed at that
				// offset, so grid fills the bottom 60-pixel strip; layout errors here are ignored.
				this.LayoutRoot.Height = this.ActualHeight - 60;
				Canvas.SetTop(grid, this.ActualHeight - 60);
				Canvas.SetLeft(grid, 0);
			}
			catch
			{
			}

			if (Settings.FTPRunUnderLock)
			{
				// With idle detection disabled, the app keeps running while the screen is locked
				// instead of being suspended.
				PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
			}
			// get clipboard
			FileClipboard = new ClipboardClass();
			FileClipboard.OnClipboardChanged += new ClipboardClass.ClipboardChangedEventHandler(FileClipboard_OnClipboardChanged);
			BuildWorkIcons();
			this.UpdateTestFiles();
			// LoadFiles is async void and is not awaited, so _isLoaded is set and the rating check
			// runs while the list is still loading.
			LoadFiles(false);

			_isLoaded = true;

			//ask for review
			if (Settings.ShowCount < 2 && !Settings.DoNotAsk && Settings.StartCount == 5)
			{
				// The prompt appears only when StartCount is exactly 5 and fewer than two prompts
				// have been shown; ShowCount caps it at two prompts overall.
				Settings.ShowCount++;
				var res = await MBStatic.AskForReview();
				// Result 1 opens the store rating page and stops further prompts, and 3 stops them
				// without opening it. Result 2 and any other result reset StartCount to 0, so the
				// prompt can return after more loads.
				if (res == 1)
				{
					Settings.DoNotAsk = true;
					Settings.SaveSettings();

					MarketplaceReviewTask mrt = new MarketplaceReviewTask();
					mrt.Show();

				}
				else if (res == 2)
				{
					Settings.StartCount = 0;
				}
				else if (res == 3)
				{
					Settings.DoNotAsk = true;
				}
				else
				{
					Settings.StartCount = 0;
				}
				Settings.SaveSettings();
			}
			else
			{
				// Each load that does not prompt adds one to StartCount while prompting is
				// allowed. For example, starting from 0, loads one to five raise it to 5, and the
				// sixth load finds 5 and prompts.
				if (!Settings.DoNotAsk)
				{
					Settings.StartCount++;
					Settings.SaveSettings();
				}
			}



		}

		/// <summary>
		/// Converts provider items into FileItem entries: folders become ftFolder, or ftUpFolder
		/// for "..", files are classified by getFileType, and the list is sorted by
		/// SortMenuItem.SortMenu. Any exception, from the provider or the sort, yields null instead
		/// of a list.
		/// </summary>
		async Task<List<FileItem>> LoadFilesList(bool isRefresh = false)
		{
			try
			{
				List<FileItem> items = new List<FileItem>();
				var tmpItems = await StaticDB.Provider.GetItems(isRefresh);
				foreach (var v in tmpItems)
				{
					FileItem item = new FileItem();
					item.fsItem = v;
					item.FileType = FileTypes.ftUnknown; // kept by a file of a type getFileType does not know

					if (item.IsFolder)
					{
						if (item.Name.Equals(".."))
							item.FileType = FileTypes.ftUpFolder;
						else
							item.FileType = FileTypes.ftFolder;
					}
					else
					{
						// getFileType contains no await, so it completes synchronously and
						// FileType is set before the item is added.
						getFileType(item);
					}
					items.Add(item);
				}

				return PocketFtpServer.Classes.SortMenuItem.SortMenu(items);
			}
			catch
			{
				return null;
			}

		}

		/// <summary>
		/// Reloads the list for the current folder. IsBusy drops a call made while a load is
		/// running; it is cleared in finally, so a failed load does not lock the list.
		/// </summary>
		internal async void LoadFiles(bool isRefresh)
		{
			if (IsBusy) return;
			// The title fade shows the current provider's name, or "Root" when none is selected.
			startTitleFade((StaticDB.MultiProvider.CurrentProvider != null ? StaticDB.MultiProvider.CurrentProvider.Name : "Root"));
			IsBusy = true;

			try
			{
				StaticDB.StopAll = true;
				startVisualWait();

				txtCurrent.Text = StaticDB.Provider.CurrentFolder;
				List<FileItem> filesAndFolders = new List<FileItem>();
				// Detaching ItemsSource empties the visible list while the new items load.
				this.lstFiles.ItemsSource = null;

				_loadCancel = new CancellationTokenSource();

				List<FileItem> loaded = await loadFilesAsync(isRefresh);
				_loadCancel = null;
				// A null result (LoadFilesList caught an exception) leaves _allFiles as the empty
				// collection that loadFilesAsync created.
				if (loaded != null)
				{
					_allFiles = new ObservableCollection<FileItem>(loaded);
					this.Dispatcher.BeginInvoke(() =>
						{
							GC.Collect();
						});
				}
			}
			catch
			{
			}
			finally
			{
				IsBusy = false;

			}

			// The wait indicator and ClearUI run after the finally block, so they also run when
			// loading failed.
			stopVisualWait();
			ClearUI();

		}

		/// <summary>
		/// Handles a tap on a list entry. The entry's FileType picks the action; types with no case
		/// here, such as ftVideo, ftText, ftPdf or ftDocs, do nothing. Any exception is swallowed.
		/// </summary>
		async void lstFiles_SelectionChangedMedia(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				// Clearing SelectedItem below raises this event again with no added items, and
				// this check ends that second call.
				if (e.AddedItems.Count == 0)
					return;
				FileItem item = (FileItem)e.AddedItems[0];
				this.lstFiles.SelectedItem = null;

				switch (item.FileType)
				{
					case FileTypes.ftFolder:
						OpenFolder(item);
						break;
					case FileTypes.ftImage:
						if (_allFiles == null || _allFiles.Count == 0) return;
						// An entry that is a WPMediaFile is matched by its PictureFile, any other
						// listed item by its own path.
						var _pictureFile = _allFiles.FirstOrDefault(x => ((x as WPMediaFile)?.PictureFile ?? x).fsItem.FullPath == item.fsItem.FullPath);
						if (_pictureFile == null) return;
						// Tag holds the matched entry's position in _allFiles, for example 2 for
						// the third entry. Opening is queued on the root dispatcher, so it runs
						// after this handler returns.
						_pictureFile.Tag = _allFiles.IndexOf(_pictureFile);
						Application.Current.RootVisual.Dispatcher.BeginInvoke(() =>
						MediaFilesHelper.OpenMediaFile(_pictureFile));
						break;
					case FileTypes.ftTitledVideo:
					case FileTypes.ftMusic:
						if (_allFiles == null || _allFiles.Count == 0) return;
						// The first lookup matches an entry by its own path, the second the
						// PictureFile path of a WPMediaFile; non-WPMediaFile entries give null in
						// the second and never match. mediaFile is opened when found, otherwise
						// file.
						var file = _allFiles.FirstOrDefault(x => x.fsItem.FullPath == item.fsItem.FullPath);
						var mediaFile = _allFiles.FirstOrDefault(x => (x as WPMediaFile)?.PictureFile.fsItem.FullPath == item.fsItem.FullPath);
						if (file == null) return;

						file.Tag = _allFiles.IndexOf(file);
						Application.Current.RootVisual.Dispatcher.BeginInvoke(() =>
						MediaFilesHelper.OpenMediaFile(mediaFile ?? file));
						break;
					case FileTypes.ftRingtone:
					case FileTypes.ftUnknown:
						// Files larger than Settings.DirectDLMaxSize skip the temporary copy and
						// go straight to DownloadingDialog, which receives the name through
						// StaticDB.FileTempPath.
						if (item.fsItem.Size > Settings.DirectDLMaxSize)
						{

							StaticDB.FileTempPath = item.fsItem.Name;
							if (String.IsNullOrWhiteSpace(Settings.CustomDefaultFolder))
							{
								// An empty CustomDefaultFolder is filled from
								// SearchFileDlg.AfterDlg before the dialog opens.
								Settings.CustomDefaultFolder = SearchFileDlg.AfterDlg;
							}
							NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));
						}
						else
						{
							///open action
							DownloadToTemp action = new DownloadToTemp(StaticDB.Provider, StaticDB.MultiProvider, StaticDB.TempProvider, StaticDB.MultiProvider.MultiSourceMode ? item.fsItem.MultiSourceName : "");

							// The callback gets the temporary path. When it is not blank, the
							// prompt gets a cleanup delegate that deletes both the temp file and
							// its storage copy. Yes (LeftButton) launches the copy with the app
							// picker; any other outcome goes to the download dialog below.
							action.DownloadToTemporaryAsync(false, item.fsItem, async (tempFilePath) =>
							{
								CustomMessageBoxResult answer = CustomMessageBoxResult.RightButton;
								StorageFile _file = null;
								if (!String.IsNullOrWhiteSpace(tempFilePath))
								{
									// A null or blank result means the temporary download failed.
									// In that case answer stays No, no file object is made, and the
									// dialog path below is taken.
									_file = await StaticDB.FileFromVirtualToStorage(tempFilePath);
									answer = await MBStatic.ShowMBTranslate("lstRemoteFiles_SelectionChanged2", "Information", "LabelYes", "LabelNo", "その他のアプリケーションでファイルを開きますか？",
										() =>
										{
											if (File.Exists(tempFilePath))
											{
												File.Delete(tempFilePath);
											}
											if (_file != null)
											{
												Task.Factory.StartNew(() => _file.DeleteAsync());
											}
										});
								}

								if (answer == CustomMessageBoxResult.LeftButton && _file != null)
								{
									string typeInformation = WPTcpConnections.SMTP.SmtpClient.GetMimeType(_file.Path);

									await Windows.System.Launcher.LaunchFileAsync(_file, new Windows.System.LauncherOptions()
									{
										DisplayApplicationPicker = true
									});
								}
								else
								{
									// A null result (failed download) goes to the download dialog.
									if (tempFilePath != null && tempFilePath.EndsWith(".mht"))
									{
										// Only a last piece of "001" starts composing the whole
										// file. "book.mht.part002" ends with "002" and only shows
										// a message, and a name without ".part" goes to
										// DownloadingDialog.
										IEnumerable<string> files = item.fsItem.Name.Split(new string[] { ".part" }, StringSplitOptions.None);

										if (files.Count() > 1)
										{
											if (files.Last() == "001")
											{
												// FileTempPath is set before
												// DownloadAndComposeMultipartMht is called, because
												// that call takes no path argument; "/docs" and
												// "x.mht" give "/docs/x.mht".
												StaticDB.FileTempPath = StaticDB.Provider.CurrentFolder + "/" + files.First();
												DownloadMultipartMhtAction action1 = new DownloadMultipartMhtAction(StaticDB.Provider, StaticDB.MultiProvider);
												action1.DownloadAndComposeMultipartMht();
												NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));

											}
											else
											{
												MBStatic.ShowMB("Cannot start from this point");

											}
										}
										else
										{
											StaticDB.FileTempPath = item.fsItem.Name;

											if (String.IsNullOrWhiteSpace(Settings.CustomDefaultFolder))
											{
												Settings.CustomDefaultFolder = SearchFileDlg.AfterDlg;
											}
											NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));

										}
									}
									else
									{
										StaticDB.FileTempPath = item.fsItem.Name;

										if (String.IsNullOrWhiteSpace(Settings.CustomDefaultFolder))
										{
											Settings.CustomDefaultFolder = SearchFileDlg.AfterDlg;
										}
										NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));

									}


								}
							});

						}
						break;
					case FileTypes.ftEbook:
						{

							///open action
							if (item.fsItem.Size > Settings.FTPMaxFileSizeBytes)
							{
							}
							else
							{
								// Ebooks up to FTPMaxFileSizeBytes are copied to a temporary file.
								// Unlike the unknown-file branch, the prompt appears even when the
								// temporary path is blank, and answering No deletes the storage
								// copy instead of opening a download dialog.
								DownloadToTemp action = new DownloadToTemp(StaticDB.Provider, StaticDB.MultiProvider, StaticDB.TempProvider, StaticDB.MultiProvider.MultiSourceMode ? item.fsItem.MultiSourceName : "");

								action.DownloadToTemporaryAsync(false, item.fsItem, async (tempFilePath) =>
								{
									StorageFile _file = null;
									if (!String.IsNullOrWhiteSpace(tempFilePath))
									{
										_file = await StaticDB.FileFromVirtualToStorage(tempFilePath);

									}

									CustomMessageBoxResult answer = await MBStatic.ShowMBTranslate("lstRemoteFiles_SelectionChanged2", "Information", "LabelYes", "LabelNo", "その他のアプリケーションでファイルを開きますか？",
										 () =>
										 {
											 if (File.Exists(tempFilePath))
											 {
												 File.Delete(tempFilePath);
											 }
											 if (_file != null)
											 {
												 Task.Factory.StartNew(() => _file.DeleteAsync());
											 }
										 });

									if (answer == CustomMessageBoxResult.LeftButton && _file != null)
									{
										string typeInformation = WPTcpConnections.SMTP.SmtpClient.GetMimeType(_file.Path);

										await Windows.System.Launcher.LaunchFileAsync(_file, new Windows.System.LauncherOptions()
										{
											DisplayApplicationPicker = true
										});

			 						}
									else
									{
										if(_file != null)
										await _file.DeleteAsync();
									}
								});
							}
						}
						break;
					case FileTypes.ftMobi:
						{

							///open action
							if (item.fsItem.Size > Settings.FTPMaxFileSizeBytes)
							{
							}
							else
							{
								// Mobi files follow the ebook flow, but the prompt appears only
								// when the temporary path is not blank, so a failed download ends
								// with no prompt and nothing to delete.
								DownloadToTemp action = new DownloadToTemp(StaticDB.Provider, StaticDB.MultiProvider, StaticDB.TempProvider, StaticDB.MultiProvider.MultiSourceMode ? item.fsItem.MultiSourceName : "");
								action.DownloadToTemporaryAsync(false, item.fsItem, async (tempFilePath) =>
								{
									CustomMessageBoxResult answer = CustomMessageBoxResult.RightButton;
									StorageFile _file = null;
									if (!String.IsNullOrWhiteSpace(tempFilePath))
									{
										_file = await StaticDB.FileFromVirtualToStorage(tempFilePath);
										answer = await MBStatic.ShowMBTranslate("lstRemoteFiles_SelectionChanged2", "Information", "LabelYes", "LabelNo", "その他のアプリケーションでファイルを開きますか？",
											 () =>
											 {
												 if (File.Exists(tempFilePath))
												 {
													 File.Delete(tempFilePath);
												 }
												 if (_file != null)
												 {
													 Task.Factory.StartNew(() => _file.DeleteAsync());
												 }
											 });
									}

									if (answer == CustomMessageBoxResult.LeftButton && _file != null)
									{
										string typeInformation = WPTcpConnections.SMTP.SmtpClient.GetMimeType(_file.Path);

										await Windows.System.Launcher.LaunchFileAsync(_file, new Windows.System.LauncherOptions()
										{
											DisplayApplicationPicker = true
										});

									}
									else
									{
										if (_file != null)
										await _file.DeleteAsync();
									}
								});

							}
						}
						break;
					case FileTypes.ftFLV:
						{
							FileSystemItem itemAct = item.fsItem;
							if (itemAct != null)
							{
								string _source = "";
								// The stream URL is a provider address followed by the current
								// folder and file name. In multi-source mode the address comes
								// from the provider for the item's own source, otherwise from
								// StaticDB.Provider.
								IFileSystemProvider prov = StaticDB.MultiProvider.GetObjectProviderFromSource(item.fsItem.MultiSourceName);
								if (StaticDB.MultiProvider.MultiSourceMode)
								{
									_source = prov.Provider.Address + Utils.CombineHttpUrl(StaticDB.Provider.CurrentFolder, itemAct.Name);
								}
								else
								{
									_source = StaticDB.Provider.Address + Utils.CombineHttpUrl(StaticDB.Provider.CurrentFolder, itemAct.Name);
								}

								// With AskForFFmpeg set, the internal player opens directly and
								// FileTempPathForHUD is emptied. Otherwise Yes hands the URL to
								// another app, and No opens the internal player with the URL as
								// both paths.
								if (Settings.AskForFFmpeg)
								{
									StaticDB.FileTempPath = _source;
									StaticDB.FileTempPathForHUD = "";

									NavigationService.Navigate(new Uri("/InternalVideoFFM.xaml", UriKind.Relative));
								}
								else
								{
									CustomMessageBoxResult answer = await MBStatic.ShowMBTranslate("lstRemoteFiles_SelectionChanged2", "Information", "LabelYes", "LabelNo", "その他のアプリケーションでファイルを開きますか？");

									if (answer == CustomMessageBoxResult.LeftButton)
									{
										await Windows.System.Launcher.LaunchUriAsync(new Uri(_source));
									}
									else
									{
										StaticDB.FileTempPath = _source;
										StaticDB.FileTempPathForHUD = _source;

										NavigationService.Navigate(new Uri("/InternalVideoFFM.xaml", UriKind.Relative));
									}
								}
							}
						}
						break;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Sets FileType from the lowercased text after the last dot: "Clip.MP4" gives "mp4",
		/// "a.tar.gz" gives "gz", and a name with no dot or ending in a dot gives "". Checks run in
		/// order and the first match wins; a name that matches none keeps the FileType the caller
		/// set.
		/// </summary>
		async void getFileType(FileItem fileItem)
		{
			string ext = "";
			int dotPos = fileItem.fsItem.Name.LastIndexOf('.');
			if (dotPos >= 0) ext = fileItem.fsItem.Name.Substring(dotPos + 1).ToLower();

			if (Settings.PictureExtensions.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftImage;
			}
            else if (Settings.VideoExtensions.Contains(ext) && Settings.PlayerTitle && fileItem.hasFields)
            {
                // Titled playback (PlayerTitle with hasFields) is checked before the size limit,
                // so such videos become ftTitledVideo at any size.
                fileItem.FileType = FileTypes.ftTitledVideo;
            }
			else if (Settings.VideoExtensions.Contains(ext)
				&& fileItem.fsItem.FileSize <= Settings.MaxPreviewFileSize)
			{
				// Untitled videos over MaxPreviewFileSize fail this check and fall through. Unless
				// a later list matches, for example VideoExtensionsFFM with FFMEnabled, they keep
				// the caller's FileType.
				fileItem.FileType = FileTypes.ftVideo;
			}
			else if (Settings.TextExtensions.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftText;
			}
			else if (Settings.MusicExtensions.Contains(ext) && Settings.PlayerTitle && fileItem.hasFields)
			{
				// Music follows the same order as video: titled first at any size, then the size
				// limit. Titled music also becomes ftTitledVideo.
				fileItem.FileType = FileTypes.ftTitledVideo;
			}
			else if (Settings.MusicExtensions.Contains(ext) &&
				fileItem.fsItem.FileSize <= Settings.MaxPreviewFileSize)
			{
				fileItem.FileType = FileTypes.ftMusic;
			}
			else if (ext == "pdf")
			{
				// "pdf" is matched literally, not through a Settings list, and only after the
				// media and text checks.
				fileItem.FileType = FileTypes.ftPdf;
			}
			else if (Settings.DocumentExtensions.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftDocs;
			}
			else if (Settings.EbookExtensions.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftEbook;
			}
			else if (Settings.MobiExtensions.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftMobi;
			}
			else if (Settings.RingtoneExtensions.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftRingtone;
			}
			else if (Settings.FFMEnabled && Settings.VideoExtensionsFFM.Contains(ext))
			{
				fileItem.FileType = FileTypes.ftFLV;
			}

		}

		/// <summary>
		/// Resets state before the provider call: _allFiles becomes an empty collection and the
		/// list is detached, so a null result from LoadFilesList leaves the page with no entries.
		/// </summary>
		async Task<List<FileItem>> loadFilesAsync(bool isRefresh)
		{

			startVisualWait();
            _allFiles = new ObservableCollection<FileItem>();
            // Collection is queued on the dispatcher rather than run inline, so it happens after
            // the current UI work has finished.
            Dispatcher.BeginInvoke(
                (System.Action)GC.Collect
            );
            lstFiles.ItemsSource = null;

			List<FileItem> _all = await LoadFilesList(isRefresh);
			stopVisualWait();
			return _all;
		}

		/// <summary>
		/// Runs the same download-then-ask flow as the small-file branch for unknown files and
		/// ringtones in lstFiles_SelectionChangedMedia, for a given item.
		/// </summary>
		async void OpenTempFile(FileItem item)
		{
			try
			{
				DownloadToTemp action = new DownloadToTemp(StaticDB.Provider, StaticDB.MultiProvider, StaticDB.TempProvider, StaticDB.MultiProvider.MultiSourceMode ? item.fsItem.MultiSourceName : "");

				action.DownloadToTemporaryAsync(false, item.fsItem, async (tempFilePath) =>
				{
					CustomMessageBoxResult answer = CustomMessageBoxResult.RightButton;
					StorageFile _file = null;
					if (!String.IsNullOrWhiteSpace(tempFilePath))
					{
						_file = await StaticDB.FileFromVirtualToStorage(tempFilePath);
						answer = await MBStatic.ShowMBTranslate("lstRemoteFiles_SelectionChanged2", "Information", "LabelYes", "LabelNo", "その他のアプリケーションでファイルを開きますか？",
							 () =>
							 {
								 if (File.Exists(tempFilePath))
								 {
									 File.Delete(tempFilePath);
								 }
								 if (_file != null)
								 {
									 Task.Factory.StartNew(() => _file.DeleteAsync());
								 }
							 });
					}

					if (answer == CustomMessageBoxResult.LeftButton && _file != null)
					{
						string typeInformation = WPTcpConnections.SMTP.SmtpClient.GetMimeType(_file.Path);
						await Windows.System.Launcher.LaunchFileAsync(_file, new Windows.System.LauncherOptions()
						{
							DisplayApplicationPicker = true
						});
					}
					else
					{

						// A blank or null temp path, or a declined prompt, leads to
						// DownloadingDialog; ".mht" temp files are first checked for multipart
						// names.
						if (tempFilePath != null && tempFilePath.EndsWith(".mht"))
						{
							IEnumerable<string> files = item.fsItem.Name.Split(new string[] { ".part" }, StringSplitOptions.None);

							if (files.Count() > 1)
							{
								if (files.Last() == "001")
								{
									StaticDB.FileTempPath = StaticDB.Provider.CurrentFolder + "/" + files.First();
									DownloadMultipartMhtAction action1 = new DownloadMultipartMhtAction(StaticDB.Provider, StaticDB.MultiProvider);
									action1.DownloadAndComposeMultipartMht();
									NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));
								}
								else
								{
									MBStatic.ShowMB("Cannot start from this point");

								}
							}
							else
							{
								StaticDB.FileTempPath = item.fsItem.Name;

								if (String.IsNullOrWhiteSpace(Settings.CustomDefaultFolder))
								{
									Settings.CustomDefaultFolder = SearchFileDlg.AfterDlg;
								}
								NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));
							}
						}
						else
						{
							StaticDB.FileTempPath = item.fsItem.Name;

							if (String.IsNullOrWhiteSpace(Settings.CustomDefaultFolder))
							{
								Settings.CustomDefaultFolder = SearchFileDlg.AfterDlg;
							}
							NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));

						}

					}
				});

			}
			catch
			{
			}

		}

		/// <summary>
		/// Downloads an item into Settings.CustomDefaultFolder and offers to open it, reusing
		/// stored copies when possible. Sources are tried in order: a cache entry matched by the
		/// server hash, a stored multipart MHT entry, then a fresh download through
		/// DownloadManager. Multipart names whose last piece is "001" are composed through
		/// DownloadMultipartMhtAction instead.
		/// </summary>
		async Task DownloadAndOpenViaFTP(FileItem item)
		{
			startVisualWait();

			if (String.IsNullOrEmpty(Settings.CustomDefaultFolder))
			{
				// When the folder setting is empty, TempFilesStoragePath is created or opened
				// under the app's local folder and its path is stored, so later calls reuse it.
				Settings.CustomDefaultFolder = (await ApplicationData.Current.LocalFolder.CreateFolderAsync(Settings.TempFilesStoragePath, CreationCollisionOption.OpenIfExists)).Path;
			}

			StorageFolder _mediaFolder = await StorageFolder.GetFolderFromPathAsync(Settings.CustomDefaultFolder);
			IFileSystemProvider prov = StaticDB.MultiProvider.GetObjectProviderFromSource(item.fsItem.MultiSourceName);

			string _fullPathRealValueComposed = PocketFtpServer.Classes.Utils.CombineHttpUrl(StaticDB.Provider.CurrentFolder, Utils.GetHttpFileName(item.fsItem.Name));

			try
			{
				// The hash is requested for the remote path in the current folder; a null hash
				// turns off the cache check below.
				string xHash = await prov.UploadHandler.GetXHash(_fullPathRealValueComposed);
				int partIndex = System.Array.IndexOf(item.fsItem.Name.Split(new char[] { '.' }), "part");

				int _hashOf = -1;
				// partIndex is 0 when "part" is the first dot segment and -1 when absent; both leave
				// _hashOf at -1.
				if (partIndex > 0)
				{
					var nameParts = item.fsItem.Name.Split(new char[] { '.' });
					// The segment before "part" is read as a number: "clip.7.part.mp4" splits into
					// clip, 7, part and mp4, so partIndex is 2 and _hashOf is 7. A non-numeric
					// segment makes Convert.ToInt32 throw, which ends in the CacheDownloadError
					// message.
					_hashOf = Convert.ToInt32(nameParts[partIndex - 1]);
				}


				// A cache hit needs UseCache, a hash from the server, and an entry for the temp
				// path that matches both _hashOf and that hash; the file then opens without
				// downloading.
				if (Settings.UseCache && xHash != null && _cacheProvider.IsEntryInCache(_cacheProvider.PathConvertToTemp(_mediaFolder, item.fsItem.Name), _hashOf, xHash))
				{
					///file was downloaded before
					string _filePath = _cacheProvider.PathConvertToTemp(_mediaFolder, item.fsItem.Name);

					OpenTempFileDownloaded(_filePath, item, _mediaFolder);
				}
				else
				{
					// For a numbered part, a stored MHT temp entry chosen by name and size is
					// opened instead of downloading, and the method returns at once.
					if (partIndex > 0 && _cacheProvider.GetMhtTempEntities(_mediaFolder).Count() > 0)
					{
						var tempEntry = _cacheProvider.GetOrderedMhtTempEntities(_mediaFolder, item.fsItem.Name, item.fsItem.Size);

						if (tempEntry != null)
						{
							StorageFile _downloadedFile = tempEntry.File;

							string _filePath = _cacheProvider.PathConvertToTemp(_mediaFolder, item.fsItem.Name);

							OpenTempFileDownloaded(_filePath, item, _mediaFolder);
							return;
						}
					}

					// After a fresh download, the path that gets opened is LocalFolder joined with
					// _cacheProvider.TempFileName.
					string _tempFilePathToOpen = System.IO.Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, _cacheProvider.TempFileName);

					// The name is split on ".part", as in the other handlers: "a.mht.part001" gives
					// "a.mht" and "001", and a whole file such as "a.mp4" gives one piece.
					IEnumerable<string> files = item.fsItem.Name.Split(new string[] { ".part" }, StringSplitOptions.None);

					if (files.Count() > 1)
					{
						if (files.Last() == "001")
						{
							StaticDB.FileTempPath = StaticDB.Provider.CurrentFolder + "/" + files.First();
							DownloadMultipartMhtAction action1 = new DownloadMultipartMhtAction(StaticDB.Provider, StaticDB.MultiProvider);
							action1.DownloadAndComposeMultipartMht();
							NavigationService.Navigate(new Uri("/DownloadingDialog.xaml", UriKind.Relative));

						}
						else
						{
							MBStatic.ShowMB("Cannot start from this point");

						}
					}
					else
					{
						IFileSystemProvider loc = StaticDB.MultiProvider.GetObjectProviderFromSource(item.fsItem.MultiSourceName);

						// The download URL uses the address of the item source's provider in
						// multi-source mode and StaticDB.Provider's otherwise, followed by the
						// current folder and the HTTP form of the name.
						string _pathToItem = StaticDB.MultiProvider.MultiSourceMode ? loc.Provider.Address + Utils.CombineHttpUrl(StaticDB.Provider.CurrentFolder, Utils.HttpFileName(item.fsItem.Name)) : StaticDB.Provider.Address + Utils.CombineHttpUrl(StaticDB.Provider.CurrentFolder, Utils.HttpFileName(item.fsItem.Name));

						bool _isAbleToCache = false;
						startVisualWait();
						object downloaded = await new DownloadManager(StaticDB.Provider, Settings.CustomDefaultFolder, _cacheProvider, StaticDB.MultiProvider.MultiSourceMode ? item.fsItem.MultiSourceName : "").DownloadAndCheckDownload(new DirectoryItem() { Name = item.fsItem.Name, Path = _pathToItem }, item.fsItem.Size, _isAbleToCache, null);

						// A null result opens nothing; the wait indicator is stopped either way.
						if (downloaded != null)
						{
							StorageFile _downloadedFile = (StorageFile)downloaded;

							OpenTempFileDownloaded(_tempFilePathToOpen, item);
						}

						stopVisualWait();
					}
				}
			}
			catch (Exception ex)
			{
				// Every exception in the block, including hash lookup, cache and download
				// failures, ends here with the CacheDownloadError message.
				MBStatic.ShowMBTranslate("CacheDownloadError", "Error", "LabelYes");
			}
			stopVisualWait();
		}

		/// <summary>
		/// Asks whether to open the downloaded file in another app. Yes launches it with the app
		/// picker, ignoring launch errors. No opens InternalVideoFFM with FileTempPath set to the
		/// local file and FileTempPathForHUD set to the media folder path joined with the item
		/// name. _mediaFolder falls back to CustomDefaultFolder when the caller passes none.
		/// </summary>
		async void OpenTempFileDownloaded(string tempFilePathToOpen, FileItem item, StorageFolder _mediaFolder = null)
		{
			if (_mediaFolder == null)
			{
				_mediaFolder = await StorageFolder.GetFolderFromPathAsync(Settings.CustomDefaultFolder);
			}

			CustomMessageBoxResult _res = await MBStatic.ShowMBTranslate("lstRemoteFiles_SelectionChanged2", "Information", "LabelYes", "LabelNo", "その他のアプリケーションでファイルを開きますか？");

			if (_res == CustomMessageBoxResult.LeftButton)
			{
				try
				{

					string typeInformation = WPTcpConnections.SMTP.SmtpClient.GetMimeType(tempFilePathToOpen);

					StorageFile xFile = await StorageFile.GetFileFromPathAsync(tempFilePathToOpen);
					await Windows.System.Launcher.LaunchFileAsync(xFile, new Windows.System.LauncherOptions()
					{
						DisplayApplicationPicker = true
					});
				}
				catch
				{
				}
			}
			else
			{
				StaticDB.FileTempPath = tempFilePathToOpen;
				StaticDB.FileTempPathForHUD = _mediaFolder.Path + "/" + item.fsItem.Name;

				NavigationService.Navigate(new Uri("/InternalVideoFFM.xaml", UriKind.Relative));
			}

		}
	}
}
