/*
 * Event handlers on the main file-browser page that copy selected items to a file clipboard, play
 * music, email a file, save music to the phone's media library, and create or remove shared links.
 * Each handler first runs its guard checks, such as the busy flag, trial status, provider
 * capabilities or settings, and stops with a message when one fails. Handlers that open another
 * page hand data over through StaticDB and navigate via Dispatcher.BeginInvoke. The share and
 * stop-share handlers hold IsBusy while they run and reload the file list in a finally block.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.Classes;
using PocketFtpServer.Resources;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Media.PhoneExtensions;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;


namespace PocketFtpServer
{
	public partial class MainPage : PhoneApplicationPage
	{
	
		private async void OnPasteClick(object sender, RoutedEventArgs routedEventArgs)
		{
			if (TrialHelper._isTrial)
			{
				TrialHelper.ShowTrialDialog();
				return;
			}

			if (!StaticDB.Provider.CanReadFiles)
			{
				await MBStatic.ShowError(AppResources.txt_CopyIsNotSupportedHere);
				return;
			}

			// The clipboard is cleared first, so it ends up holding only the current selection.
			FileClipboard.Clear();

			foreach (var file in _allFiles.Where(x=> x.IsSelected))
			{
				FileClipboard.AddCopy(file);
				// Each copied item is deselected. Afterwards the menu is refreshed and
				// multi-select mode is left.
				file.IsSelected = false;
			}
			UpdateMultiSelMenu();
			IsMultiSelect = false;
			DeselectAll();
		}

		private async void StartMusicPlayer(string path, FileItem fileItem)
		{
			// A folder that was deleted or cannot be read counts as one without music.
			int count = 0;
			// A null path means the item is a folder. A child name is appended to the folder's OS
			// path before it is passed to prepareAndPlayFiles.
			if (path == null)
			{
				try
				{
					count = StaticDB.prepareAndPlayFiles(null, fileItem.fsItem.OSFullPath + @"\aaa");
				}
				catch { }
				if (count == 0)
				{
					await MBStatic.ShowError(AppResources.txt_NoMusicFilesFound);
					return;
				}
				// The folder case navigates without the clearBackStack query parameter, unlike the
				// single-file case below.
				Dispatcher.BeginInvoke(() => NavigationService.Navigate(new Uri("/MusicPlayerForm.xaml", UriKind.Relative)));
				return;
			}

			try
			{
				count = StaticDB.prepareAndPlayFiles(null, path);
			}
			catch { }
			if (count == 0)
			{
				await MBStatic.ShowError(AppResources.txt_NoMusicFilesFound);
				return;
			}

			Dispatcher.BeginInvoke(() => NavigationService.Navigate(new Uri("/MusicPlayerForm.xaml?clearBackStack=1", UriKind.Relative)));
		}

		private async void OnSendClick(FileItem sendFile)
		{
			if (IsBusy)
				return;

			if (Settings.SmtpServer == "")
			{
				await MBStatic.ShowError(AppResources.txt_FillYouEmailSettings);
				return;
			}

			// The trial check runs before the 5 MB confirmation, so trial users never see that
			// prompt for files it would block.
			if (sendFile.Size/1024/1024 > 1 && TrialHelper._isTrial)
			{
				await MBStatic.ShowError(AppResources.txt_smtp_FileIsToBig);
				return;
			}

			if (sendFile.Size/1024/1024 > 5 )
			{
				var result = await MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_smtp_FileIsBiggerThan5Mb, AppResources.txt_yes, AppResources.txt_no);
				if (result != CustomMessageBoxResult.LeftButton)
					return;
			}

			// StaticDB.editItem is how the chosen file reaches the email form.
			StaticDB.editItem = sendFile;
			Dispatcher.BeginInvoke(() => NavigationService.Navigate(new Uri(@"/SendEmailForm.xaml?clearBackStack=1", UriKind.Relative)));
		}

		private async void onSaveMusicClick(FileItem item)
		{
			var answer = await MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_save_trick, AppResources.txt_yes, AppResources.txt_no);
			if (answer != CustomMessageBoxResult.LeftButton)
				return;

			bool res = true;
			string errorMessage = "";
			try
			{
				// Only items from the Windows provider are saved straight into the media library.
				// Items from other providers are handed to DownloadAndStoreAction.
				if (item.fsItem.Owner.TypeID != AllProviders.WindowsProvider)
				{
					await new DownloadAndStoreAction().Execute(item, null);
					return;
				}

				using (var mediaLibrary = new MediaLibrary())
				{
					var song = mediaLibrary.SaveSong(new Uri(item.fsItem.FullPath, UriKind.RelativeOrAbsolute), null, SaveSongOperation.CopyToLibrary);

					// A null song shows no message and is not treated as an error.
					if (song != null)
						await MBStatic.ShowMessage(AppResources.txt_stored, AppResources.txt_information);
				}
			}
			catch (Exception ee)
			{
				res = false;
				errorMessage = ee.Message;
			}

			// Exceptions from either path land here and are shown with their message.
			if (!res)
				await MBStatic.ShowMessage(AppResources.txt_UnableToStoreFile + " " + errorMessage,
				                           AppResources.txt_error);
		}

		/// <summary>
		/// Set just before the email composer opens, after a link was created successfully.
		/// </summary>
		bool _isFromShareUrl = false;
		private async void OnShareLinkClick(FileItem item)
		{
			if (IsBusy)
				return;

			if (item.IsFolder && item.Name == "..")
				return;

			string link = string.Empty;
			bool isShared = false;
			
			IsBusy = true;
			try
			{
				try
				{
					// The running action is kept in _runningAction while it executes.
					_runningAction = new ShareLinkAction();
					isShared = await _runningAction.Execute(item, null);
					// The link is read and the email sent only when sharing succeeded.
					if(isShared)
						link = item.fsItem.SharedLink;
					_runningAction = null;
				}
				catch
				{}
			}
			finally
			{
				IsBusy = false;
				// The list is reloaded whether or not sharing succeeded, so any change in shared
				// state is shown.
				this.LoadFiles(true);
			}

			//send email
			if (isShared && !string.IsNullOrEmpty(link))
			{
				// An email is composed only when sharing succeeded and a non-empty link was
				// returned.
				Dispatcher.BeginInvoke(() =>
				                       	{
											_isFromShareUrl = true;
				                       		new EmailComposeTask
				                       			{
				                       				Body = link,
				                       				Subject = AppResources.txt_SharedLink
				                       			}.Show();
				                       	});
			}
		}

		private async void OnStopShareClick(FileItem item)
		{
			if (IsBusy)
				return;

			// The capability is checked on StaticDB.Provider, but the stop call below goes to the
			// item's own owner provider.
			if (!StaticDB.Provider.CanDeleteSharedLink)
			{
				await MBStatic.ShowError(AppResources.txt_NoRemoveSharedLinkText);
				return;
			}

			var answer = await MBStatic.ShowAskMessage(AppResources.txt_StopSharing, AppResources.txt_StopSharingThisItem, AppResources.txt_yes, AppResources.txt_no);
			if (answer != CustomMessageBoxResult.LeftButton)
				return;

			IsBusy = true;
			try
			{
				// Failures are ignored, and the file list is still reloaded in finally.
				await item.fsItem.Owner.StopShareItem(item.fsItem);
			}
			catch
			{}
			finally
			{
				IsBusy = false;
				this.LoadFiles(true);
			}
		}
	}
}
