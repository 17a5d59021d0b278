using Microsoft.Phone.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Threading;
using Microsoft.Phone.Shell;

using PocketFtpServer.MediaViewer;

namespace PocketFtpServer
{
    public partial class PicMediaView : PhoneApplicationPage
    {
        /// <summary>
        /// Cancelled when leaving the page. Image loads use their own token sources, so this one
        /// only signals the page's own exit.
        /// </summary>
        CancellationTokenSource cancellation;
        public PicMediaView()
        {
            InitializeComponent();

            cancellation = new CancellationTokenSource();

            // The index must be computed before the list is used. IndexOf gives -1 if centerImage
            // is not in MediaViewerItems.
            mediaView.IndexToShow = PocketFtpServer.Classes.MBStatic.MediaViewerItems.IndexOf(PocketFtpServer.Classes.MBStatic.centerImage);
            mediaView.Items = PocketFtpServer.Classes.MBStatic.MediaViewerItems;
            mediaView.InitiallyDisplayedElement = InitiallyDisplayedElementType.Concrete;
        }

        private void LoadData() { }

        private void HideProgress()
        {
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (cancellation != null)
                cancellation.Cancel();

            PhoneApplicationService.Current.State["fromMedia"] = 1;
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            //Если переходим НАЗАД - то очистка объектов (если мало памяти - то может вывалиться по exception на обращении к картинкам:
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)            
            {
                //Чистим:
                Classes.MBStatic.centerImage = null;
                // The shared list is cleared and set to null only on back navigation. A new
                // PicMediaView built after this would fail until the list is filled again.
                Classes.MBStatic.MediaViewerItems.Clear();                
                Classes.MBStatic.MediaViewerItems = null;
                // Forces an early collection so the released pictures free memory before the
                // previous page reloads its own content.
                GC.Collect();
            }
            base.OnNavigatingFrom(e);
        }

    }
}
