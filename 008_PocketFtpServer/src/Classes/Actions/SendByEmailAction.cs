/*
 * Sends one file as an e-mail attachment over SMTP with the server and login taken from the app
 * settings, while a box with a progress bar and an Abort button is shown on the UI thread. Execute
 * starts a background task that posts the box to the dispatcher and opens the file through its
 * owning provider. It then passes the message to the SMTP client, with this object as the progress
 * sink and the shared cancellation source. Dismissing the box cancels that source. The outcome
 * reaches the caller through a completion source, and IsCanceled, IsFinished and LastError hold
 * the details afterwards.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.SMTP;

namespace PocketFtpServer.Classes.Actions
{
    public class SendByEmailAction : IProgress<int>
    {

        bool _isCanceled = false;
        bool _isFinished = false;
        ProgressBar _pgBar = null;
        MyCustomMessageBox _messageBox = null;
        /// <summary>
        /// Cancelled only by the box's Dismissed handler and watched by the SMTP send; it is never
        /// replaced, so one instance serves one send.
        /// </summary>
        CancellationTokenSource _cancelUpload = new CancellationTokenSource();
        System.Threading.Tasks.Task sendTask = null; //marks the sending running

        public string LastError = "";

        public Dispatcher Dispatcher
        {
            get { return System.Windows.Deployment.Current.Dispatcher; }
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

        private AppSettings Settings
        {
            get
            {
                return (Application.Current as App).Settings;
            }
        }

        public Task<bool> Execute(FileItem file, string toEmail, string Subject, string Body)
        {
            TaskCompletionSource<bool> uploadCompl = new TaskCompletionSource<bool>();

            // A Task built from an async lambda counts as done at its first await, so sendTask
            // does not mark the end of the send; the real result is carried by uploadCompl.
            sendTask = new Task(async () =>
            {
                // Posted rather than run here because the box and its progress bar must be built
                // on the UI thread.
                Dispatcher.BeginInvoke(() =>
                {

                    this.generateUi();
                });

                var smtpClient = new SmtpClient(Settings.SmtpServer, Settings.SmtpPort, Settings.SmtpUsername, Settings.SmtpUsername, Settings.SmtpPassword, Settings.SmtpUseSSL);
                var msg = new MailMessage();
                try
                {
                    msg.Attachment = await file.fsItem.Owner.OpenRead(file.fsItem);
                }
                catch (Exception ex)
                {
                    // A file that cannot be opened ends the send as failed, with its error.
                    this.LastError = ex.Message;
                    uploadCompl.SetResult(false);
                    Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                    _isFinished = true;
                    return;
                }
                msg.Body = Body;
                msg.Filename = file.Name;
                msg.Subject = Subject;
                msg.To.Add(toEmail);

                bool result = await smtpClient.SendEmail(msg, _cancelUpload, this);
                // Read after the send returns, so a send ended by Abort reports IsCanceled as true
                // alongside whatever result the client gave.
                if (_cancelUpload.IsCancellationRequested) _isCanceled = true;
                this.LastError = smtpClient.LastError;
                // The SMTP client reports its errors as a false result with LastError.
                uploadCompl.SetResult(result);

                Dispatcher.BeginInvoke(() =>
                {
                    // A cancel only comes from the box being dismissed, so in that case the box is
                    // already closed.
                    if (!_isCanceled) _messageBox.Dismiss();
                });

                _isFinished = true;
            }, _cancelUpload.Token);

            sendTask.Start();
            return uploadCompl.Task;
        }

        void generateUi()
        {
            _pgBar = new ProgressBar();
            _pgBar.Margin = new Thickness(0, 15, 0, 0);
            _messageBox = new MyCustomMessageBox()
            {
                Content = _pgBar,
                LeftButtonContent = AppResources.txt_Abort,
                IsFullScreen = false,
                Title = AppResources.txt_SendingFile,
                Message = "",
                DataContext = this
            };

            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        _cancelUpload.Cancel();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.None:
                        _cancelUpload.Cancel();
                        break;
                    default:
                        break;
                }
            };

            _messageBox.Show(false);
        }

        public void Report(int value)
        {
            // Called by the SMTP client from its own thread, so the bar update is posted to the UI
            // dispatcher.
            Dispatcher.BeginInvoke(() => { _pgBar.Value = value; });
        }
    }
}
