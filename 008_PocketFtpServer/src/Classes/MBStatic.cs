/*
 * Shows MyCustomMessageBox dialogs and exposes each outcome as a task completed from the box's
 * Dismissed handler through a TaskCompletionSource. ShowAskForText, ShowAskMessage and ShowWarning
 * queue the box onto App.RootFrame's dispatcher, so they can be called from any thread. The other
 * helpers create the box and its controls immediately, so they must run on the UI thread. The
 * class also holds app-wide static state, such as the _isCanceled flag set when a text prompt is
 * cancelled.
 */
using Microsoft.Phone.Controls;
using System;
using System.Threading.Tasks;

namespace PocketFtpServer.Classes
{
    public static class MBStatic
    {
        public static object centerImage = null;
        /// <summary>
        /// Set to true when a ShowAskForText prompt closes without the first button. Nothing in
        /// this class sets it back to false.
        /// </summary>
        public static bool _isCanceled { get; set; }
        /// <summary>
        /// Resolves to the text exactly as typed (untrimmed) when the first button is used, and to
        /// "" otherwise. Because of the Dismissing check, a first-button result is never blank.
        /// </summary>
        public static Task<string> ShowAskForText(string deftext, string caption, string title, string content)
        {
            var tcs = new TaskCompletionSource<string>();
            App.RootFrame.Dispatcher.BeginInvoke(() =>
            {
                System.Windows.Controls.TextBox txt = new System.Windows.Controls.TextBox();
                txt.Width = 450;
                txt.Text = deftext;
                MyCustomMessageBox messageBox = new MyCustomMessageBox()
                {
                    Content = txt,
                    LeftButtonContent = PocketFtpServer.Resources.AppResources.txt_ok,
                    RightButtonContent = PocketFtpServer.Resources.AppResources.txt_cancel,
                    IsFullScreen = false,
                    Caption = caption,
                    Title = title,
                    Message = content
                };
                messageBox.OnShown += (s1, e1) =>
                {
                    // Puts the caret after the default text, so typing appends to it.
                    txt.Select(txt.Text.Length,0);
                    txt.Focus();
                };
                messageBox.Dismissing += (s1, e1) =>
                {
                    // Pressing the first button with only whitespace, for example "  ", cancels
                    // the dismissal and refocuses the box, so the dialog stays open.
                    if (e1.Result == CustomMessageBoxResult.LeftButton)
                    {
                        var text = txt.Text.Trim();
                        if (text == "")
                        {
                            e1.Cancel = true;
                            txt.Focus();
                        }
                    }
                };

                messageBox.Dismissed += (s1, e1) =>
                    {
                        string text = "";
                        if (e1.Result == CustomMessageBoxResult.LeftButton)
                        {
                            text = txt.Text;
                        }
                        else
                        {
                            _isCanceled = true;
                        }
                        tcs.SetResult(text);
                    };
                messageBox.Show(true);

            });
            return tcs.Task;
        }

        /// <summary>
        /// Task.Run followed by BeginInvoke lets this be called off the UI thread. The task
        /// resolves with whichever button closed the box.
        /// </summary>
        public static Task<CustomMessageBoxResult> ShowAskMessage(string title,string message,string button1,string button2,bool dontTransit = false)
        {
            var tcs = new TaskCompletionSource<CustomMessageBoxResult>();
            Task.Run(() =>
            {
                    App.RootFrame.Dispatcher.BeginInvoke(() =>
                        {
                            MyCustomMessageBox messageBox = new MyCustomMessageBox()
                            {
                                LeftButtonContent = button1,
                                IsFullScreen = false,
                                Title = title,
                                Message = message,
                                RightButtonContent = button2
                            };
                            messageBox.Dismissed += (a1, e1) =>
                            {
                                // The IsDismissed flag keeps a repeated Dismissed event from
                                // calling SetResult a second time, which would throw.
                                if (!messageBox.IsDismissed)
                                {
                                    messageBox.IsDismissed = true;
                                    tcs.SetResult(e1.Result);
                                }
                            };
                            messageBox.Show(dontTransit);
                        });
                    });
            return tcs.Task;
        }

        /// <summary>
        /// The returned task completes as soon as the box is queued on the dispatcher, not when the
        /// user closes it.
        /// </summary>
        public static Task ShowWarning()
        {
            return Task.Factory.StartNew(() =>
                {
                    App.RootFrame.Dispatcher.BeginInvoke(() =>
                    {
                        System.Windows.Controls.CheckBox cb = new System.Windows.Controls.CheckBox();
                        cb.Content = PocketFtpServer.Resources.AppResources.txt_DoNotShowAgain;
                        MyCustomMessageBox messageBox = new MyCustomMessageBox()
                        {
                            LeftButtonContent = PocketFtpServer.Resources.AppResources.txt_ok,
                            IsFullScreen = false,
                            Title = PocketFtpServer.Resources.AppResources.txt_Warning,
                            Message = PocketFtpServer.Resources.AppResources.txt_WarningOnStart,
                            Content=cb
                        };
                        messageBox.Dismissed += (a1, e1) =>
                        {
                            // Ticking the check box turns off the start-up warning and saves the
                            // settings at once.
                            if (cb.IsChecked.Value)
                            {
                                ((System.Windows.Application.Current as App).Settings.ShowWarning) = false;
                                (System.Windows.Application.Current as App).Settings.SaveSettings();
                            }
                        };
                        messageBox.Show(true);
                    });
                });
        }

        /// <summary>
        /// Builds the box on the calling thread with no repeat-dismiss guard, and resolves with the
        /// raw button result.
        /// </summary>
        public static Task<CustomMessageBoxResult> ShowTrialMessage(string title,string message, string button1, string button2)
        {
            var tcs = new TaskCompletionSource<CustomMessageBoxResult>();
            MyCustomMessageBox messageBox = new MyCustomMessageBox()
            {
                LeftButtonContent = button1,
                IsFullScreen = false,
                Title = title,
                Message = message,
                RightButtonContent = button2
            };
            messageBox.Dismissed += (a1, e1) =>
            {
                    tcs.SetResult(e1.Result);
            };
            messageBox.Show(true);
            return tcs.Task;
        }
        /// <summary>
        /// Resolves to 1 for the first button, 2 for the second, 3 for the "do not ask again"
        /// button, and 0 for any other dismissal.
        /// </summary>
        public static Task<int> AskForReview()
        {
            var tcs = new TaskCompletionSource<int>();
            System.Windows.Controls.Button doNotAskButton = new System.Windows.Controls.Button();
            doNotAskButton.Content = PocketFtpServer.Resources.AppResources.txt_DoNoAskMeAgain;
            MyCustomMessageBox messageBox = new MyCustomMessageBox()
            {
                Content=doNotAskButton,
                LeftButtonContent = PocketFtpServer.Resources.AppResources.txt_yes,
                RightButtonContent = PocketFtpServer.Resources.AppResources.txt_NotNow,
                IsFullScreen = false,
                Caption = PocketFtpServer.Resources.AppResources.txt_Review,
                Message = PocketFtpServer.Resources.AppResources.txt_LeaveReview,
            };
            doNotAskButton.Click += (a1, e1) =>
            {
                // The code here sets 3 before dismissing, so the fallback branch in Dismissed
                // finds the task already complete and does not set it again.
                tcs.SetResult(3);
                messageBox.Dismiss(); 
            };
            messageBox.Dismissed += (a1, e1) =>
            {
                if (e1.Result == CustomMessageBoxResult.LeftButton)
                {
                    tcs.SetResult(1);
                }
                else if (e1.Result == CustomMessageBoxResult.RightButton)
                {
                    tcs.SetResult(2);
                }
                else
                {
                    if(tcs.Task.Status!= System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        tcs.SetResult(0);
                    }
                }
            };
            messageBox.Show(false);
            return tcs.Task;
        }
        /// <summary>
        /// Lays out a 76-pixel icon column beside a star-sized column whose single auto-height row
        /// holds the wrapped message. It then resolves once with the button result.
        /// </summary>
        public static System.Threading.Tasks.Task<CustomMessageBoxResult> ShowError(string message, bool dontTransit = false)
        {
            var tcs = new TaskCompletionSource<CustomMessageBoxResult>();
            System.Windows.Controls.Grid grd = new System.Windows.Controls.Grid();
            grd.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition()
            {
                Width = new System.Windows.GridLength(76)
            });
            grd.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition()
            {
                Width = new System.Windows.GridLength(85, System.Windows.GridUnitType.Star)
            });
            var rd = new System.Windows.Controls.RowDefinition();
            rd.Height = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto);
            grd.RowDefinitions.Add(rd);
            var imgt = new System.Windows.Controls.Image();
            imgt.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("Assets\\Menu\\appbar.warning.circle.png", UriKind.Relative));
            System.Windows.Controls.Grid.SetColumn(imgt, 0);
            grd.Children.Add(imgt);

            var tbls = new System.Windows.Controls.TextBlock();
            tbls.FontSize = 20;
            tbls.Text = message;
            tbls.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            tbls.TextWrapping = System.Windows.TextWrapping.Wrap;
            System.Windows.Controls.Grid.SetColumn(tbls, 1);
            System.Windows.Controls.Grid.SetRow(tbls, 0);
            grd.Children.Add(tbls);
            MyCustomMessageBox msge = new MyCustomMessageBox()
            {
                Content = grd,
                LeftButtonContent = PocketFtpServer.Resources.AppResources.txt_ok,
                IsFullScreen = false,
                Caption = PocketFtpServer.Resources.AppResources.txt_error
            };
            // This local flag does for this box what IsDismissed does in ShowAskMessage, so
            // SetResult runs at most once.
            var isDismissed = false;
            msge.Dismissed += (a1, e1) =>
            {
                if (!isDismissed)
                {
                    isDismissed = true;
                    tcs.SetResult(e1.Result);
                }
            };
            msge.Show(dontTransit);
            return tcs.Task;
        }
        public static System.Threading.Tasks.Task<CustomMessageBoxResult> ShowMessage(string message, string title, bool dontTransit = false)
        {
            var tcs = new TaskCompletionSource<CustomMessageBoxResult>();
            MyCustomMessageBox msge = new MyCustomMessageBox()
            {
                LeftButtonContent = PocketFtpServer.Resources.AppResources.txt_ok,
                IsFullScreen = false,
                Title = title,
                Message = message
            };
            msge.Dismissed += (a1, e1) =>
            {
                tcs.SetResult(e1.Result);
            };
            msge.Show(dontTransit);
            return tcs.Task;
        }
        /// <summary>
        /// The box has no buttons and no result task. The caller keeps the returned box and is
        /// responsible for closing it.
        /// </summary>
        public static MyCustomMessageBox ShowWait(bool dontTransit = false)
        {
            MyCustomMessageBox msge = new MyCustomMessageBox()
            {
                IsFullScreen = false,
                Title = PocketFtpServer.Resources.AppResources.txt_Working,
                Message = PocketFtpServer.Resources.AppResources.txt_PleaseWait
            };
            msge.Show(dontTransit);
            return msge;
        }
        /// <summary>
        /// A message box whose texts are resource keys: each shows its AppResources text, else the key
        /// itself (the message falls back to the given text). The action runs when the answer is not the
        /// first button.
        /// </summary>
        public static Task<CustomMessageBoxResult> ShowMBTranslate(string messageKey, string titleKey, string leftKey, string rightKey = null, string fallback = null, Action onDeclined = null)
        {
            var tcs = new TaskCompletionSource<CustomMessageBoxResult>();
            MyCustomMessageBox msge = new MyCustomMessageBox()
            {
                LeftButtonContent = Translate(leftKey, leftKey),
                RightButtonContent = rightKey == null ? null : Translate(rightKey, rightKey),
                IsFullScreen = false,
                Title = Translate(titleKey, titleKey),
                Message = Translate(messageKey, fallback ?? messageKey)
            };
            msge.Dismissed += (a1, e1) =>
            {
                // onDeclined runs before the task completes, so continuations see whatever it
                // changed. It runs for the second button and for any other non-first-button
                // dismissal.
                if (e1.Result != CustomMessageBoxResult.LeftButton && onDeclined != null)
                {
                    onDeclined();
                }
                tcs.SetResult(e1.Result);
            };
            msge.Show(false);
            return tcs.Task;
        }
        static string Translate(string key, string fallback)
        {
            // GetString returns null for a missing key, which selects the fallback. So a plain
            // sentence passed as a key is shown unchanged.
            return PocketFtpServer.Resources.AppResources.ResourceManager.GetString(key, PocketFtpServer.Resources.AppResources.Culture) ?? fallback;
        }
        public static Task<CustomMessageBoxResult> ShowMB(string message)
        {
            // Shows a single-button box with an empty title.
            return ShowMessage(message, "");
        }
        /// <summary>
        /// These three shared fields are neither read nor written anywhere in this class after
        /// initialization.
        /// </summary>
        public static bool IsFileFromMe = false;
        public static System.Collections.ObjectModel.ObservableCollection<PreviewImage> PreviewImages = new System.Collections.ObjectModel.ObservableCollection<PreviewImage>();
        public static System.Collections.ObjectModel.ObservableCollection<object> MediaViewerItems = new System.Collections.ObjectModel.ObservableCollection<object>();
    }
}
