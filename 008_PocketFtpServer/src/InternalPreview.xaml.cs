/*
 * Shows a PDF in a C1 PdfViewer. The file path is read from PhoneApplicationService state under
 * "fileToView", which must be set before navigating here. App bar handlers page through the
 * document and change the zoom, and a search bar can be toggled to find text forward or backward.
 * Pinch gestures are turned into single zoom-in or zoom-out steps, and links in the document open
 * in the web browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using C1.Phone.PdfViewer;
using System.Windows.Media.Animation;
using System.IO;
using Microsoft.Phone.Tasks;
using System.Windows.Input;

namespace PocketFtpServer
{
    public partial class InternalPreview : PhoneApplicationPage
    {
        /// <summary>
        /// OnNavigatedTo also fires when coming back to this page, so this flag limits loading the
        /// document to the first visit.
        /// </summary>
        private bool _isLoaded = false;
        
        public InternalPreview()
        {
            InitializeComponent();
            
            TranslateMenu();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (!_isLoaded) {
                _isLoaded = true;
                
                var path = (string)PhoneApplicationService.Current.State["fileToView"];
                
                // The stream is disposed when this block ends, after LoadDocument returns. Only
                // exceptions from LoadDocument are caught; on failure the page shows a message and
                // goes back.
                using (var stream = File.OpenRead(path).AsInputStream().AsStreamForRead()) {
                	pdfView.ViewMode = ViewMode.FitWidth;
                	try {
                    	pdfView.LoadDocument(stream, null);
                	} catch {
                    	MessageBox.Show(PocketFtpServer.Resources.AppResources.txt_UnableOpenFile);
                    	NavigationService.GoBack();
                	}
            	}
            }
        }

        private void menuPrevClick(object sender, EventArgs e)
        {
            pdfView.PreviousPageCommand.Execute(null);
        }

        private void menuNextClick(object sender, EventArgs e)
        {
            pdfView.NextPageCommand.Execute(null);
        }

        private void menuFitClick(object sender, EventArgs e)
        {
            pdfView.ViewMode = ViewMode.FitWidth;
        }

        private void menuUpClick(object sender, EventArgs e)
        {
            pdfView.IncreaseZoomCommand.Execute(0);
        }

        private void startSearch(object sender, MouseButtonEventArgs e)
        {
            if (searchBar.Visibility == Visibility.Visible) { searchBar.Visibility = Visibility.Collapsed;  }
            else { searchBar.Visibility = Visibility.Visible; }
        }

        private void searchNextClick(object sender, MouseButtonEventArgs e)
        {
            // FindText is set only when it is empty, and txtFind_TextChanged_1 clears it. Repeated
            // clicks therefore continue the same search, while edited text starts a new one.
            if (string.IsNullOrEmpty(pdfView.FindText)) { pdfView.FindText = txtFind.Text; }
            pdfView.FindNextCommand.Execute(null);
        }

        private void searchPrevClick(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(pdfView.FindText)) { pdfView.FindText = txtFind.Text; }
            pdfView.FindPreviousCommand.Execute(null);
        }

        private void searchCloseClick(object sender, MouseButtonEventArgs e)
        {
            searchBar.Visibility = Visibility.Collapsed;
        }

        private void txtFind_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Deferred to the dispatcher, so the clear happens after the text change has been
                // processed.
                pdfView.FindText = null;
            });
        }

        /// <summary>
        /// Last cumulative pinch scale seen; comparing against it sets the zoom direction. For
        /// example, 1.0 then 1.2 zooms in, and 1.2 then 1.1 zooms out.
        /// </summary>
        private double prevZoom = 1.0;

        private void pdfView_ManipulationStarted_1(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            // Marks the start of the gesture as handled here.
            e.Handled = true;
        }

        private void pdfView_ManipulationDelta_1(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
        {
            if (e.PinchManipulation != null)
            {
                // A scale of exactly 1 means no pinch yet, so nothing happens and prevZoom is left
                // unchanged.
                if (e.PinchManipulation.CumulativeScale == 1)
                {
                    e.Handled = true;
                    return;
                }
                else if (e.PinchManipulation.CumulativeScale > prevZoom)
                {
                    // Each delta event moves one zoom step, however large the change in scale.
                    pdfView.IncreaseZoomCommand.Execute(0);
                }
                else
                {
                    pdfView.DecreaseZoomCommand.Execute(0);
                }

                prevZoom = e.PinchManipulation.CumulativeScale;

                e.Handled = true;
            }
        }

        private void pdfView_ParsingError_1(object sender, ParsingErrorEventArgs e)
        {

        }

        /// <summary>
        /// Opens links from the document in the phone's web browser.
        /// </summary>
        private void pdfView_RequestNavigate(object sender, C1.Phone.PdfViewer.RequestNavigateEventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.Uri = e.Uri;
            webBrowserTask.Show();
        }
    }
}
