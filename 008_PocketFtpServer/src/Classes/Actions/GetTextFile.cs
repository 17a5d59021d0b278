/*
 * Loads the text of the file item held in StaticDB.editItem into the caller's DataPacket, reading
 * it line by line on a background task while a progress box shows on the UI dispatcher. Closing
 * that box, or pressing its Abort button, cancels the shared token source, which the read loop
 * checks before each line. The caller learns the outcome only through the returned task: true once
 * the end of the stream is reached, false after a cancel or any failure.
 */
using System;
using System.Collections.Generic;
using PocketFtpServer.Classes;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using System.Windows.Threading;
using System.Windows.Controls;
using PocketFtpServer.Resources;
using System.Windows;
using Microsoft.Phone.Controls;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace PocketFtpServer.Classes.Actions
{
    public class GetTextFile : IFileAction
    {
        /// <summary>
        /// Cancelled from the box's Dismissed handler on the UI thread and polled by the read loop
        /// on the worker thread.
        /// </summary>
        private CancellationTokenSource _cancelLoad = new CancellationTokenSource();
        private bool _isCanceled;
        private bool _isFinished;
        private MyCustomMessageBox _messageBox;
        private ProgressBar _pgBar;
        public Dispatcher Dispatcher
        {
            get
            {
                return Deployment.Current.Dispatcher;
            }
        }

        public BaseFileSystemProvider Provider
        {
            get
            {
                return StaticDB.Provider;
            }
        }

        public bool IsCanceled()
        {
            return _isCanceled;
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            var loadCompl = new TaskCompletionSource<bool>();

            // The async lambda makes this an async void Action, so the Task finishes at its first
            // await; callers get the outcome only through loadCompl, which is set on every path.
            Task loadTask = new Task(async () =>
            {
                // Queued rather than run directly, so _pgBar and _messageBox are assigned on the
                // UI thread; the later BeginInvoke calls that touch them are queued behind this
                // one on the same dispatcher.
                Dispatcher.BeginInvoke(new Action(() => generateUi()));// this will show the progress bar

                try
                {
                    bool isLoaded = false;
                    using (StreamReader sr = new StreamReader(await StaticDB.editItem.fsItem.Owner.OpenRead(StaticDB.editItem.fsItem)))
                    {
                        string line = "";
                        while (true)
                        {
                            if (_cancelLoad.IsCancellationRequested)
                            {
                                isLoaded = false;
                                break;
                            }
                            // A read failure ends the load (the catch below closes the box and
                            // reports false) unless it came from a cancel.
                            try
                            {
                                line = sr.ReadLine();
                            }
                            catch
                            {
                                if (_cancelLoad.IsCancellationRequested)
                                {
                                    isLoaded = false;
                                    break;
                                }
                                throw;
                            }

                            // Position belongs to the underlying stream, which the reader fills in
                            // buffer-sized chunks, so the value moves in steps: with 4096 of 16384
                            // bytes buffered it is 25. An empty stream gives 0/0, which is NaN.
                            var percentage = (double)sr.BaseStream.Position / sr.BaseStream.Length * 100;
                            Dispatcher.BeginInvoke(() => { _pgBar.Value = percentage; });


                            // ReadLine returns null only at end of stream, the one path that
                            // reports success.
                            if (line == null)
                            {
                                Dispatcher.BeginInvoke(() => _messageBox.Dismiss()); // after load is completed just dismiss the message box (dismiss without completing the message box!)
                                isLoaded = true;
                                break;
                            }
                            // AppendLine ends each line with Environment.NewLine, whatever line
                            // ending the file used.
                            tokenItem.StringBuilderData.AppendLine(line);

                        }


                    }

                    // Set after the using block, so the reader and its stream are disposed before
                    // the caller resumes.
                    loadCompl.SetResult(isLoaded);
                }
                catch
                {
                    // Reached when opening the file fails or a read error is rethrown while no
                    // cancel is pending.
                    Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                    loadCompl.SetResult(false);
                }

                GC.Collect();
            }, _cancelLoad.Token);
            loadTask.Start();
            return loadCompl.Task;
        }

        public Task<bool> Execute(List<FileItem> files)
        {
            throw new System.NotImplementedException();
        }

        public Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
        {
            throw new System.NotImplementedException();
        }

        public void Abort()
        {

        }

        /// <summary>
        /// Must run on the UI thread. It builds the progress box, with a bar updated from the read
        /// loop and only a left Abort button.
        /// </summary>
        void generateUi()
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

            // A dismissal with no button (None) and the Abort button both cancel the load; the
            // right button has no effect.
            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.None:
                        _cancelLoad.Cancel();
                        break;
                    case CustomMessageBoxResult.LeftButton:
                        _cancelLoad.Cancel();

                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                }
            };
            _messageBox.Show(false);
        }
    }
}
