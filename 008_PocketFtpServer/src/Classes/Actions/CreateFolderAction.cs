/*
 * Gets a folder name from a validating dialog on the UI thread, then has the shared provider
 * create the folder on a pool thread. An empty name from the dialog means the person cancelled,
 * which sets the canceled flag. Every path (success, cancel or exception) ends with IsFinished
 * true, and the list and stream overloads throw NotSupportedException.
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
    /// Asks for a folder name and creates the folder in the current folder of the shared provider.
    /// </summary>
    public class CreateFolderAction : IFileAction
    {
        bool _isCanceled = false;
        bool _isFinished = false;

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

        /// <summary>
        /// The name dialog: a blank name keeps it open, a name with a separator or a leading ".." keeps it open
        /// with a message; "" when the person cancels.
        /// </summary>
        Task<string> askName()
        {
            TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();
            Dispatcher.BeginInvoke(() =>
            {
                var txt = new System.Windows.Controls.TextBox() { Width = 450, Text = "" };
                var messageBox = new MyCustomMessageBox()
                {
                    Content = txt,
                    LeftButtonContent = AppResources.txt_ok,
                    RightButtonContent = AppResources.txt_cancel,
                    IsFullScreen = false,
                    Caption = AppResources.txt_Name,
                    DataContext = this
                };
                // Dismissing runs before the box closes, and setting Cancel keeps it open, so only
                // an acceptable name or a non-OK button gets through to Dismissed.
                messageBox.Dismissing += (s1, e1) =>
                {
                    if (e1.Result != CustomMessageBoxResult.LeftButton)
                        return;
                    string name = txt.Text.Trim();
                    // A name of only spaces trims to empty and keeps the box open without any
                    // message.
                    if (name == "")
                    {
                        e1.Cancel = true;
                        return;
                    }
                    // For example "a/b" and "..x" are refused here, as is any character that
                    // Path.GetInvalidFileNameChars lists; the box then shows txt_InvalidFileName
                    // and stays open.
                    if (name.IndexOfAny(new char[] { '\\', '/' }) != -1 || name.StartsWith("..") || name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                    {
                        messageBox.Message = AppResources.txt_InvalidFileName;
                        e1.Cancel = true;
                    }
                };
                messageBox.Dismissed += (s1, e1) =>
                {
                    // Any button other than OK gives "", which Execute reads as a cancellation; OK
                    // can only arrive here with a name that passed the checks in Dismissing.
                    taskCompletionSource.SetResult(e1.Result == CustomMessageBoxResult.LeftButton ? txt.Text.Trim() : "");
                };
                messageBox.Show(true);
            });
            return taskCompletionSource.Task;
        }

        public async Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            try
            {
                string name = await askName();
                if (name == "")
                {
                    _isCanceled = true;
                    return false;
                }
                // The provider call runs on a pool thread, off the dispatcher. Its bool becomes
                // the action's result, and a throw becomes false in the catch.
                return await Task.Run(() => Provider.CreateFolder(name, ""));
            }
            catch
            {
                return false;
            }
            finally
            {
                _isFinished = true;
            }
        }

        public Task<bool> Execute(List<FileItem> files)
        {
            throw new NotSupportedException();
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
