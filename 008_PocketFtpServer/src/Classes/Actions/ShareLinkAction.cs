/*
 * Creates a share link for one file through its owning storage provider and shows the link to the
 * user. Execute runs on the thread pool. It posts a buttonless waiting box to the root frame's
 * dispatcher, awaits the provider's ShareItem and posts the box's dismissal. It then awaits
 * ShowSendToEmail, which shows the link and turns the pressed button into a number. Both posts go
 * to the same dispatcher in order, so the box exists before Dismiss runs. _isCanceled is never set
 * to true.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WPTcpConnections;

namespace PocketFtpServer.Classes.Actions
{
    public class ShareLinkAction : IFileAction
    {


        bool _isCanceled = false;
        bool _isFinished = false;
        MyCustomMessageBox _messageBox = null;

        public Dispatcher Dispatcher
        {
            get { return App.RootFrame.Dispatcher; }
        }


        /// <summary>
        /// Completes its task from the Dismissed handler, so the awaiting caller resumes only when
        /// the user closes the link dialog. The left button, labelled for sending by e-mail, gives
        /// 1; the right button and a close without a button both leave 0.
        /// </summary>
        private Task<int> ShowSendToEmail(string fileName)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
            App.RootFrame.Dispatcher.BeginInvoke(() =>
            {
                int answer = 0;
                MyCustomMessageBox msg = null;
                TextBox txt = new TextBox()
                {
                    Width = 450,
                    Text = fileName,
                    IsReadOnly = true
                };
                msg = new MyCustomMessageBox()
                {
                    Content = txt,
                    RightButtonContent = AppResources.txt_Close,
                    LeftButtonContent = AppResources.txt_SendByEmail,
                    IsFullScreen = false,
                    Caption = AppResources.txt_ShareLink,
                    Title = AppResources.txt_ShareLink,
                    DataContext = this
                };
                msg.OnShown += delegate (object s1, EventArgs e1)
                {
                    // Focusing the read-only box on show lets the user select and copy the link.
                    txt.Focus();
                };
                msg.Dismissing += delegate (object s1, DismissingEventArgs e1)
                {
                };
                msg.Dismissed += delegate(object s1, DismissedEventArgs e1)
                {
                    if (e1.Result == CustomMessageBoxResult.LeftButton)
                    {
                        answer = 1;
                    }
                    else if (e1.Result == CustomMessageBoxResult.RightButton)
                    {
                        answer = 0;
                    }
                    tcs.SetResult(answer);
                    // Set here as well as in Execute's finally, so IsFinished turns true as soon
                    // as the dialog closes.
                    _isFinished = true;
                    _isCanceled = false;
                };
                msg.Show(true); 
            });

            return tcs.Task;
        }

        public WPTcpConnections.FileSystemProviders.BaseFileSystemProvider Provider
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

        void generateUi()
        {

            _messageBox = new MyCustomMessageBox()
            {
                IsFullScreen = false,
                Title = AppResources.txt_RequestingData,
                Message = "",
                DataContext = this
            };

            // No case acts, so closing this waiting box does not stop the share request in
            // progress.
            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };

            _messageBox.Show(false);
        }

        /// <summary>
        /// Returns false on any exception (after showing an error) or when the link dialog is
        /// closed, and true otherwise, including when no link could be generated.
        /// </summary>
        public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            return Task.Run(async () =>
            {
                try
                {
                    //First of all generate that shared link
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        this.generateUi();
                    });

                    string sharedLink = await file.fsItem.Owner.ShareItem(file.fsItem);
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        _messageBox.Dismiss();
                    });

                    // A null link skips the dialog entirely, and only a message is shown.
                    if (sharedLink != null)
                    {
                        int answer = await this.ShowSendToEmail(sharedLink);
                        // Answer 1 keeps the link on the item in SharedLink; answer 0 ends with
                        // false without calling StopShareItem, so the share stays on the provider.
                        if (answer == 1)
                        {
                            //save the sharing link
                            file.fsItem.SharedLink = sharedLink;
                        }
                        else if (answer == 2)
                        {
                            //need to delete the shared link
                            await file.fsItem.Owner.StopShareItem(file.fsItem);
                        }
                        else if (answer == 0)
                        {
                            //canceled - do nothing
                            return false;
                        }
                    }
                    else
                    {
                        await PocketFtpServer.Classes.MBStatic.ShowError(AppResources.txt_UnableToGenerateSharedLink);
                    }
                    return true;
                }
                catch
                {
                    // A storage that cannot share throws: the box closes and the error is shown.
                    this.Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                    await PocketFtpServer.Classes.MBStatic.ShowError(AppResources.txt_UnableToGenerateSharedLink);
                    return false;
                }
                finally
                {
                    _isFinished = true;
                }

            });
        }



        /// <summary>
        /// Only the single-file overload is supported; the list and stream forms throw.
        /// </summary>
        public Task<bool> Execute(List<FileItem> files)
        {
            throw new NotImplementedException();
        }

        public Task<bool> Execute(System.IO.Stream fileStream, string fileName, long streamLength)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Empty: once started, a share request runs until the provider answers.
        /// </summary>
        public void Abort()
        {
        }
    }
}
