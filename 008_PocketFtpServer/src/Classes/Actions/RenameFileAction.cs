/*
 * Renames one file item: a dialog with a text box asks for the new name, the name is checked while
 * the dialog is closing, a "please wait" box is shown, and Provider.RenameFile does the rename.
 * ShowAskRename resolves its own completion source with the trimmed name, or an empty string when
 * the user backs out, and Execute treats the empty string as cancellation. Dialogs are built on
 * the root frame's dispatcher, while Execute's work runs in a started Task whose async lambda
 * passes its result out through a second completion source. The list and stream overloads of
 * Execute throw NotSupportedException.
 */
using Microsoft.Phone.Controls;
using System;
using WPTcpConnections.FileSystemProviders;
using System.IO;
using PocketFtpServer.Resources;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using WPTcpConnections;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;

namespace PocketFtpServer.Classes.Actions
{
    class RenameFileAction:IFileAction
    {
        private bool _isCanceled = false;
        private bool _isFinished = false;
        

        MyCustomMessageBox _messageBox;
        
        public Dispatcher Dispatcher
            {
                get
                {
                    return App.RootFrame.Dispatcher;
                }
            }
        /// <summary>
        /// Completes only when the dialog is dismissed, after the Dismissing checks have let it
        /// close.
        /// </summary>
        Task<string> ShowAskRename(string fileName)
        {
            TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();
            App.RootFrame.Dispatcher.BeginInvoke(() =>
                {
                    var txt = new System.Windows.Controls.TextBox()
                    {
                        Width = 450,
                        Text = fileName
                    };

                    
                    var customMessageBox = new MyCustomMessageBox()
                     {
                         Content = txt,
                         LeftButtonContent = AppResources.txt_ok,
                         RightButtonContent = AppResources.txt_cancel,
                         IsFullScreen = false,
                         Caption = AppResources.txt_NewName,
                         Title = AppResources.txt_Rename, 
                         DataContext = this
                     };
                    customMessageBox.OnShown += (s1, e1) =>
                    {
                        // Puts the caret at the end of the current name so the user can type on
                        // directly.
                        txt.Select(txt.Text.Length, 0);
                        txt.Focus();
                    };
                    // Setting Cancel keeps the dialog open. An unchanged, blank or
                    // invalid-path-character name is refused silently, while a name with a
                    // separator or a leading "..", e.g. "sub/x" or "..x", also shows the
                    // invalid-name message.
                    customMessageBox.Dismissing += (s1, e1) =>
                    {
                        if (e1.Result == CustomMessageBoxResult.LeftButton)
                        {
                            var newFileName = txt.Text.Trim();
                            if (newFileName == fileName || newFileName == "" || newFileName.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                            {
                                e1.Cancel = true;
                                txt.Focus();
                                return;
                            }
                            if (newFileName.IndexOfAny(new char[] { '\\', '/' }) != -1 || newFileName.StartsWith(".."))
                            {
                                customMessageBox.Message = AppResources.txt_InvalidFileName;
                                e1.Cancel = true;
                                txt.Focus();
                            }
                        }
                    };
                    customMessageBox.Dismissed += (s1, e1) =>
                    {
                        // The empty default is what Execute reads as a cancel, so None and
                        // RightButton both end with "" and set _isCanceled.
                        string enteredName = "";
                        switch (e1.Result)
                        {
                            case CustomMessageBoxResult.LeftButton:
                                enteredName = txt.Text.Trim();
                                break;
                            case CustomMessageBoxResult.None:
                            case CustomMessageBoxResult.RightButton:
                                _isCanceled = true;
                                break;
                        }
                        taskCompletionSource.SetResult(enteredName);
                    };
                    customMessageBox.Show(true);
                });
            return taskCompletionSource.Task;
        }
        private void ShowStatus()
        {
            Dispatcher.BeginInvoke(() =>
            {
                _messageBox = new MyCustomMessageBox
                {
                    IsFullScreen=false,
                    Caption = AppResources.txt_Renaming,
                    Message = AppResources.txt_PleaseWait,
                    DataContext = this
                };
                _messageBox.Show(true);
            });
        }
        public Task<bool> Execute(FileItem file, WPTcpConnections.DataPacket tokenItem = null)
        {
            // Starts false so that the cancel path completes with false.
            bool result = false;
            
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            Task renameTask = new Task(async () =>
            {
                try
                {
                    string newName = await ShowAskRename(file.Name);
                    if (newName != null && newName != "")
                    {
                        // The status box is only created when a rename goes ahead; the dismiss
                        // below is queued after it on the dispatcher, and its null check covers
                        // the cancel path where no box was made.
                        ShowStatus();
                        // Runs synchronously on the task's thread; its boolean return becomes the
                        // task result.
                        result = Provider.RenameFile(file.fsItem, newName);
                    }
                    else
                    {
                        _isCanceled = true;
                    }
                    _isFinished = true;
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_messageBox != null)
                        {
                            _messageBox.Dismiss();
                        }
                    });
                    taskCompletionSource.SetResult(result);
                }
                catch
                {
                    // If the dialog or the rename throws, the result is false and the status box
                    // is closed as above.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_messageBox != null)
                        {
                            _messageBox.Dismiss();
                        }
                    });
                    taskCompletionSource.SetResult(false);
                }
                _isFinished = true;
            });
            renameTask.Start();
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Strips at most one leading backslash and then at most one leading slash, e.g. "\/docs"
        /// gives "docs" but "//docs" gives "/docs".
        /// </summary>
        string clearRoot(string path)
        {
            
            string ret = path;
            if (ret.StartsWith("\\"))
            {
                ret = ret.Remove(0, 1);
            }
            if (ret.StartsWith("/"))
            {
                ret = ret.Remove(0, 1);
            }
            return ret;
        }

        public bool IsCanceled()
        {
            return _isCanceled;
        }


        public Task<bool> Execute(List<FileItem> files)
        {
            throw new NotSupportedException();
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        public BaseFileSystemProvider Provider
        {
            get { return StaticDB.Provider; }
        }


        public Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Has no effect; a rename in progress runs to completion.
        /// </summary>
        public void Abort()
        {
            
        }
    }
}
