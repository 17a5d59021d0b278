/*
 * Shows a full-screen numeric passcode popup over the current page and reports the outcome through
 * a task. GetPassword checks the entry against a known code with a limited number of tries, and
 * GetNewPassword collects a code twice and returns it once both entries match. Each entry point
 * hides the page's app bar, hooks back-key and navigation events, builds one indicator box per
 * digit and opens the popup. Digit button clicks then move a mode field through the flow, and
 * ClosePopup undoes the setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Windows.Threading;
using Microsoft.Phone.Shell;

namespace PocketFtpServer.Classes.Controls
{
    public partial class GetUserPass : UserControl
    {
        /// <summary>
        /// Digit count for a new code; GetNewPassword overwrites it, and generateBoxes uses it in
        /// every mode except login.
        /// </summary>
        int _maxLen = 4;
        Popup tmpPopup;
        PhoneApplicationFrame rootVisual;
        PhoneApplicationPage rootPage;

        /// <summary>
        /// Completed with true when the entered code matches, or false after too many misses, the
        /// back key or a cancelled external navigation; GetPassword replaces it on each call.
        /// </summary>
        TaskCompletionSource<bool> _taskResult = new TaskCompletionSource<bool>();
        /// <summary>
        /// Completed with the confirmed new code, or with null when the flow is cancelled.
        /// </summary>
        TaskCompletionSource<string> _taskNewPass = new TaskCompletionSource<string>();

        /// <summary>
        /// Digits entered so far in the current attempt; the lit indicator boxes mirror its length.
        /// </summary>
        string InputString = "";
        /// <summary>
        /// Page app bar saved while the popup is open and put back by ClosePopup.
        /// </summary>
        IApplicationBar appbar;

        /// <summary>
        /// 0 means checking an existing code, 1 means the first entry of a new code, and 2 means
        /// the repeat entry that must match the first.
        /// </summary>
        int _mode = 0;
        int _currentTryCount = 0;
        string _checkPass;
        string _newPassText;
        string _repeatPassText;
        string EnteredNewPass;

        /// <summary>
        /// Allowed misses in login mode; with 0 the miss count never equals it after an increment,
        /// so misses are unlimited.
        /// </summary>
        int _tryCount;

        #region Constructor

        public GetUserPass()
        {
            InitializeComponent();            
        }

        #endregion

        /// <summary>
        /// Each digit button appends its Content text and lights the next box, then queues the
        /// completion check on the dispatcher so the check runs after this handler returns.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_mode == 0)// for login
            {
                InputString += (string)((sender as Button).Content);
                updatePassDisplay(1);
                
                // Nothing is decided until as many digits as the stored code has are entered.
                // Example: with code "1234" and tryCount 3, each wrong fourth digit clears the
                // entry, flashes and counts one miss, and the third miss closes the popup and
                // yields false.
                Dispatcher.BeginInvoke(() =>
                    {
                        if (InputString.Length == _checkPass.Length)
                        {
                            if (InputString == _checkPass)
                            {
                                ClosePopup();
                                _taskResult.SetResult(true);                                
                            }
                            else
                            {
                                InputString = "";
                                updatePassDisplay(-1);
                                FlashAnim.Begin();
                                _currentTryCount += 1;

                                if (_tryCount == _currentTryCount)
                                {
                                    ClosePopup();
                                    _taskResult.SetResult(false);                                    
                                }
                            }

                        }
                    });

            }
            else if (_mode == 1)// for new pass first
            {
                InputString += (string)((sender as Button).Content);
                updatePassDisplay(1);
                
                Dispatcher.BeginInvoke(() =>
                {
                    // Once _maxLen digits are in, the first entry is kept and the same boxes are
                    // cleared for the repeat prompt.
                    if (InputString.Length == _maxLen)
                    {
                        txtEnterPass.Text = _repeatPassText;
                        _mode = 2;
                        EnteredNewPass = InputString;                        
                        InputString = "";
                        updatePassDisplay(-1);
                    }
                });
            }
            else if (_mode == 2)//for new password
            {
                InputString += (string)((sender as Button).Content);
                updatePassDisplay(1);               

                Dispatcher.BeginInvoke(() =>
                    {
                        if (InputString.Length == EnteredNewPass.Length)
                        {
                            if (InputString == EnteredNewPass)
                            {
                                _taskNewPass.SetResult(InputString);  
                                ClosePopup();
                            }
                            else
                            {
                                // A mismatched repeat only clears and flashes; the mode stays 2,
                                // so the user retypes the repeat against the kept first entry
                                // rather than starting over.
                                InputString = "";
                                updatePassDisplay(-1);
                                FlashAnim.Begin();
                            }

                        }
                    });
            }
        }

        /// <summary>
        /// Removes the last digit and turns off its box; it does nothing when no digit has been
        /// entered.
        /// </summary>
        private void ClearClick(object sender, RoutedEventArgs e)
        {
            if (InputString.Length > 0)
            {
                InputString = InputString.Remove(InputString.Length - 1);
                updatePassDisplay(0);
            }
        }

        /// <summary>
        /// Creates one CharRectControl per expected digit, named C0, C1 and so on, which are the
        /// names updatePassDisplay looks up; login uses the stored code's length, and the new-code
        /// modes use _maxLen.
        /// </summary>
        private void generateBoxes()
        {
            int len = 0;

            if (_mode == 0)
                len = _checkPass.Length;
            else
                len = _maxLen;

            for (int p = 0; p < len; p++)
            {
                CharRectControl ch = new CharRectControl();
                ch.Name = "C" + p.ToString();
                chPanel.Children.Add(ch);
            }
            
        }

        /// <summary>
        /// turnMode 1 lights the box for the digit just appended (index length-1), 0 turns off the
        /// box for the digit just removed (index length), and any other value turns off all boxes.
        /// Example: clearing changes the input from "12" to "1", so box C1 is turned off.
        /// </summary>
        private void updatePassDisplay(int turnMode)
        {
            if (turnMode == 1)
            {
                int index = InputString.Length - 1;
                // FirstOrDefault yields null when no box has that name, and then nothing changes.
                CharRectControl ch = chPanel.Children.Where(x => (x as CharRectControl).Name == ("C" + index.ToString())).FirstOrDefault() as CharRectControl;
                if (ch != null)
                    ch.IsOn = true;
            }
            else if (turnMode == 0)
            {
                int index = InputString.Length;
                CharRectControl ch = chPanel.Children.Where(x => (x as CharRectControl).Name == ("C" + index.ToString())).FirstOrDefault() as CharRectControl;
                if (ch != null)
                    ch.IsOn = false;
            }
            else
            {
                
                foreach (var child in chPanel.Children)
                {
                    (child as CharRectControl).IsOn = false;
                }
               
            }
        }

        /// <summary>
        /// Sets up the login flow and returns a task that the button, back key or navigation
        /// handlers complete later; _mode is left as is, so this flow relies on its initial value
        /// 0.
        /// </summary>
        public Task<bool> GetPassword(string checkPass, string enterPassText, int tryCount)
        {
            txtEnterPass.Text = enterPassText;
            _tryCount = tryCount;
            _taskResult = new TaskCompletionSource<bool>();
            _checkPass = checkPass;
            rootVisual = Application.Current.RootVisual as PhoneApplicationFrame;
            rootVisual.Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(rootVisual_Navigating);
            rootPage = rootVisual.Content as PhoneApplicationPage;
            if (rootVisual != null)
            {
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += rootPage_BackKeyPress;
                }
            }
            tmpPopup = new Popup();
            // When the system tray shows, the popup is shifted down 20 and its height is reduced
            // by the same amount.
            tmpPopup.VerticalOffset = (SystemTray.IsVisible) ? 20 : 0;
            // Before the root visual has been laid out its rendered height is 0, so the host
            // content's actual size is used instead.
            if (Application.Current.RootVisual.RenderSize.Height == 0)
            {
                tmpPopup.Height = Application.Current.Host.Content.ActualHeight - tmpPopup.VerticalOffset;
                tmpPopup.Width = Application.Current.Host.Content.ActualWidth;            
            }
            else
            {
                tmpPopup.Height = Application.Current.RootVisual.RenderSize.Height - tmpPopup.VerticalOffset;
                tmpPopup.Width = Application.Current.RootVisual.RenderSize.Width;            
            }


            // The control sizes itself to fill the popup.
            tmpPopup.Child = this;
            this.Width = tmpPopup.Width;
            this.Height = tmpPopup.Height;

            generateBoxes();
            tmpPopup.IsOpen = true;
            return _taskResult.Task;
        }


        /// <summary>
        /// Starts the new-code flow in mode 1, and the returned task gets the confirmed code or
        /// null when cancelled. Unlike GetPassword, sizing always uses the root visual's rendered
        /// size.
        /// </summary>
        public Task<string> GetNewPassword(string newPassText, string repeatPassText, int maxLen)
        {
            _mode = 1;
            _maxLen = maxLen;
            _newPassText = newPassText;
            _repeatPassText = repeatPassText;
            txtEnterPass.Text = newPassText;
          
            rootVisual = Application.Current.RootVisual as PhoneApplicationFrame;
            rootVisual.Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(rootVisual_Navigating);
            rootPage = rootVisual.Content as PhoneApplicationPage;
            if (rootVisual != null)
            {
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += rootPage_BackKeyPress;
                }
            }
            tmpPopup = new Popup();
            tmpPopup.VerticalOffset = (SystemTray.IsVisible) ? 20 : 0;
            tmpPopup.Height = Application.Current.RootVisual.RenderSize.Height - tmpPopup.VerticalOffset;
            tmpPopup.Width = Application.Current.RootVisual.RenderSize.Width;
            tmpPopup.Child = this;
            this.Width = tmpPopup.Width;
            this.Height = tmpPopup.Height;

            generateBoxes();
            tmpPopup.IsOpen = true;
            return _taskNewPass.Task;
        }


        void rootVisual_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Only a new forward navigation whose URI contains "external" is cancelled and ends
            // the flow; other navigations pass through untouched.
            if (e.NavigationMode == NavigationMode.New && e.Uri.OriginalString.Contains("external"))
            {
                ClosePopup();
                e.Cancel = true;

                if (_mode == 0)
                {
                    _taskResult.SetResult(false);
                }
                else
                {
                    // A null result tells the caller that no new code was chosen.
                    _taskNewPass.SetResult(null);
                }
            }

        }

        /// <summary>
        /// The back key closes the popup instead of leaving the page, and ends the flow as a
        /// cancel.
        /// </summary>
        void rootPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            ClosePopup();
            e.Cancel = true;

            if (_mode == 0)
            {
                _taskResult.SetResult(false);
            }
            else
            {
                _taskNewPass.SetResult(null);
            }
        }

        /// <summary>
        /// Teardown runs on a later dispatcher pass, so a caller that sets a task result right
        /// after calling this still does so before the popup actually closes.
        /// </summary>
        private void ClosePopup()
        {
            this.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // Unsubscribes both handlers attached by GetPassword or GetNewPassword;
                        // any exception here is ignored so that the app bar and popup are still
                        // restored.
                        if (rootVisual != null)
                        {
                            rootVisual.Navigating -= new System.Windows.Navigation.NavigatingCancelEventHandler(rootVisual_Navigating);
                        }
                        if (rootPage != null)
                        {
                            rootPage.BackKeyPress -= rootPage_BackKeyPress;
                        }
                    }
                    catch { }

                    rootPage.ApplicationBar = appbar;
                    if (tmpPopup != null)
                    {
                        tmpPopup.IsOpen = false;
                        // Clearing the field makes a repeated call skip closing the popup again.
                        tmpPopup = null;
                    }
                });
        }
    }
}
