/*
 * Copies a provider file into the app's temporary isolated-storage folder while showing a progress
 * box with an abort button. The returned task tells whether the copy reached end of stream.
 * DownloadToTemporaryAsync wraps Execute: it can reuse an earlier copy found through the temporary
 * provider given to the constructor, and then passes the resulting path, or null, to a callback.
 * Execute's worker reads asynchronously with the token that the box's Dismissed handler cancels,
 * so an abort can break into a read that is still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes.Actions
{
	public class DownloadToTemp : IFileAction
	{
		bool _isCanceled = false;
		bool _isFinished = false;
		System.Threading.Tasks.Task downloadTask;
		MyCustomMessageBox _messageBox;
		System.Windows.Controls.ProgressBar _pgBar;
		public System.Windows.Threading.Dispatcher Dispatcher
		{
			get { return App.RootFrame.Dispatcher; }
		}
		public BaseFileSystemProvider Provider
		{
			get { return StaticDB.Provider; }
		}

		public bool IsCanceled()
		{
			return _isCanceled;
		}

		public bool IsFinished()
		{
			return _isFinished;
		}
		private readonly CancellationTokenSource _cancelDownload = new CancellationTokenSource();

		/// <summary>
		/// Set only by the four-argument constructor. After the parameterless one it stays null, so
		/// DownloadToTemporaryAsync needs the other constructor.
		/// </summary>
		BaseFileSystemProvider _tempProvider;

		public DownloadToTemp()
		{
		}

		/// <summary>
		/// The item is read from its own provider (the pooled source it names), as Execute reads it; the
		/// temporary provider must be the one over StaticDB.tmpFolderName, where Execute writes.
		/// </summary>
		public DownloadToTemp(BaseFileSystemProvider provider, WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider multiProvider, BaseFileSystemProvider tempProvider, string sourceName)
		{
			_tempProvider = tempProvider;
		}

		/// <summary>
		/// Downloads the item as Execute does (unless useCached and a copy is already there), then calls
		/// done with the path of the temporary file, or with null when the download failed.
		/// </summary>
		public async Task DownloadToTemporaryAsync(bool useCached, FileSystemItem item, Func<string, Task> done)
		{
			// When useCached is false, temp starts as null, so the file is always downloaded
			// again.
			FileSystemItem temp = useCached ? _tempProvider.GetFile(item.Name) : null;
			// The && stops Execute from running when a cached copy was found.
			if (temp == null && await Execute(new FileItem { fsItem = item }))
			{
				// The copy is looked up by the item's name, which is the name Execute gave the
				// temporary file.
				temp = _tempProvider.GetFile(item.Name);
			}
			// A failed or cancelled download gives no copy, so the callback receives null.
			await done(temp != null ? temp.OSFullPath : null);
		}

		public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
		{

			TaskCompletionSource<bool> downloadCompl = new TaskCompletionSource<bool>();

			// The async lambda is passed to a plain Task, which completes at its first await, so
			// callers rely on downloadCompl.Task instead.
			downloadTask = new System.Threading.Tasks.Task(async () =>
			{
				Dispatcher.BeginInvoke(() =>
				{
					generateUi();
				});

				bool isOk = false;
				Stream fs = null;

				try
				{
					fs = await file.fsItem.Owner.OpenRead(file.fsItem);

					if (fs != null)
					{
						using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
						{
							// Isolated storage paths are joined with backslashes and then
							// converted to forward slashes.
							if (!isoStore.DirectoryExists(StaticDB.tmpFolderName.Replace('\\', '/')))
							{
								isoStore.CreateDirectory(StaticDB.tmpFolderName.Replace('\\', '/'));
							}

							using (
								var wstream = isoStore.OpenFile((StaticDB.tmpFolderName + @"\" + file.Name).Replace('\\', '/'), System.IO.FileMode.Create)
								)
							{
								byte[] buffer = new byte[4098];

								try
								{
									
									while (true)
									{
										if (_cancelDownload.IsCancellationRequested)
										{
											break;
										}


										// A cancel that arrives during a pending read throws
										// instead of reaching the check above. The empty catch
										// below absorbs it and leaves isOk false.
										var bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length, _cancelDownload.Token);

										// For example, with Size 8196 and 4098 bytes written, the
										// report is 50. A size of zero sends no reports.
										if (file.Size > 0)
											Report((int)Math.Truncate((decimal)wstream.Position / file.Size * 100));

										if (bytesRead == 0)
										{
											isOk = true;
											break;
										}



										wstream.Write(buffer, 0, bytesRead);
									}

								}
								catch
								{

								}
							}
						}
					}

					// The result is true only when end of stream was reached. A cancel, a read or
					// write error, or a null stream gives false.
					downloadCompl.SetResult(isOk);

					Dispatcher.BeginInvoke(() =>
					{
						_messageBox.Dismiss();
					});
				}
				catch
				{
					// A source or temporary file that cannot be opened ends the download with false.
					downloadCompl.SetResult(false);
					Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
				}
				finally
				{

					// The source is closed however the download ended.
					if (fs != null)
						fs.Dispose();
					_isFinished = true;
				}
			});
			downloadTask.Start();

			return downloadCompl.Task;
		}

		public void Report(int value)
		{
			// Bar updates come from the worker thread, so they are posted to the UI thread.
			Dispatcher.BeginInvoke(() =>
			{
				_pgBar.Value = value;
			});
		}


		void generateUi()
		{
			_pgBar = new System.Windows.Controls.ProgressBar();
			_pgBar.Margin = new System.Windows.Thickness(0, 15, 0, 0);
			_messageBox = new MyCustomMessageBox()
			{
				Content = _pgBar,
				LeftButtonContent = AppResources.txt_Abort,
				IsFullScreen = false,
				Title = AppResources.txt_Downloading,
				Message = "",
				DataContext = this,
			};

			// A dismissal with no result cancels just as Abort does, which stops the pending read
			// through the token.
			_messageBox.Dismissed += (s1, e1) =>
				{
					switch (e1.Result)
					{
						case CustomMessageBoxResult.RightButton:

							break;
						case CustomMessageBoxResult.None:
						case CustomMessageBoxResult.LeftButton:
							_cancelDownload.Cancel();
							break;
						default:
							break;
					}

				};
			_messageBox.Show(false);
		}

		public Task<bool> Execute(List<FileItem> files)
		{
			throw new NotImplementedException();
		}

		public Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
		{
			throw new NotImplementedException();
		}

		public void Abort()
		{

		}
	}
}
