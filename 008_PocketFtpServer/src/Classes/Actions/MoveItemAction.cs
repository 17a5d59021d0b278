/*
 * Moves a list of file items through the shared file system provider once the user confirms. A
 * background task awaits a yes/no prompt. On the left-button answer it shows a progress box on the
 * root frame's dispatcher, moves each item in list order, reports true and closes the box. A
 * refusal or any failing move reports false, and _isFinished is set on every path that follows the
 * prompt.
 */
using System;
using System.Collections.Generic;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using System.Windows.Threading;
using System.Windows;
using PocketFtpServer.Resources;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using PocketFtpServer.Helper;
using PocketFtpServer.Classes;

namespace PocketFtpServer.Classes.Actions
{
    public class MoveItemAction : IFileAction
    {
        private bool _isCanceled;
        private bool _isFinished;
        /// <summary>
        /// Holds the most recently started move task.
        /// </summary>
        private Task moveTask;
        private MyCustomMessageBox _messageBox;

        public Dispatcher Dispatcher
        {
            get
            {
                return App.RootFrame.Dispatcher;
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
            throw new NotImplementedException();
        }
        /// <summary>
        /// The box has a title but no buttons, and its Dismissed handler acts on no result, so the
        /// user cannot stop a running move from it.
        /// </summary>
        void generateUi()
        {
            _messageBox = new MyCustomMessageBox()
            {
                IsFullScreen = false,
                Title = AppResources.txt_Moving,
                Message = "",
                DataContext = this
            };

            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.None:


                        break;
                    case CustomMessageBoxResult.LeftButton:
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                }
            };
            _messageBox.Show(false);
        }
        public Task<bool> Execute(List<FileItem> files)
        {
            var moveCompl = new TaskCompletionSource<bool>();

            // As an async void Action, this Task finishes at the await; moveCompl carries the
            // result instead.
            moveTask = new Task(async () =>
            {
                // Only the LeftButton result goes on to move items; any other result, None
                // included, completes with false.
                var result = await MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_MoveItemsHere, AppResources.txt_yes, AppResources.txt_no, true);
                try
                {
                    if (result == CustomMessageBoxResult.LeftButton)
                    {
                        // The box is built on the UI thread while the moves run on this worker
                        // thread. The Dismiss calls below are queued after this call, so they find
                        // _messageBox already set.
                        Dispatcher.BeginInvoke(new Action(() => generateUi()));
                        foreach (var fileItem in files)
                        {
                            // A throwing move skips the remaining items and ends the move with
                            // false.
                            Provider.MoveItem(fileItem.fsItem, fileItem.Name);
                        }

                        // Set before the dismiss is queued, so the caller may resume while the box
                        // is still showing.
                        moveCompl.SetResult(true);

                        Dispatcher.BeginInvoke(() => _messageBox.Dismiss()); // after load is completed just dismiss the message box (dismiss without completing the message box!)

                    }
                    else
                    {
                        moveCompl.SetResult(false);
                    }
                }
                catch
                {
                    // Items moved before the failure stay moved; the result does not say how many
                    // succeeded.
                    moveCompl.SetResult(false);
                    Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                }
                finally
                {
                    // Set on success, refusal and failure alike, so IsFinished only tells that the
                    // task has ended.
                    _isFinished = true;
                }


            });

            moveTask.Start();
            return moveCompl.Task;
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
