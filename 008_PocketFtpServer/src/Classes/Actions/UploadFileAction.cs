/*
 * Builds a progress box, then awaits the provider's UploadFileStream with this object as the
 * progress sink and a shared CancellationTokenSource. The Abort button and Abort() both cancel
 * through that source. Report values reach the progress bar through the dispatcher, and Execute
 * closes the box unless the person already closed it with Abort.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes.Actions
{
    /// <summary>
    /// Uploads a stream as a file of the current folder to a provider that can only upload (no direct file
    /// creation), with a progress box whose Abort cancels the upload.
    /// </summary>
    public class UploadFileAction : IFileAction, IProgress<int>
    {
        bool _isCanceled = false;
        bool _isFinished = false;
        MyCustomMessageBox _messageBox;
        ProgressBar _pgBar;
        CancellationTokenSource _cancelUpload = new CancellationTokenSource();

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
            throw new NotSupportedException();
        }

        public async Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
        {
            // generateUi creates controls directly rather than through the dispatcher, so Execute
            // has to be entered on the UI thread.
            generateUi(fileName);
            bool result = false;
            try
            {
                result = await Provider.UploadFileStream(fileName, fileStream, streamLength, this, _cancelUpload);
            }
            catch
            {
                // A cancelled upload and a failed one both come back as false, so the caller can
                // tell them apart only through IsCanceled, which the Abort button sets.
                result = false;
            }
            _isFinished = true;
            // When the Abort button closed the box, _isCanceled is already true, so the box is not
            // dismissed a second time.
            if (!_isCanceled)
                _messageBox.Dismiss();
            return result;
        }

        void generateUi(string fileName)
        {
            _pgBar = new ProgressBar() { Margin = new Thickness(0, 15, 0, 0) };
            _messageBox = new MyCustomMessageBox()
            {
                Content = _pgBar,
                LeftButtonContent = AppResources.txt_Abort,
                IsFullScreen = false,
                Title = AppResources.txt_Uploading,
                Message = fileName,
                DataContext = this
            };
            _messageBox.Dismissed += (s1, e1) =>
            {
                // Only the left button, labelled Abort, cancels; this box has no right button.
                if (e1.Result == CustomMessageBoxResult.LeftButton)
                {
                    _isCanceled = true;
                    _cancelUpload.Cancel();
                }
            };
            _messageBox.Show(false);
        }

        public void Report(int value)
        {
            // The value is set through the dispatcher so that Report can be called from any
            // thread.
            Dispatcher.BeginInvoke(() => { _pgBar.Value = value; });
        }

        public void Abort()
        {
            _cancelUpload.Cancel();
        }
    }
}
