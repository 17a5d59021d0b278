/*
 * Shows this control full-screen in a popup over the current phone page, taking over the page's
 * app bar and back key while open. ShowMenu hooks frame navigation and the back key, clears the
 * app bar and opens the popup. A back press, a navigation, a tap on the grid or a list pick all
 * lead to ClosePopup, which raises MenuClosed, unhooks the handlers, restores the saved app bar
 * and closes the popup.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using PocketFtpServer.Classes.Controls;

namespace PocketFtpServer.Classes.Controls {
    public partial class SelectFileFromList : UserControl {
        private PhoneApplicationFrame rootVisual;
        private PhoneApplicationPage rootPage;
        /// <summary>
        /// The page's app bar, saved here before it is cleared so ClosePopup can put it back.
        /// </summary>
        private IApplicationBar appbar;

        /// <summary>
        /// Popup hosting this control; set to null once it has been closed.
        /// </summary>
        System.Windows.Controls.Primitives.Popup tmpPopup;

        public event EventHandler MenuClosed;

        public event EventHandler<SelectedFileEventArgs> MenuSelected;

        public SelectFileFromList() {
            InitializeComponent();
        }

        public void ShowMenu() {
            // .. This is where we get our hooks into the PhoneApplicationPage. If we find it, we hide its app bar
            // .. and hook its back button so that it closes the popup.
            rootVisual = System.Windows.Application.Current.RootVisual as PhoneApplicationFrame;
            // Any frame navigation now closes the popup instead of leaving the page.
            rootVisual.Navigating += new NavigatingCancelEventHandler(rootVisual_Navigating);
            rootPage = rootVisual.Content as PhoneApplicationPage;

            if (rootVisual != null) {
                appbar = rootPage.ApplicationBar;

                if (rootPage != null) {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += new EventHandler<CancelEventArgs>(rootPage_BackKeyPress);
                }
            }

            // .. setup the popup control
            tmpPopup = new System.Windows.Controls.Primitives.Popup();
            tmpPopup.VerticalOffset = 0;
            // Sized to the root visual's rendered height so the popup covers the screen.
            tmpPopup.Height = System.Windows.Application.Current.RootVisual.RenderSize.Height - 0;
            tmpPopup.Child = this;
            tmpPopup.IsOpen = true;
        }

        private void rootVisual_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e) {
            //Close if navigation outside of the page happens (back button)
            ClosePopup();

            e.Cancel = true;
        }

        private void rootPage_BackKeyPress(object sender, CancelEventArgs e) {
            //Close if the back button is pressed
            ClosePopup();
            e.Cancel = true;
        }

        private void ClosePopup() {
            // Deferred through the dispatcher, so it runs after the current handler returns; in
            // mainList_SelectionChanged this means MenuSelected fires before MenuClosed.
            base.Dispatcher.BeginInvoke(() => {
                //.. close the action menu event
                if (this.MenuClosed != null) {
                    this.MenuClosed(this, new EventArgs());
                }

                // .. unregister the hooks
                try {
                    if (rootVisual != null) {
                        // A new delegate instance still removes the handler, since delegates
                        // compare by target and method.
                        rootVisual.Navigating -= new NavigatingCancelEventHandler(rootVisual_Navigating);
                    }

                    if (rootPage != null) {
                        rootPage.BackKeyPress -= new EventHandler<CancelEventArgs>(rootPage_BackKeyPress);
                    }
                } catch { }

                //.. make sure to put this back!
                rootPage.ApplicationBar = appbar;

                if (tmpPopup != null) {
                    tmpPopup.IsOpen = false;
                    tmpPopup = null;
                }
            });
        }

        private void mainList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            this.ClosePopup();

            if (this.MenuSelected != null) {
                // Only the first added item is passed on; a non-FileItem becomes null through the
                // as cast.
                SelectedFileEventArgs arg = new SelectedFileEventArgs(e.AddedItems[0] as FileItem);

                this.MenuSelected(this, arg);
            }
        }

        /// <summary>
        /// Tapping the grid closes the popup without raising MenuSelected.
        /// </summary>
        private void Grid_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
            ClosePopup();
        }

    }
}
