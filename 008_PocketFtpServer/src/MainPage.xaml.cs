/*
 * Code-behind for a phone file-browser page that shows the current provider's items, held in
 * _allFiles and bound to lstFiles, and acts on them. Single-item actions (delete, rename, cut) and
 * multi-select actions (bulk MP3 tag editing, adding to a zip archive) read the shared StaticDB
 * state (Provider, WorkProvider, MultiProvider) and the persisted Settings. Slow work goes through
 * App.RunProcess or App.RunNeedProcessResult, and most actions end with RefreshList. Editing is
 * handed to separate pages through their static fields: the handler fills them, navigates, polls
 * the state field until it leaves 0, then reads the result field. Per-item context menus are built
 * by toggling entries by fixed index, based on item type and owning provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.IO;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;
using System.Windows.Navigation;
using PocketFtpServer.Resources;
using PocketFtpServer.Classes;
using Microsoft.Phone.Shell;

using System.ComponentModel;
using System.Collections.ObjectModel;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.Windows;

using WPControls.Controls;
using PocketFtpServer.EditText;
using PocketFtpServer.MediaViewer;
using PocketFtpServer.Classes.WindowsAudio;
using PocketFtpServer.Classes.WindowsVideo;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using PocketFtpServer.Classes.Controls;
using Windows.Storage;

using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PocketFtpServer.Excel;
using WPTcpConnections.FileSystemProviders.CopyProvider;

namespace PocketFtpServer
{
    public partial class MainPage : PhoneApplicationPage
    {
        #region "Dependency Properties"

        /// <summary>
        /// String dependency property named EditTextValue, registered on MainPage with an
        /// empty-string default, so XAML can bind to it and get change notification.
        /// </summary>
        public static readonly DependencyProperty EditTextValueProperty = DependencyProperty.Register("EditTextValue", typeof(string), typeof(MainPage), new PropertyMetadata(""));

        /// <summary>
        /// Boolean dependency property named IsMultiSelect, registered on MainPage with a default
        /// of false.
        /// </summary>
        public static readonly DependencyProperty IsMultiSelectProperty = DependencyProperty.Register("IsMultiSelect", typeof(bool), typeof(MainPage), new PropertyMetadata(false));

        #endregion

        #region MainPageView

        /// <summary>
        /// Clears the global StopAll flag, then rebinds the list to whatever collection _allFiles
        /// currently refers to.
        /// </summary>
        private void ClearUI()
        {
            StaticDB.StopAll = false;
            this.lstFiles.ItemsSource = _allFiles;
        }
        #endregion

        #region lstFilesControl
        private void lstFiles_ItemRealized(object sender, ItemRealizationEventArgs e)
        {
        }

        /// <summary>
        /// Runs when the virtualized list drops an item's container, so thumbnail loading stops for
        /// items that are no longer on screen.
        /// </summary>
        void lstFiles_ItemUnrealized(object sender, ItemRealizationEventArgs e)
        {
            FileItem item = e.Container.Content as FileItem;
            item.StopLoadThumbnail();
        }

        #endregion

        #region Single File selection menu
        #region Delete
        /// <summary>
        /// Deletes one item, but only after the user confirms. Delete(false) runs through
        /// RunProcess with a progress caption built from the provider's LocalString and the
        /// deleting message, and the list refreshes afterwards. If the user declines, nothing runs
        /// and the list is left as it is.
        /// </summary>
        async void doDelete(Classes.FileItem item)
        {
            // The confirmation text is a resource template in which the placeholder "NNN" is
            // replaced with the item's name.
            bool ok = (await App.MessageDialogAsync(AppResources.mes_are_you_sure_withname.Replace("NNN", item.Name), AppResources.lbl_confirmation, true, false));
            if (ok)
            {
                await App.RunProcess(item.fsItem.Delete(false), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, PocketFtpServer.Classes.StaticDB.Provider.LocalString + "  " + AppResources.mes_deleting + "...", this);
                RefreshList();
            }
        }
        #endregion

        #region Rename

        /// <summary>
        /// Renames an item through the shared text-edit page, pre-filled with the current name. The
        /// rename, the thumbnail update and the refresh all run only when the user confirms and the
        /// name actually changed.
        /// </summary>
        async void doRename(FileItem item)
        {
            string oldName = item.Name;
            EditTextPage.ShowView(AppResources.lbl_editname, AppResources.mess_entercorrectname, oldName);
            NavigationService.Navigate(new Uri("/EditTextPage.xaml", UriKind.Relative));
            // This waits until the edit page sets EDITSTATE away from 0, polling every 20 ms
            // without blocking the UI thread; EDITRESULT 2 is the only value treated as a
            // confirmed edit.
            while (EditTextPage.EDITSTATE == 0)
            {
                await Task.Delay(20);
            }
            if (EditTextPage.EDITRESULT == 2)
            {

                // Appending "" turns a null EditResult into an empty string, so the comparison
                // below always has a string to compare.
                string newName = EditTextPage.EditResult + "";
                // A confirmed but unchanged name skips both the provider call and the refresh.
                if (newName != oldName)
                {
                    

                    await App.RunProcess(item.fsItem.Rename(newName, PocketFtpServer.Classes.StaticDB.Provider.PlatformID), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);

                    // The stored thumbnail is keyed by file name, so it is renamed from the old
                    // name to the new one to stay attached to the file.
                    if (StaticDB.WorkProvider.isThumbProvider) await StaticDB.WorkProvider.RenameFileThumb(oldName, newName);

                    RefreshList();
                }
            }
        }
        #endregion

        #region Cut item
        /// <summary>
        /// Puts a single item on the clipboard as a cut, replacing any earlier copy or cut.
        /// </summary>
        async void doCut(FileItem item)
        {
            // Every other item is deselected, so only the cut item can stay selected. The cut
            // item's own selection is left unchanged.
            foreach (FileItem other in _allFiles)
            {
                if (other != item)
                    other.IsSelected = false;
            }
            // Cut clears the copy/cut state and puts the item on the clipboard, so the paste
            // moves it and deletes the source only then; thumbnails and media DB entries are
            // removed by name afterwards, only when the work provider supports them.
            StaticDB.CopyCutClear();
            FileClipboard.AddCut(item);

            if (StaticDB.WorkProvider.isThumbProvider) await StaticDB.WorkProvider.DeleteFileThumb(item.Name);
            if (StaticDB.WorkProvider.isMediaDBProvider) await StaticDB.WorkProvider.DeleteFileDB(item.Name);

            RefreshList();
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Sets which entries of an item's context menu are visible, addressing each entry by its
        /// index in MainMenuControl. It first sets defaults (rename shown; thumbnail and the five
        /// sub-entries hidden), then applies the folder or file rules, then the type-specific and
        /// sharing rules. Upload and download are only ever hidden here, for folders; for files
        /// they keep whatever visibility the menu already had.
        /// </summary>
        private void updateMenuItems(MainMenuControl menu, FileItem item)
        {
            menu.File = item;
            #region "menu items"
            // These indices must match the order of entries in the menu control; reordering the
            // menu means updating every number here.
            int iRename = 3;
            int iUpload = 5;
            int iShare = 7;
            int iNoShare = 8;
            int iDelete = 4;
            int iDownload = 6;
            int iDisplShort = 14;
            int iThumb = 15;
            int iSkydrive_Sub = 16;
            int iDropbox_Sub = 17;
            int iGoogle_Sub = 18;
            int iYandex_Sub = 19;
            int iBox_Sub = 20;
            menu.ShowMenuItem(iRename, true);
            menu.ShowMenuItem(iThumb, false);
            menu.ShowMenuItem(iSkydrive_Sub, false);
            menu.ShowMenuItem(iDropbox_Sub, false);
            menu.ShowMenuItem(iGoogle_Sub, false);
            menu.ShowMenuItem(iYandex_Sub, false);
            menu.ShowMenuItem(iBox_Sub, false);
            if (item.IsFolder)
            {
                menu.ShowMenuItem(iUpload, false);
                menu.ShowMenuItem(iRename, false);
                menu.ShowMenuItem(iDelete, false);
                menu.ShowMenuItem(iDownload, false);
                menu.ShowMenuItem(iDisplShort, false);
                menu.ShowMenuItem(iThumb, false);
                // For folders owned by the SkyDrive, Dropbox or GoogleDrive providers, four of the
                // sub-entries are shown. iDropbox_Sub is not among them.
                if ((item.fsItem.Owner.TypeID == AllProviders.SkyDrive) ||
                    (item.fsItem.Owner.TypeID == AllProviders.Dropbox) ||
                    (item.fsItem.Owner.TypeID == AllProviders.GoogleDrive))
                {
                    menu.ShowMenuItem(iSkydrive_Sub, true);
                    menu.ShowMenuItem(iGoogle_Sub, true);
                    menu.ShowMenuItem(iYandex_Sub, true);
                    menu.ShowMenuItem(iBox_Sub, true);
                }
                else if ((item.fsItem.Owner.TypeID == AllProviders.MultiStorageProvder) && 
                            ((item.Name == "Local Storage") || (item.Name == "Phone's Storage") || (item.Name == "SD Card")))
                {
                    menu.ShowMenuItem(iGoogle_Sub, true); //only for external storage root folder now
                }
            }
            else
            {
                menu.ShowMenuItem(iDelete, true);
                menu.ShowMenuItem(iDisplShort, true);
                menu.ShowMenuItem(iGoogle_Sub, true);
                // A thumbnail entry appears for images on SkyDrive or Dropbox unless the name ends
                // with "__highres.jpg", compared case-insensitively. For example,
                // "Photo__HighRes.JPG" lowercases to a match, so it gets no entry.
                if (item.FileType == FileTypes.ftImage) //only for images now
                {
                    if ((item.fsItem.Owner.TypeID == AllProviders.SkyDrive) ||
                        (item.fsItem.Owner.TypeID == AllProviders.Dropbox))
                    {
                        if (!item.fsItem.Name.ToLower().EndsWith("__highres.jpg"))
                        {
                            menu.ShowMenuItem(iThumb, true);
                        }
                    }
                }
                // For videos on those two providers, the thumbnail entry appears only for names
                // ending in ".mp4" in any case.
                if (item.FileType == FileTypes.ftVideo)
                {
                    if ((item.fsItem.Owner.TypeID == AllProviders.SkyDrive) ||
                        (item.fsItem.Owner.TypeID == AllProviders.Dropbox))
                    {
                        if (item.fsItem.Name.ToLower().EndsWith(".mp4"))
                        {
                            menu.ShowMenuItem(iThumb, true);
                        }
                    }
                }
            }
            // The second group starts hidden. At most one of the CSV, music or archive branches
            // then applies, because they are chained with else-if. The share entries are decided
            // separately afterwards.
            int iEditCSV = 9;
            int iRefreshId3 = 10;
            int irefreshPlaylist = 11;
            int iMakeAlbumZip = 12;

            menu.ShowMenuItem(iEditCSV, false);
            menu.ShowMenuItem(iRefreshId3, false);
            menu.ShowMenuItem(irefreshPlaylist, false);
            menu.ShowMenuItem(iMakeAlbumZip, false);
            menu.ShowMenuItem(iShare, false);
            menu.ShowMenuItem(iNoShare, false);
            // CSV editing requires a ".csv" extension (for example "Data.CSV" lowercases to
            // ".csv") and a provider that can both create and read files.
            if ((Path.GetExtension(item.Name).ToLower() == ".csv")
                && StaticDB.Provider.CanCreateFiles
                && StaticDB.Provider.CanReadFiles)
            {
                menu.ShowMenuItem(iEditCSV, true);
            }
            else if ((item.FileType == FileTypes.ftMusic)
                && StaticDB.Provider.CanCreateFiles
                && StaticDB.Provider.CanReadFiles)
            {
                // For music, refreshing ID3 tags is hidden for Dropbox and SkyDrive owners and
                // shown for any other owner.
                if ((item.fsItem.Owner.TypeID == AllProviders.Dropbox) ||
                     (item.fsItem.Owner.TypeID == AllProviders.SkyDrive))
                {
                    menu.ShowMenuItem(iRefreshId3, false);
                }
                else
                {
                    menu.ShowMenuItem(iRefreshId3, true);
                }
                string extfile = Path.GetExtension(item.Name).ToLower();
                // Playlist refresh is offered only for .mp3, .m4r and .wma extensions.
                if ((extfile == ".mp3") || (extfile == ".m4r") || (extfile == ".wma"))
                    menu.ShowMenuItem(irefreshPlaylist, true);
            }
            else if ((item.FileType == FileTypes.ftArchive)
                && StaticDB.Provider.CanCreateFiles
                && StaticDB.Provider.CanReadFiles)
            {
                menu.ShowMenuItem(iMakeAlbumZip, true);
            }
            // The iDropbox_Sub entry is shown only for MP3 files owned by Dropbox, GoogleDrive or
            // SkyDrive. Its check is independent of the else-if chain above.
            if ((item.FileType == FileTypes.ftMusic)
                && (Path.GetExtension(item.Name).ToUpper() == ".MP3"))
            {
                if ((item.fsItem.Owner.TypeID == AllProviders.Dropbox) ||
                    (item.fsItem.Owner.TypeID == AllProviders.GoogleDrive) ||
                    (item.fsItem.Owner.TypeID == AllProviders.SkyDrive))
                {
                    menu.ShowMenuItem(iDropbox_Sub, true);
                }
            }
            if (StaticDB.Provider.CanShare)
            {
                // The condition is false only for a folder named "..", so with CanShare every file
                // and every other folder gets the share entry.
                if ((!item.IsFolder) || (item.Name != "..")) menu.ShowMenuItem(iShare, true);
            }
            // The un-share entry follows only the item's IsShared flag, regardless of the
            // provider's CanShare.
            if (item.fsItem.IsShared)
            {
                menu.ShowMenuItem(iNoShare, true);
            }
            #endregion
        }
        #endregion

        #region NewItem Creation
        /// <summary>
        /// Runs when the new-item menu opens. Entries 1 to 3 are collapsed and made visible again
        /// only when the current provider is SkyDrive or Dropbox; with no current provider they
        /// stay hidden. Entry 0 is never touched.
        /// </summary>
        void newitemOpened(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = sender as ContextMenu;
            ((cm.Items[1] as MenuItem)).Visibility = Visibility.Collapsed;
            ((cm.Items[2] as MenuItem)).Visibility = Visibility.Collapsed;
            ((cm.Items[3] as MenuItem)).Visibility = Visibility.Collapsed;
            if (StaticDB.MultiProvider.CurrentProvider != null)
            {
                if (StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.SkyDrive
                    || StaticDB.MultiProvider.CurrentProvider.TypeID == AllProviders.Dropbox)
                {
                    ((cm.Items[1] as MenuItem)).Visibility = Visibility.Visible;
                    ((cm.Items[2] as MenuItem)).Visibility = Visibility.Visible;
                    ((cm.Items[3] as MenuItem)).Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The new-item button only opens the context menu; the actual creation happens in the
        /// menu's item handlers.
        /// </summary>
        void newMenuClick(object sender, EventArgs e)
        {
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Creates a text file in the current path through the edit page, pre-filled with the
        /// default new-file name. Creation runs only when the user confirms a name that differs
        /// from that default, so accepting the default creates nothing.
        /// </summary>
        private async void newtxtFileClick(object sender, RoutedEventArgs e)
        {
            string orgitemName = AppResources.lbl_newfile;
            string itemName = orgitemName;

            EditTextPage.ShowView(AppResources.lbl_creatingnew, AppResources.mess_entercorrectname, itemName);
            NavigationService.Navigate(new Uri("/EditTextPage.xaml", UriKind.Relative));
            while (EditTextPage.EDITSTATE == 0)
            {
                await Task.Delay(20);
            }
            if (EditTextPage.EDITRESULT == 2)
            {

                itemName = EditTextPage.EditResult + "";
                if (itemName != orgitemName)
                {
                    // The new FtpFile points at the current provider and path, and CreateFile then
                    // runs through RunProcess before the list refreshes.
                    FtpFile fileitem = new FtpFile()
                        {
                            Name = itemName,
                            Path = StaticDB.Provider.CurrentPath,
                            Owner = StaticDB.Provider
                        };

                    await App.RunProcess(fileitem.CreateFile(null, true, "", PocketFtpServer.Classes.StaticDB.Provider.PlatformID), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);

                    RefreshList();
                }
            }
        }

        /// <summary>
        /// Returns the full path of the first name in the folder that does not exist yet, checked
        /// with File.Exists on the local file system. It tries "name.ext" first, then inserts a
        /// bracketed counter starting at 1. For example, if report.doc and report[1].doc both
        /// exist, it returns report[2].doc.
        /// </summary>
        private string GenerateSeqName(string path, string name, string ext)
        {
            int i = 1;
            string newname = Path.Combine(path, name + ext);
            while (File.Exists(newname))
            {
                newname = Path.Combine(path, name + "[" + i.ToString() + "]" + ext);
                i++;
            }

            return newname;
        }
        /// <summary>
        /// Creates a Word document by copying a template's bytes into a new file in the current
        /// path. The template path is fetched in a background process, and the file is created only
        /// when that path is neither empty nor null. Create is followed by FinishedCreating, and
        /// the list refreshes in every case.
        /// </summary>
        private async void newWordClick(object sender, RoutedEventArgs e)
        {
            FtpFile fileitem = new FtpFile()
                {
                    Name = AppResources.lbl_newdoc + ".doc",
                    Path = StaticDB.Provider.CurrentPath,
                    Owner = StaticDB.Provider
                };

            string path = await App.RunNeedProcessResult<string>(() => { return StaticDB.WorkProvider.Storage.GetWordTemplateFile(); }, null, this, "Creating documents...");

            if (path != "")
            {
                if (path != null)
                {
                    fileitem.Create(File.ReadAllBytes(path), true, new WPTcpConnections.FileSystemProviders.PlatformID[] { WPTcpConnections.FileSystemProviders.PlatformID.WinPhone });
                    fileitem.FinishedCreating();
                }
            }
            RefreshList();
        }

        /// <summary>
        /// Same flow as the Word handler, using the Excel template and an .xls name.
        /// </summary>
        private async void newExcelClick(object sender, RoutedEventArgs e)
        {
            FtpFile fileitem = new FtpFile()
                {
                    Name = AppResources.lbl_newexcel + ".xls",
                    Path = StaticDB.Provider.CurrentPath,
                    Owner = StaticDB.Provider
                };

            string path = await App.RunNeedProcessResult<string>(() => { return StaticDB.WorkProvider.Storage.GetExcelTemplateFile(); }, null, this, "Creating documents...");
            if (path != "")
            {
                if (path != null)
                {
                    fileitem.Create(File.ReadAllBytes(path), true, new WPTcpConnections.FileSystemProviders.PlatformID[] { WPTcpConnections.FileSystemProviders.PlatformID.WinPhone });
                    fileitem.FinishedCreating();
                }
            }
            RefreshList();
        }
        #endregion

        #region MultiFileSelection
        /// <summary>
        /// Edits ID3 tags of all selected MP3s in one pass: it reads each file's tags, seeds a
        /// single editor from the first file, waits for the tag page, and writes the edited values
        /// back to every file. Nothing happens unless the provider can both create and read files,
        /// and the encoding list and editor list are reset first.
        /// </summary>
        async void multiTagEditClick(object sender, RoutedEventArgs e)
        {
            if (StaticDB.Provider.CanCreateFiles && StaticDB.Provider.CanReadFiles)
            {
                FileItemEncoding.FileItemEncodings = null;
                EditIDTag.ListId3 = new ObservableCollection<ID3TagItemEditor>();

                // Selection keeps only selected non-folder items whose extension uppercases to
                // ".MP3", in _allFiles order.
                ObservableCollection<FileItem> mp3Files = new ObservableCollection<FileItem>(from x in _allFiles where ((x).IsSelected) && (!x.IsFolder) && Path.GetExtension(x.Name).ToUpper() == ".MP3" select x);
                if (mp3Files.Count == 0)
                {
                    await MBStatic.ShowError(AppResources.txt_NoMp3Selected);
                    return;
                }
                // The page's wait indicator is stopped before the encoding lookup and the per-file
                // processes take over.
                stopVisualWait();
                //trying to determinat the system encodng lagns for correct name visualisation
                string lang = System.Globalization.CultureInfo.CurrentUICulture.Name;
                // A UI culture starting with "ru" or "uk" loads the windows-1251 encoding list;
                // any other culture uses utf-8.
                if ((lang.Substring(0, 2) == "ru") || (lang.Substring(0, 2) == "uk"))
                {
                    FileItemEncoding.FileItemEncodings = await App.RunProcess<ObservableCollection<FileItemEncoding>>(FileItemEncoding.GetFileItemEncodings("windows-1251"), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);
                }
                else
                {
                    FileItemEncoding.FileItemEncodings = await App.RunProcess<ObservableCollection<FileItemEncoding>>(FileItemEncoding.GetFileItemEncodings("utf-8"), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);
                }


                // This loop builds one editor entry per file, its title starting as the file name
                // and its tag read from the provider. The counter i is reused as the index of the
                // write-back loop.
                PocketFtpServer.Mp3Handling.Mp3File fileitem;
                int i = 0;
                foreach (FileItem file in mp3Files)
                {
                    ID3TagItemEditor id3e = new ID3TagItemEditor()
                    {
                        Title = file.Name
                    };

                    fileitem = await App.RunProcess<PocketFtpServer.Mp3Handling.Mp3File>(PocketFtpServer.Mp3Handling.Mp3File.GetMp3File(file.Name, PocketFtpServer.Classes.StaticDB.Provider), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);
                    id3e.ID3Tag = fileitem.ID3Tag;


                    EditIDTag.ListId3.Add(id3e);
                }
                string strResult;

                // mp3Files holds at least one MP3 (checked above). The first file's tags seed the shared
                // editor.
                fileitem = await App.RunProcess<PocketFtpServer.Mp3Handling.Mp3File>(PocketFtpServer.Mp3Handling.Mp3File.GetMp3File(mp3Files[0].Name, StaticDB.Provider), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);
                // The shared editor starts from the first file's album, artist, title, comment,
                // year and picture.
                ID3TagItemEditor retID3 = new ID3TagItemEditor()
                {
                    Album = fileitem.Album,
                    Artist = fileitem.Artist,
                    Title = fileitem.Title,
                    Comments = fileitem.Comment,
                    Year = fileitem.Year,
                    Picture = fileitem.Picture
                };

                // A positive genre number is passed as an index; otherwise the free-text genre is
                // used. For example, GenreNumber 17 sets GenreIndex 17, while 0 falls back to the
                // Genre string.
                if (fileitem.GenreNumber > 0)
                {
                    retID3.GenreIndex = fileitem.GenreNumber;
                }
                else
                {
                    retID3.Genre = fileitem.Genre;
                }
                // Bit rate, track number and VBR flag are shown in the editor, but the write-back
                // loop below copies only album, artist, title, comment, year and picture.
                retID3.BitRate = fileitem.BitRate;
                retID3.TrackNum = fileitem.TrackNum;
                retID3.IsVbr = fileitem.IsVbr;

                EditIDTag.ID3Tag = retID3;
                EditIDTag.EDITSTATE = 0;

                NavigationService.Navigate(new Uri("/EditIDTag.xaml", UriKind.Relative));
                // Same polling wait for the tag editor (its state from an earlier visit cleared
                // above); only EDITRESULT 2 writes tags back to the files.
                while (EditIDTag.EDITSTATE == 0)
                {
                    await Task.Delay(20);
                }
                if (EditIDTag.EDITRESULT == 2)
                {
                    retID3 = EditIDTag.ID3Tag as ID3TagItemEditor;

                    // Each file is re-read from the provider before writing, and then receives the
                    // same edited values. All selected files therefore end up sharing one album,
                    // artist, title, comment, year and picture.
                    for (i = 0; i < mp3Files.Count; i++)
                    {
                        fileitem = await App.RunProcess<PocketFtpServer.Mp3Handling.Mp3File>(PocketFtpServer.Mp3Handling.Mp3File.GetMp3File(mp3Files[i].Name, StaticDB.Provider), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, null, this);

                        fileitem.Album = retID3.Album;
                        fileitem.Artist = retID3.Artist;
                        fileitem.Title = retID3.Title;
                        fileitem.Comment = retID3.Comments;
                        fileitem.Year = retID3.Year;

                        // A null picture in the edited tag is reported to the media DB as "REM"
                        // and removed from the file, otherwise "NEW" and written to it.
                        if (retID3.Picture == null)
                        { strResult = "REM"; fileitem.Picture = null; }
                        else
                        {
                            strResult = "NEW";
                            fileitem.Picture = retID3.Picture;
                        }

                        // Tags are written first. When the work provider keeps a media DB, its
                        // entry is then updated, keyed by the new title, with the REM or NEW
                        // marker and the picture URL.
                        await App.RunProcess(fileitem.WriteId3(), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, "Writing " + fileitem.Title, this);
                        if (StaticDB.WorkProvider.isMediaDBProvider) await App.RunProcess(StaticDB.WorkProvider.EditFileDB(fileitem.Title, strResult, fileitem.PictureURL), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, "Updating Zune DB " + fileitem.Title, this);
                    }
                    // The media-metadata reload flag is raised once after all files are written,
                    // followed by a single refresh.
                    StaticDB.ReloadMediaMeta = true;
                    RefreshList();
                }
            }
        }

        /// <summary>
        /// The multi-select button only opens the context menu of bulk operations.
        /// </summary>
        void mutliOperClick(object sender, EventArgs e)
        {
            multiContextMenu.IsOpen = true;
        }
        #endregion

        #region sorting
        void sortButtonClick(object sender, EventArgs e)
        {
            sortMenu.IsOpen = true;
        }
        /// <summary>
        /// Tapping the active sort type flips SortAscDesc between 0 and 1; tapping a different type
        /// switches to it and keeps the current direction. For example, sorting by name ascending
        /// (0), tapping name gives 1, and then tapping another type keeps 1. Settings are saved,
        /// every SortMenuItem is told it changed, and the list is re-sorted.
        /// </summary>
        void sortClicked(object sender, MouseButtonEventArgs e)
        {
            SortMenuItem selsort = (sender as Grid).DataContext as SortMenuItem;
            if (selsort.SortType == Settings.SortType)
            {
                if (Settings.SortAscDesc == 0)
                {
                    Settings.SortAscDesc = 1;
                }
                else
                {
                    Settings.SortAscDesc = 0;
                }
            }
            else
            {
                Settings.SortType = selsort.SortType;
            }
            Settings.SaveSettings();
            foreach (SortMenuItem smi in SortMenuItems)
            {
                smi.Changed();
            }
            // Sorting builds a new collection and assigns it to _allFiles, so the list must be
            // rebound to it on the next line.
            _allFiles = new ObservableCollection<FileItem>(SortMenuItem.SortMenu((from x in _allFiles select x).ToList<FileItem>()));
            this.lstFiles.ItemsSource = _allFiles;
        }
        #endregion

        #region adding providers
        void addProviderClick(object sender, RoutedEventArgs e)
        {

            addNewProvider();
        }

        /// <summary>
        /// Adding a provider is handled entirely by the AddProvider page this navigates to.
        /// </summary>
        void addNewProvider()
        {
            NavigationService.Navigate(new Uri("/AddProvider.xaml", UriKind.Relative));
        }
        #endregion
        #endregion
        /// <summary>
        /// Tapping the path scrolls back to the first item; this is ignored while the page is busy
        /// or when the list is empty.
        /// </summary>
        private void pathTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (IsBusy) return;
            if (_allFiles.Count > 0)
            {
                this.lstFiles.ScrollTo(_allFiles[0]);
            }
        }

        /// <summary>
        /// Zips the selected items into a new archive in the current path. It collects the
        /// selection, asks for a name, creates an empty archive, and adds each item through its
        /// owning provider's AddToZip event. The media-metadata reload flag is set before any of
        /// this.
        /// </summary>
        async private void menuAddToZipClicked(object sender, RoutedEventArgs e)
        {
            StaticDB.ReloadMediaMeta = true;

            Dictionary<FileItem, string> FilesToAdd = new Dictionary<FileItem, string>();

            foreach (FileItem file in _allFiles)
            {
                if (file.IsSelected) FilesToAdd.Add(file, file.Name);
            }

            FileItem curfile;
            // With exactly one item selected, its own name is offered as the default, so
            // "song.mp3" becomes "song.mp3.zip" after the extension check. Any other count offers
            // the generic archive name.
            if (FilesToAdd.Count == 1) curfile = FilesToAdd.FirstOrDefault().Key;
            else curfile = new FtpFile() { Name = AppResources.lbl_archive + ".zip", Path = StaticDB.Provider.CurrentPath, Owner = StaticDB.Provider };
            string strreturn = await App.ShowNeedMessageInputAsync(AppResources.lbl_enter_name, curfile.Name, this);

            // A null or empty answer cancels before anything is created.
            if (String.IsNullOrEmpty(strreturn)) return;

            // The extension check ignores case, so "Backup.ZIP" is kept as entered, while "Backup"
            // becomes "Backup.zip".
            if (Path.GetExtension(strreturn.ToLower()) != ".zip") strreturn += ".zip";

            FtpFile NewArchive = new FtpFile() { Name = strreturn, Path = StaticDB.Provider.CurrentPath, Owner = StaticDB.Provider };

            bool? Result = false;

            // The UTF-8 byte count equals the character count only when every character is ASCII.
            // A name such as "é.zip" (é takes two bytes) shows the cannot-create message and sets
            // Result to null, so no items are added.
            if (System.Text.UTF8Encoding.UTF8.GetByteCount(NewArchive.Name) == NewArchive.Name.Length)
                Result = await App.RunNeedProcessResult<bool?>(() => { return NewArchive.Create(new byte[0], false, new WPTcpConnections.FileSystemProviders.PlatformID[] { PocketFtpServer.Classes.StaticDB.Provider.PlatformID }); }, null, this, "Creating archive");
            else
            {
                App.ShowMessageAsync(AppResources.msg_cannotcreatearchive);
                Result = null;
            }

            // Items are added only when creating the empty archive returned true. A false or null
            // result skips the adding, the refresh and the log entry.
            if (Result == true)
            {

                // For each item, a handler is attached to its owner's AddToZip event before
                // AddItemToArchive and detached right after. The local-archive handler is used
                // when the archive's storage is a WindowsProvider, and the other handler
                // otherwise. SkyDrive owners expose the event with their own OnDownloadItem
                // delegate type.
                foreach (FileItem file in FilesToAdd.Keys)
                {
                    {
                        FtpFile file1 = file as FtpFile;
                        if (file1.fsItem.Owner.TypeID == AllProviders.SkyDrive)
                        {
                            (file1.fsItem.Owner as SkydriveProvider).AddToZip += ((NewArchive.Owner as IFileArchiver).Storage is WindowsProvider) ? new SkydriveProvider.OnDownloadItem(MainPage_AddItemToLocalArchive) : new SkydriveProvider.OnDownloadItem(MainPage_AddItemToArchive);
                        }
                        else
                        {
                            (file1.fsItem.Owner).AddToZip += ((NewArchive.Owner as IFileArchiver).Storage is WindowsProvider) ? new WPTcpConnections.FileSystemProviders.OnAddFileToZip(MainPage_AddItemToLocalArchive) : new WPTcpConnections.FileSystemProviders.OnAddFileToZip(MainPage_AddItemToArchive);
                        }
                        // The entry descriptor is the item name, "||", then the item path followed
                        // by "//". For example, "a.txt" in "/docs" gives "a.txt||/docs//".
                        file1.AddItemToArchive(NewArchive, FilesToAdd[file] + "||" + file1.Path + "//");
                        if (file1.fsItem.Owner.TypeID == AllProviders.SkyDrive)
                        {
                            (file1.fsItem.Owner as SkydriveProvider).AddToZip -= ((NewArchive.Owner as IFileArchiver).Storage is WindowsProvider) ? new SkydriveProvider.OnDownloadItem(MainPage_AddItemToLocalArchive) : new SkydriveProvider.OnDownloadItem(MainPage_AddItemToArchive);
                        }
                        else
                        {
                            // Removing a newly created delegate works because C# delegate equality
                            // compares the target and the method, so it detaches the instance
                            // attached above.
                            file1.fsItem.Owner.AddToZip -= ((NewArchive.Owner as IFileArchiver).Storage is WindowsProvider) ? new WPTcpConnections.FileSystemProviders.OnAddFileToZip(MainPage_AddItemToLocalArchive) : new WPTcpConnections.FileSystemProviders.OnAddFileToZip(MainPage_AddItemToArchive);

                        }
                    }
                }

                // After the list refreshes, providers with a bookmark ID get an "addzip" log entry
                // carrying the archive's full path under the current folder.
                RefreshList();

                if (!String.IsNullOrEmpty(StaticDB.Provider.BookmarkID))
                {
                    await App.RunProcess(StaticDB.Provider.WriteLogMessage("addzip", StaticDB.Provider.BookmarkID, StaticDB.Provider.CurrentPath + "/" + strreturn, StaticDB.Provider.PlatformID), PocketFtpServer.Classes.StaticDB.Provider.PlatformID, new IProcessEvent[] { new Classes.HelperClasses.DefaultProcessEvent() }, "Creating archive", this);
                }
            }
        }
    }
}
