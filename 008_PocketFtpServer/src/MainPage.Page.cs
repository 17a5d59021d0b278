using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.Resources;

namespace PocketFtpServer
{
    /// <summary>
    /// The main page's state and the members its pieces (MainPage.*.cs) share.
    /// </summary>
    public partial class MainPage : PhoneApplicationPage
    {
        ObservableCollection<FileItem> _allFiles = new ObservableCollection<FileItem>();
        bool _isLoaded;
        CancellationTokenSource _loadCancel;
        bool _inMenu;
        readonly ProgressIndicator _progress = new ProgressIndicator();
        IFileAction _runningAction;
        FileItem _heldItem;

        public ClipboardClass FileClipboard { get; set; }

        public bool IsBusy { get; set; }

        public bool IsInMainMenu { get; set; }

        public List<SortMenuItem> SortMenuItems { get; private set; }

        public bool IsMultiSelect
        {
            get { return (bool)GetValue(IsMultiSelectProperty); }
            set { SetValue(IsMultiSelectProperty, value); BuildWorkIcons(); }
        }

        AppSettings Settings
        {
            get { return ((App)Application.Current).Settings; }
        }

        public MainPage()
        {
            InitializeComponent();
            StaticDB.mainPage = this;
            SortMenuItems = SortMenuItem.GetSortMenu();
            sortList.ItemsSource = SortMenuItems;
            SystemTray.SetProgressIndicator(this, _progress);
        }

        /// <summary>
        /// Back from Settings ("fromSetup") or back at the root, whose storages a page may have changed (an
        /// account added), the list is read again.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            bool fromSetup = PhoneApplicationService.Current.State.Remove("fromSetup");
            if (_isLoaded && e.NavigationMode == NavigationMode.Back && (fromSetup || StaticDB.MultiProvider.CurrentProvider == null))
                LoadFiles(false);
        }

        /// <summary>
        /// Changes the provider's folder ("..", "\\" or a name in the current folder) off the UI thread.
        /// </summary>
        Task<bool> doChangeFolder(string folder)
        {
            return Task.Run(() => StaticDB.Provider.ChangeFolder(folder));
        }

        void RefreshList()
        {
            LoadFiles(true);
        }

        void startTitleFade(string title)
        {
            txtTitle.Text = title;
        }

        void startVisualWait()
        {
            _progress.Text = AppResources.txt_PleaseWait;
            _progress.IsIndeterminate = true;
            _progress.IsVisible = true;
        }

        void stopVisualWait()
        {
            _progress.IsVisible = false;
        }

        /// <summary>
        /// In multi-select a tap marks or unmarks the item instead of opening it.
        /// </summary>
        void DoSelect(SelectionChangedEventArgs e)
        {
            FileItem item = lstFiles.SelectedItem as FileItem;
            lstFiles.SelectedItem = null;
            if (item != null && item.FileType != FileTypes.ftUpFolder)
                item.IsSelected = !item.IsSelected;
        }

        void UpdateMultiSelMenu()
        {
            BuildWorkIcons();
        }

        /// <summary>
        /// The path without its leading separator ('\\' or '/').
        /// </summary>
        string clearRoot(string path)
        {
            string ret = path;
            if (ret.StartsWith("\\"))
                ret = ret.Remove(0, 1);
            if (ret.StartsWith("/"))
                ret = ret.Remove(0, 1);
            return ret;
        }

        /// <summary>
        /// A held row opens its item menu: the menu's jobs act on the item held.
        /// </summary>
        void lstItem_Hold(object sender, System.Windows.Input.GestureEventArgs e)
        {
            _heldItem = (sender as FrameworkElement).DataContext as FileItem;
        }

        void itemDelete_Click(object sender, RoutedEventArgs e) { DeleteItem(_heldItem); }
        void itemRename_Click(object sender, RoutedEventArgs e) { RenameItem(_heldItem); }
        void itemCut_Click(object sender, RoutedEventArgs e) { CutItem(_heldItem); }
        void itemSendEmail_Click(object sender, RoutedEventArgs e) { OnSendClick(_heldItem); }
        // The HTTP page serves the file the sending page leaves in App.FileToSendBT.
        void itemSendHttp_Click(object sender, RoutedEventArgs e)
        {
            App.FileToSendBT = _heldItem.fsItem;
            NavigationService.Navigate(new Uri("/SendByHttpForm.xaml", UriKind.Relative));
        }
        // The Bluetooth page sends a file of the app's store: the item is copied to the temp folder first.
        async void itemSendBT_Click(object sender, RoutedEventArgs e)
        {
            FileItem item = _heldItem;
            if (await new DownloadToTemp().Execute(item, null))
            {
                PhoneApplicationService.Current.State["fileToSend"] = StaticDB.tmpFolderName + "\\" + item.Name;
                PhoneApplicationService.Current.State["fileName"] = item.Name;
                NavigationService.Navigate(new Uri("/SendByBT.xaml", UriKind.Relative));
            }
        }
        void itemShare_Click(object sender, RoutedEventArgs e) { OnShareLinkClick(_heldItem); }
        void itemStopShare_Click(object sender, RoutedEventArgs e) { OnStopShareClick(_heldItem); }
        void itemUnpack_Click(object sender, RoutedEventArgs e) { UnpackFile(_heldItem); }
        void itemSaveMusic_Click(object sender, RoutedEventArgs e) { onSaveMusicClick(_heldItem); }
        void itemRingtone_Click(object sender, RoutedEventArgs e) { SetAsRingtone(_heldItem); }
        void itemCsv_Click(object sender, RoutedEventArgs e) { ConvertCsvFile(_heldItem); }
        void newFolder_Click(object sender, RoutedEventArgs e) { doCreateFolderTask(); }
        void newPhoto_Click(object sender, RoutedEventArgs e) { appBarButton_TakeAPhoto_Click(sender, e); }

        void DeselectAll()
        {
            foreach (FileItem item in _allFiles)
                item.IsSelected = false;
        }

        /// <summary>
        /// The back key first closes an open menu of the page: noteOpenMenu notes it for the back handler.
        /// </summary>
        void noteOpenMenu(CancelEventArgs e)
        {
            _inMenu = sortMenu.IsOpen || contextMenu.IsOpen || multiContextMenu.IsOpen;
        }

        void HideMenu()
        {
            sortMenu.IsOpen = false;
            contextMenu.IsOpen = false;
            multiContextMenu.IsOpen = false;
            _inMenu = false;
        }

        void GenerateMainMenu()
        {
            lstMainMenu.ItemsSource = MainMenuItem.GenerateMainMenu();
        }

        void ShowMainMenu(bool show)
        {
            IsInMainMenu = show;
            mainMenuPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            lstFiles.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            BuildWorkIcons();
        }

        /// <summary>
        /// The main menu's tiles open their pages (the ftp server tile, CmdFolder, the FTP server page).
        /// </summary>
        void lstMainMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainMenuItem item = lstMainMenu.SelectedItem as MainMenuItem;
            if (item == null)
                return;
            lstMainMenu.SelectedItem = null;
            ShowMainMenu(false);
            switch ((MenuTags)item.Command)
            {
                case MenuTags.CmdFolder:
                    NavigationService.Navigate(new Uri("/FtpServerPage.xaml", UriKind.Relative));
                    break;
                case MenuTags.CmdSettings:
                    NavigationService.Navigate(new Uri("/Settings.xaml", UriKind.Relative));
                    break;
                case MenuTags.CmdAddProvider:
                    NavigationService.Navigate(new Uri("/AddProvider.xaml", UriKind.Relative));
                    break;
                case MenuTags.CmdDownloads:
                    NavigationService.Navigate(new Uri("/DownloaderPage.xaml", UriKind.Relative));
                    break;
                case MenuTags.CmdHelp:
                    NavigationService.Navigate(new Uri(HelpResolver.GetHelpForm(), UriKind.Relative));
                    break;
                case MenuTags.CmdAbout:
                    NavigationService.Navigate(new Uri("/AboutBox.xaml", UriKind.Relative));
                    break;
            }
        }

        /// <summary>
        /// The application bar of the current mode: the main menu's, the browsing one, or the multi-select one.
        /// </summary>
        void BuildWorkIcons()
        {
            ApplicationBar bar = new ApplicationBar();
            if (IsInMainMenu)
            {
                AddIcon(bar, "files", (s, e) => ShowMainMenu(false));
            }
            else if (IsMultiSelect)
            {
                AddIcon(bar, "done", (s, e) => { IsMultiSelect = false; DeselectAll(); BuildWorkIcons(); });
                AddIcon(bar, "delete", appBarButton_Delete_Click);
                AddIcon(bar, "cut", (s, e) => doCutTask());
                AddIcon(bar, "copy", (s, e) => doCopyTask());
                AddIcon(bar, "zip", (s, e) => menuArchive_Click(s, null));
                AddIcon(bar, "tags", (s, e) => miMp3Edit_Click(s, null));
            }
            else
            {
                AddIcon(bar, "root", (s, e) => DoNavTopLocal());
                AddIcon(bar, "sort", sortButtonClick);
                AddIcon(bar, "refresh", (s, e) => RefreshList());
                AddIcon(bar, "select", (s, e) => { IsMultiSelect = true; BuildWorkIcons(); });
                AddIcon(bar, "new", newMenuClick);
                if (FileClipboard != null && !FileClipboard.IsEmpty)
                    AddIcon(bar, "paste", (s, e) => doPasteTask());
                AddIcon(bar, "menu", (s, e) => ShowMainMenu(true));
            }
            ApplicationBar = bar;
        }

        static void AddIcon(ApplicationBar bar, string text, EventHandler click)
        {
            ApplicationBarIconButton button = new ApplicationBarIconButton(new Uri("/Assets/AppBar/" + text + ".png", UriKind.Relative)) { Text = text };
            button.Click += click;
            bar.Buttons.Add(button);
        }

        void FileClipboard_OnClipboardChanged(object sender, EventArgs e)
        {
            BuildWorkIcons();
        }

        /// <summary>
        /// The local storage's folder ("ftp" in the isolated store, the FTP server's and the browser's
        /// Local Storage) is made when it is missing.
        /// </summary>
        void UpdateTestFiles()
        {
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!isf.DirectoryExists("ftp"))
                    isf.CreateDirectory("ftp");
            }
        }

        /// <summary>
        /// Writes a file handed on by its provider into an archive (an FtpFile) of the current folder,
        /// through the archive's provider.
        /// </summary>
        void MainPage_AddItemToArchive(string entryName, System.IO.Stream data, object archive)
        {
            FtpFile zip = (FtpFile)archive;
            using (System.IO.Stream stream = zip.Owner.OpenFile(zip.Name, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
                addToZip(stream, entryName, data);
        }

        /// <summary>
        /// The same for an archive on the phone's own storage, opened at its place on the phone.
        /// </summary>
        void MainPage_AddItemToLocalArchive(string entryName, System.IO.Stream data, object archive)
        {
            FtpFile zip = (FtpFile)archive;
            using (System.IO.Stream stream = System.IO.File.Open(zip.Owner.GetFile(zip.Name).OSFullPath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
                addToZip(stream, entryName, data);
        }

        static void addToZip(System.IO.Stream zip, string entryName, System.IO.Stream data)
        {
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Update))
            using (System.IO.Stream entry = archive.CreateEntry(entryName).Open())
                data.CopyTo(entry);
        }
    }
}
