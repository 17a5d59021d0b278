/*
 * Copies one remote file into a temporary folder in the app's isolated storage while a dialog with
 * a progress bar and an abort button is shown, then hands the copy to the system launcher so it
 * can be opened. Execute runs the copy on a background task and returns a separate task that
 * yields true once the copy steps finish and false if opening the source or the temporary file
 * throws. All UI work, such as building the dialog, moving the bar, dismissing the dialog and
 * launching, is queued on the root frame's dispatcher. The dialog's abort button cancels a token
 * that the copy loop checks before each read.
 */
using System;
using System.Collections.Generic;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using PocketFtpServer.Resources;
using Microsoft.Phone.Controls;
using System.Threading;
using System.Windows;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Controls;
using System.Threading.Tasks;
 

namespace PocketFtpServer.Classes.Actions
{
    public class DownloadAndOpenAction : IFileAction
    {

        public System.Windows.Threading.Dispatcher Dispatcher { get { return App.RootFrame.Dispatcher; } }

        public BaseFileSystemProvider Provider { get { return StaticDB.Provider; } }

        public bool IsCanceled() { return _isCanceled; }

        public bool IsFinished() { return _isFinished; }

        /// <summary>
        /// Cancelled only by the dialog's left button; the loop polls it between chunks, so an
        /// abort stops at a chunk boundary and leaves the partial copy unopened.
        /// </summary>
        private CancellationTokenSource _cancelDownload = new CancellationTokenSource();
        private bool _isCanceled = false;
        private bool _isFinished = false;

        private Task downloadTask;

        private MyCustomMessageBox _messageBox;
        private ProgressBar _pgBar;

        /// <summary>
        /// Returns at once; the returned task is completed by the SetResult calls inside the
        /// background body. It also yields true when no source stream was returned or the copy was
        /// aborted, since those paths reach SetResult(true) too.
        /// </summary>
        public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            var downloadCompl = new TaskCompletionSource<bool>();

            downloadTask = new Task(async () =>
            {
                try
                {
                    // Queued rather than run here, so _pgBar and _messageBox exist only after the
                    // UI thread runs generateUi; later Report and Dismiss calls go through the
                    // same dispatcher queue and therefore run after it.
                    Dispatcher.BeginInvoke(new Action(generateUi));
                    Stream readStream = null;
                    IsolatedStorageFile isoStorFile = null;
                    Stream outStream = null;

                    readStream = await file.fsItem.Owner.OpenRead(file.fsItem);

                    if (readStream != null)
                    {
                        isoStorFile = IsolatedStorageFile.GetUserStoreForApplication();
                        try
                        {
                            // Isolated storage paths use forward slashes, so the
                            // backslash-separated folder name is converted here and when opening
                            // the file.
                            if (!isoStorFile.DirectoryExists(StaticDB.tmpFolderName.Replace('\\', '/')))
                                isoStorFile.CreateDirectory(StaticDB.tmpFolderName.Replace('\\', '/'));
                            // FileMode.Create overwrites an earlier copy with the same name.
                            outStream = isoStorFile.OpenFile((StaticDB.tmpFolderName + "\\" + file.Name).Replace('\\', '/'), FileMode.Create);

                            try
                            {
                                int read;

                                byte[] buffer = new byte[4098];

                                try
                                {
                                    bool completed = false;

                                    while (true)
                                    {
                                        if (_cancelDownload.IsCancellationRequested)
                                            break;

                                        read = readStream.Read(buffer, 0, buffer.Length);

                                        // Progress uses bytes written before this chunk, computed
                                        // in decimal to avoid integer division: 10,000 written of
                                        // a 40,000-byte file gives 10000 / 40000 * 100 = 25. A
                                        // size of 0 skips reporting, which avoids dividing by
                                        // zero.
                                        if (file.Size > 0)
                                            Report((int)Math.Truncate((decimal)outStream.Position / file.Size * 100));


                                        // A zero-byte read means end of stream, and only this exit
                                        // sets completed, so an aborted copy is never launched.
                                        if (read == 0)
                                        {
                                            completed = true;
                                            break;
                                        }
                                        outStream.Write(buffer, 0, read);
                                    }

                                    try
                                    {
                                        readStream.Close();
                                    }
                                    catch { }

                                    if (completed)
                                    {
                                        MBStatic.IsFileFromMe = true;

                                        // The file is looked up again through the Windows.Storage
                                        // local folder, which is the same app storage the
                                        // isolated-storage copy was written to. The launch itself
                                        // runs on the UI thread.
                                        Windows.Storage.StorageFile sf = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFileAsync(StaticDB.tmpFolderName + "\\" + file.Name);
                                        this.Dispatcher.BeginInvoke(async () => { await Windows.System.Launcher.LaunchFileAsync(sf); });
                                    }
                                }
                                catch (Exception) { }
                            }
                            finally
                            {
                                if (outStream != null)
                                    outStream.Dispose();
                            }
                        }
                        finally
                        {
                            if (isoStorFile != null)
                                isoStorFile.Dispose();
                        }
                    }

                    downloadCompl.SetResult(true);

                    Dispatcher.BeginInvoke(() => _messageBox.Dismiss()); 
                }
                catch
                {
                    // A source or temporary file that cannot be opened ends the copy with false.
                    downloadCompl.SetResult(false);
                    Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                }
                finally
                {
                    // Marked finished on every exit, including after an error.
                    _isFinished = true;
                }

            }
            );

            downloadTask.Start();


            return downloadCompl.Task;

        }


        /// <summary>
        /// Callable from the copy thread; the bar is only touched on the dispatcher.
        /// </summary>
        public void Report(int value)
        {
            this.Dispatcher.BeginInvoke(new Action(() => { _pgBar.Value = value; }));
        }

        private void generateUi()
        {
            _pgBar = new ProgressBar();
            _pgBar.Margin = new Thickness(0, 15, 0, 0);

            _messageBox = new MyCustomMessageBox()
            {
                Content = _pgBar,
                LeftButtonContent = AppResources.txt_Abort,
                IsFullScreen = false,
                Title = AppResources.txt_Downloading,
                Message = "",
                DataContext = this
            };

            // Only the left (abort) button acts; closing through Dismiss() after the copy leaves
            // the token untouched.
            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.RightButton:
                        break;

                    case CustomMessageBoxResult.LeftButton:
                        _cancelDownload.Cancel();
                        break;

                    case CustomMessageBoxResult.None:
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
