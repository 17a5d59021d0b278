/*
 * Shows a wait box through the UI dispatcher, copies every given item on a pool thread, and
 * completes a TaskCompletionSource with the combined result. Only the list overload works; the
 * other overloads throw NotSupportedException. IsFinished turns true once the copy loop ends,
 * whatever its outcome.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes.Actions
{
    /// <summary>
    /// Copies the clipboard's items inside one provider into its current folder with the provider's own copy,
    /// under a status box; the result is false when an item was not copied.
    /// </summary>
    public class CopyItemAction : IFileAction
    {
        bool _isCanceled = false;
        bool _isFinished = false;
        MyCustomMessageBox _messageBox;

        public Dispatcher Dispatcher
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

        public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            throw new NotSupportedException();
        }

        public Task<bool> Execute(List<FileItem> files)
        {
            var copyCompl = new TaskCompletionSource<bool>();
            // Show is queued on the dispatcher, and the Dismiss queued later waits behind it in
            // the same queue, so the box is shown before it is dismissed.
            Dispatcher.BeginInvoke(() =>
            {
                _messageBox = new MyCustomMessageBox()
                {
                    IsFullScreen = false,
                    Title = AppResources.txt_Saving,
                    Message = AppResources.txt_PleaseWait,
                    DataContext = this
                };
                _messageBox.Show(false);
            });
            Task.Run(() =>
            {
                bool result = true;
                try
                {
                    // The target is the current folder of the storage the page shows, from its root.
                    string folder = "\\" + (Provider as WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider).CurrentProvider.CurrentFolder;
                    // &= still calls CopyItem for every item, so with three items where the second
                    // fails the result is false but the third is still copied; an exception
                    // instead ends the loop at once.
                    foreach (var fileItem in files)
                        result &= Provider.CopyItem(fileItem.fsItem, folder);
                }
                catch
                {
                    // Any throw drops the remaining items and reports false. This includes the
                    // case where the provider is not a MultiStorageProvider, because the as-cast
                    // then yields null.
                    result = false;
                }
                _isFinished = true;
                Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                // _isFinished is set before the result is published, so a continuation on the task
                // already sees IsFinished as true.
                copyCompl.SetResult(result);
            });
            return copyCompl.Task;
        }

        public Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
        {
            throw new NotSupportedException();
        }

        public void Abort()
        {
        }
    }
}
