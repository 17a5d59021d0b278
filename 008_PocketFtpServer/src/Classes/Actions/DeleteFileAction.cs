/*
 * Deletes file items through the file-system provider after asking the user to confirm, for either
 * one item or a list, and reports the outcome as a Task<bool> completed by a TaskCompletionSource
 * from inside a started Task. The single-item path asks a folder- or file-specific question and
 * deletes through Provider. The list path can skip the question and deletes through each item's
 * own Owner. It also shows an abortable status box, and dismissing that box or calling Abort
 * cancels the shared _cancelDelete source, which the loop checks before each item. _isCanceled and
 * _isFinished are set as the work runs so callers can poll IsCanceled and IsFinished. All UI work
 * is posted to the root frame's Dispatcher.
 */
using Microsoft.Phone.Controls;
using System;
using WPTcpConnections.FileSystemProviders;
using System.IO;
using PocketFtpServer.Resources;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using WPTcpConnections;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;
using System.Windows.Controls;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PocketFtpServer.Classes.Actions
{
    public class DeleteFileAction:IFileAction
    {
        /// <summary>
        /// Polled by callers through IsCanceled and IsFinished; both stay true once set, since
        /// nothing resets them.
        /// </summary>
        private bool _isCanceled = false;
        private bool _isFinished = false;
        private MyCustomMessageBox _messageBox;
        /// <summary>
        /// Shared by Abort, the status box and the list loop; it is never recreated, so after one
        /// cancellation every later list delete on this instance stops before its first item.
        /// </summary>
        private CancellationTokenSource _cancelDelete=new CancellationTokenSource();

        /// <summary>
        /// Read only by the list overload of Execute; the single-item overload always asks.
        /// </summary>
        public bool DoNotAskForConfirmation = false;
        
        public Dispatcher Dispatcher
            {
                get
                {
                    return App.RootFrame.Dispatcher;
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
        public Task<bool> Execute(FileItem file, WPTcpConnections.DataPacket tokenItem = null)
        {
            string question = "";
            if (file.IsFolder)
            {
                question= AppResources.txt_ays_DeleteFolder;
            }
            else
            {
                question = AppResources.txt_ays_DeleteFile;
            }
            // The result comes through the completion source because the async lambda inside new
            // Task finishes at its first await, so awaiting deleteTask would not wait for the dialog
            // or the delete.
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            Task deleteTask = new Task(async () =>
                {
                    // The left button carries the "yes" text, so only that answer leads to the
                    // delete.
                    if (await MBStatic.ShowAskMessage(AppResources.txt_confirmation, question, AppResources.txt_yes, AppResources.txt_no, false) == CustomMessageBoxResult.LeftButton)
                    {
                        try
                        {
                            await Provider.DeleteFileItem(file.fsItem);
                            taskCompletionSource.SetResult(true);
                        }
                        catch
                        {
                            _isFinished = true;
                            taskCompletionSource.SetResult(false);
                        }
                        finally
                        {
                            _isFinished = true;
                        }
                    }
                    else
                    {
                        // Declining marks the action cancelled, but on this path _isFinished is
                        // left unchanged.
                        _isCanceled = true;
                        taskCompletionSource.SetResult(false);
                    }
                });
            deleteTask.Start();
            return taskCompletionSource.Task;
        }
        private void ShowStatus()
        {
            // The box is built on the UI thread, so _messageBox is assigned later; the list loop's
            // own BeginInvoke calls are queued after this one on the same dispatcher, so they find
            // it set.
            Dispatcher.BeginInvoke(() =>
            {
                _messageBox = new MyCustomMessageBox
                {
                    IsFullScreen=false,
                    Caption = AppResources.txt_Deleting,
                    LeftButtonContent = AppResources.txt_Abort,     
                    DataContext = this
                };
                _messageBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        // Pressing Abort (the left button) or closing the box without a button
                        // both cancel the remaining deletes; no right button content is set.
                        case CustomMessageBoxResult.LeftButton:                            
                        case CustomMessageBoxResult.None:                            
                            _cancelDelete.Cancel();
                            break;
                        case CustomMessageBoxResult.RightButton:                            
                            break;
                    }

                };
                _messageBox.Show(false);
            });
        }
        public Task<bool> Execute(List<FileItem> files)
        {
            TaskCompletionSource<bool> delAct = new TaskCompletionSource<bool>();
            Task deleteTask = new Task(async () =>
                {
                    // The || short-circuits, so when DoNotAskForConfirmation is true no dialog is
                    // shown.
                    if (DoNotAskForConfirmation || await MBStatic.ShowAskMessage(AppResources.txt_confirmation, AppResources.txt_DeleteFileAndFolders, AppResources.txt_yes, AppResources.txt_no, true) == CustomMessageBoxResult.LeftButton)
                    {
                        ShowStatus();
                        foreach (var item in files)
                        {                            
                            // A failing item is skipped and the loop moves on; the overall result
                            // stays true even if every delete failed.
                            try
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    _messageBox.Message = item.Name;
                                });
                                // Checked before each delete, so an item already being deleted
                                // finishes and only the rest are skipped, e.g. aborting during
                                // item 2 of 5 leaves items 3 to 5.
                                if (_cancelDelete.IsCancellationRequested) break;
                                await item.fsItem.Owner.DeleteFileItem(item.fsItem);
                            }
                            catch
                            {                                
                            }
                        }
                        Dispatcher.BeginInvoke(() =>
                        {
                            _messageBox.Dismiss();
                        });
                        // Completes with true after the loop, also when it stopped early through
                        // cancellation.
                        delAct.SetResult(true);
                    }
                    else
                    {
                        _isCanceled = true;
                        delAct.SetResult(false);
                    }
                    _isFinished = true;
                }, _cancelDelete.Token);
            deleteTask.Start();
            return delAct.Task;
        } 
        /// <summary>
        /// Deletes a list with no dialogs, no status box and no cancellation, ignoring errors per
        /// item, and does not touch the instance flags.
        /// </summary>
        public static Task<bool> DeleteAllFiles(List<FileItem> files)
        {
            TaskCompletionSource<bool> delAct = new TaskCompletionSource<bool>();
            Task deleteTask = new Task(() =>
            {
                foreach (var item in files)
                {
                    try 
                        {
                            StaticDB.Provider.DeleteFileItem(item.fsItem);
                        }
                    catch
                    {
                    }
                }
                delAct.SetResult(true);
            });
            deleteTask.Start();
            return delAct.Task;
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
        /// Takes effect at the loop's next check, the same as pressing Abort in the status box.
        /// </summary>
        public void Abort()
        {
            _cancelDelete.Cancel();
        }
    }
}
