using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Controls;
using PocketFtpServer.Resources;

namespace PocketFtpServer
{
    public partial class App : Application
    {
        /// <summary>
        /// The frame that hosts the app's pages.
        /// </summary>
        public static PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// The file the send-by-Bluetooth and send-by-HTTP pages hand out.
        /// </summary>
        public static WPTcpConnections.FileSystemProviders.FileSystemItem FileToSendBT { get; set; }

        /// <summary>
        /// The app's settings, kept in IsolatedStorageSettings.
        /// </summary>
        public AppSettings Settings { get; private set; }

        public App()
        {
            Settings = new AppSettings();
            InitializeComponent();
            RootFrame = new PhoneApplicationFrame();
            RootFrame.UriMapper = new AssociationUriMapper();
            RootVisual = RootFrame;
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // The passcode is asked over the first page, once it is shown.
            if (Settings.IsPasProtected)
                RootFrame.Navigated += askPasswordOnStart;
        }

        void askPasswordOnStart(object sender, NavigationEventArgs e)
        {
            RootFrame.Navigated -= askPasswordOnStart;
            // Once the page has loaded and built its application bar, which the keypad hides while it is open.
            var page = (FrameworkElement)e.Content;
            RoutedEventHandler loaded = null;
            loaded = (s, a) => { page.Loaded -= loaded; askPassword(); };
            page.Loaded += loaded;
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            if (Settings.IsPasProtected && Settings.AskForPassWhenBack)
                askPassword();
        }

        /// <summary>
        /// The passcode keypad over the current page; three wrong passcodes (or the back key) close the app.
        /// </summary>
        async void askPassword()
        {
            if (!await new GetUserPass().GetPassword(Settings.AppPassword, AppResources.txt_Password, 3))
                Terminate();
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            Settings.SaveSettings();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            Settings.SaveSettings();
        }

        /// <summary>
        /// Asks a question; true when the person answers with the first button.
        /// </summary>
        public static async Task<bool> MessageDialogAsync(string message, string title, bool showCancel, bool dontTransit)
        {
            var result = showCancel
                ? await MBStatic.ShowAskMessage(title, message, AppResources.txt_ok, AppResources.txt_cancel, dontTransit)
                : await MBStatic.ShowMessage(message, title, dontTransit);
            return result == CustomMessageBoxResult.LeftButton;
        }

        public static Task ShowMessageAsync(string message)
        {
            return MBStatic.ShowMessage(message, "");
        }

        /// <summary>
        /// Asks for a text with a default value; "" when the person cancels.
        /// </summary>
        public static Task<string> ShowNeedMessageInputAsync(string prompt, string defaultText, PhoneApplicationPage page)
        {
            return MBStatic.ShowAskForText(defaultText, prompt, "", "");
        }

        /// <summary>
        /// Awaits started work; each event hears its start, with the caption, and its end.
        /// </summary>
        public static async Task RunProcess(Task process, WPTcpConnections.FileSystemProviders.PlatformID platform, IProcessEvent[] events, string caption, PhoneApplicationPage page)
        {
            foreach (IProcessEvent processEvent in events)
                processEvent.Started(caption);
            try
            {
                await process;
            }
            finally
            {
                foreach (IProcessEvent processEvent in events)
                    processEvent.Finished();
            }
        }

        public static async Task<T> RunProcess<T>(Task<T> process, WPTcpConnections.FileSystemProviders.PlatformID platform, IProcessEvent[] events, string caption, PhoneApplicationPage page)
        {
            await RunProcess((Task)process, platform, events, caption, page);
            return process.Result;
        }

        /// <summary>
        /// Runs the work off the UI thread under a wait box titled by the caption and returns its result.
        /// </summary>
        public static async Task<T> RunNeedProcessResult<T>(Func<T> process, object events, PhoneApplicationPage page, string caption)
        {
            var wait = MBStatic.ShowWait();
            if (caption != null)
                wait.Message = caption;
            try
            {
                return await Task.Run(process);
            }
            finally
            {
                wait.Dismiss();
            }
        }
    }
}
