/*
 * Copies a file from its provider into the app's temporary isolated-storage folder and then hands
 * that copy to the phone's media library as a song. It shows a progress box with an abort button
 * while it copies. Execute starts a worker that reads the source in chunks and sends percentages
 * to the progress bar through the UI dispatcher. The box's Dismissed handler and the read loop
 * share one cancellation source. Only a copy that reaches end of stream goes on to the library
 * save and its result message on the UI thread. Callers must await the returned completion task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Media.PhoneExtensions;
using PocketFtpServer.Resources;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using MediaLibrary = Microsoft.Xna.Framework.Media.MediaLibrary;

namespace PocketFtpServer.Classes.Actions
{
  public class DownloadAndStoreAction : IFileAction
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
    /// <summary>
    /// Cancelled by the box's Dismissed handler and checked at the top of each pass, so an abort
    /// takes effect at the next chunk boundary.
    /// </summary>
    private readonly CancellationTokenSource _cancelDownload = new CancellationTokenSource();

    public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
    {

      TaskCompletionSource<bool> downloadCompl = new TaskCompletionSource<bool>();

      // The async lambda is passed to a plain Task, so downloadTask completes at its first await;
      // callers must wait on the returned downloadCompl.Task instead.
      downloadTask = new System.Threading.Tasks.Task(async () =>
      {
        // The box is built on the UI thread while the worker goes on, so _messageBox and _pgBar
        // are set only from inside this queued call.
        Dispatcher.BeginInvoke(() =>
        {
          generateUi();
        });

        try
        {
          // A null stream skips storing altogether, and the task still completes with true.
          Stream fs = await file.fsItem.Owner.OpenRead(file.fsItem);

          if (fs != null)
          {
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
              // Isolated storage paths are joined with backslashes here and then converted to
              // forward slashes before every storage call.
              if (!isoStore.DirectoryExists(StaticDB.tmpFolderName.Replace('\\', '/')))
              {
                isoStore.CreateDirectory(StaticDB.tmpFolderName.Replace('\\', '/'));
              }

              // FileMode.Create replaces any earlier temporary copy that has the same name.
              using (var wstream = isoStore.OpenFile((StaticDB.tmpFolderName + @"\" + file.Name).Replace('\\', '/'), FileMode.Create))
              {
                byte[] buffer = new byte[4098];

                try
                {
                  bool isOk = false;
                  while (true)
                  {
                    if (_cancelDownload.IsCancellationRequested)
                    {
                      break;
                    }


                    var bytesRead = fs.Read(buffer, 0, buffer.Length);

                    // A size of zero skips reporting. For example, with Size 10000 and 4098 bytes
                    // already written, 4098/10000*100 gives 40.98, which is truncated to 40.
                    if (file.Size > 0)
                      Report((int)Math.Truncate((decimal)wstream.Position / file.Size * 100));

                    // Progress is reported before this end check, so the last report uses the full
                    // written length.
                    if (bytesRead == 0)
                    {
                      isOk = true;
                      break;
                    }



                    wstream.Write(buffer, 0, bytesRead);
                  }

                  try
                  {
                    // A failure while closing is ignored, so a file that was read completely still
                    // goes on to be saved.
                    fs.Close();
                  }
                  catch
                  {

                  }

                  if (isOk)
                  {
                    MBStatic.IsFileFromMe = true;

                    Dispatcher.BeginInvoke(async () =>
                    {

                      using (MediaLibrary library = new MediaLibrary())
                      {

                        // A file the library refuses (not a song) throws; it is told as a file not stored.
                        Song song = null;
                        try
                        {
                          // The relative URI names the same temporary file that was just written.
                          // The worker does not wait for this queued save.
                          song = Microsoft.Xna.Framework.Media.PhoneExtensions.MediaLibraryExtensions.SaveSong(library,
         new Uri(StaticDB.tmpFolderName + @"\" + file.Name, UriKind.RelativeOrAbsolute), null, SaveSongOperation.CopyToLibrary);
                        }
                        catch { }

                        if (song != null)
                        {
                          await MBStatic.ShowMessage(AppResources.txt_stored, AppResources.txt_information, false);
                        }
                        else
                        {
                          await MBStatic.ShowMessage(AppResources.txt_UnableToStoreFile, AppResources.txt_error, false);
                        }
                      }

                    });
                  }



                }

                catch (Exception ex)
                {
                  Dispatcher.BeginInvoke(async () =>
                  {
                    await MBStatic.ShowMessage(AppResources.txt_UnableToStoreFile + " " + ex.Message, AppResources.txt_error, false);
                  });
                }
              }
            }
          }

          // This is reached after a cancel or after an error caught above, not only after success.
          // Only an exception thrown while opening the source or the temporary file yields false.
          downloadCompl.SetResult(true);

          Dispatcher.BeginInvoke(() =>
          {
            _messageBox.Dismiss();
          });
        }
        catch (Exception ex)
        {
          // A source or temporary file that cannot be opened: the box closes, the error is told
          // and the result is false.
          downloadCompl.SetResult(false);
          Dispatcher.BeginInvoke(async () =>
          {
            _messageBox.Dismiss();
            await MBStatic.ShowMessage(AppResources.txt_UnableToStoreFile + " " + ex.Message, AppResources.txt_error, false);
          });
        }
        finally
        {

          // Set however the worker ended, even though the library save may still be queued on the
          // UI thread.
          _isFinished = true;
        }
      });
      downloadTask.Start();

      return downloadCompl.Task;
    }

    public void Report(int value)
    {
      // Called from the worker thread, so the bar update has to be posted to the dispatcher.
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

      // A dismissal with no result cancels just as the Abort button does. The right button leaves
      // the download running.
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
