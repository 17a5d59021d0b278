/*
 * Wraps a file-system item from a storage provider for display in a list. Name, path, size, folder
 * and sharing state are read straight from the wrapped item, and the class adds a selection flag
 * and a lazily loaded thumbnail. Reading Thumbnail creates an empty BitmapImage once and returns
 * it at once, while a background task fills it in later on the UI dispatcher, either from a
 * thumbnail URI or from a stream the owning provider opens. Each loader checks _cancelLoad, which
 * StopLoadThumbnail sets and the next read of Thumbnail clears again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace PocketFtpServer.Classes
{
    public class FileItem : INotifyPropertyChanged
    {
        private BitmapImage _thumbnail;
        /// <summary>
        /// The wrapped provider item; the pass-through properties and the thumbnail loaders read it
        /// without null checks, so it must be set before any of them is used.
        /// </summary>
        public WPTcpConnections.FileSystemProviders.FileSystemItem fsItem { get; set; }
        public string Name
        {
            get {
                return fsItem.Name;
            }            
        }

        public string FullPath
        {
            get {
                return fsItem.FullPath;
            }
        }

        public long Size
        {
            get {
                return fsItem.FileSize;
            }            
        }

        public FileTypes FileType { get; set; }

        /// <summary>
        /// Set when the media file carries title fields (titled video and music).
        /// </summary>
        public bool hasFields { get; set; }

        /// <summary>
        /// Whatever the opener of the item keeps with it (its position in the listed files).
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// True only for items whose provider type is fsiFolder; any other item type counts as a
        /// file here.
        /// </summary>
        public bool IsFolder
        {
            get{
                return fsItem.Type == WPTcpConnections.FileSystemProviders.FileSystemItemType.fsiFolder;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FileItem()
        {
        }
        private bool _isSelected;

        private String _extension;
        public string Extension
        {
            get
            {
                return _extension;
            }          
        }

        /// <summary>
        /// The setter raises IsSelected on every assignment, even when the value is unchanged, so a
        /// bound control is always told to refresh.
        /// </summary>
        public bool IsSelected
        {
            get
            {               
                return _isSelected;
            }
            set
            {             
                _isSelected = value;
                Notify("IsSelected");
            }
        }

        public bool IsShared
        {
            get
            {
                return fsItem.IsShared;
            }
        }

        private bool _isDefaultThumbloaded = false;



        /// <summary>
        /// Every read goes through getThumbnail, so the first time a binding reads this property is
        /// also when loading starts.
        /// </summary>
        public BitmapImage Thumbnail
        {
            get
            {
                return getThumbnail();
            }
        }

        /// <summary>
        /// Returns the cached bitmap, creating it and starting one of three loaders on the first
        /// call; later calls return the same object, which the loader fills in place so a bound
        /// Image shows the picture once its source is set. For a folder the first call returns
        /// null, and an item with neither a direct thumbnail nor HasThumbnail keeps a blank bitmap.
        /// </summary>
        private BitmapImage getThumbnail()
        {
           // Cleared on every read, so reading Thumbnail after StopLoadThumbnail, which also
           // dropped the cached bitmap, starts a fresh load.
           _cancelLoad =false;
            if (_thumbnail == null)
            {
                _thumbnail = new BitmapImage();

                if (fsItem.Type == WPTcpConnections.FileSystemProviders.FileSystemItemType.fsiFolder)
                {
                    return null;
                }
                else if (fsItem.IsDirectThumbnail)
                {     
                    // The pool task only hops onto the UI dispatcher, because BitmapImage
                    // properties must be set on the UI thread.
                    Task.Run(() => {
                    
                             Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                // StopLoadThumbnail may have nulled _thumbnail before this runs.
                                if (StaticDB.StopAll || _cancelLoad)
                                {
                                    return;
                                }
                                // BackgroundCreation lets the image decode off the UI thread and
                                // DelayCreation defers creation until it is needed;
                                // DecodePixelWidth 90 decodes to 90 pixels wide to keep list
                                // thumbnails small in memory.
                                _thumbnail.CreateOptions = BitmapCreateOptions.BackgroundCreation | BitmapCreateOptions.DelayCreation;
                                
                                _thumbnail.DecodePixelWidth = 90;
                                _thumbnail.UriSource = new Uri(fsItem.Thumbnail, UriKind.RelativeOrAbsolute);
                               
                            }

                            );
                        }
                    );
                }
                else if (fsItem.HasThumbnail && (fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.Dropbox ||
                    fsItem.Owner.TypeID == WPTcpConnections.FileSystemProviders.AllProviders.GoogleDrive))
                {
                    // Dropbox and Google Drive thumbnails: the provider stream itself is handed to
                    // SetSource on the UI thread, with no copy.
                    Task.Run(
                            async () =>
                            {
                                System.IO.Stream res = null;
                                if (!_cancelLoad)
                                {
                                    // Skipped when a stop was already requested, leaving res null
                                    // so nothing further happens.
                                    res = await fsItem.Owner.OpenThumbnail(fsItem);
                                }

                                if (res != null && res.Length > 0)
                                {
                                    FileItem item = this;

                                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                    {
                                        // Checked again on the UI thread because StopLoadThumbnail
                                        // may run between the download and this callback.
                                        if (item._cancelLoad)
                                        {
                                            return;
                                        }
                                        try
                                        {
                                            //делать нечего значит не работает BitmapCreateOptions.BackgroundCreation | BackgroundCreation
                                            if (res.Length > 0) //Работает не редко - "Value does not fall within the expected range."
                                            {                                                   
                                                // A decode failure is swallowed by the empty catch
                                                // and leaves the blank bitmap in place.
                                                item._thumbnail.SetSource(res);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                );
                                }
                                else
                                    if (res != null && res.Length == 0) //нет файла.
                                    {
                                        try
                                        {
                                            res.Close();
                                        }
                                        catch { }
                                    }                               
                            }
                        );
                }
                else if (fsItem.HasThumbnail)
                {
                    // Other providers: the stream is copied into a MemoryStream and closed on the
                    // background thread, so only the in-memory copy crosses to the UI thread and
                    // the provider stream is released before decoding.
                    Task.Run(
                         async () =>
                         {
                             System.IO.Stream res = null;
                             if (!_cancelLoad)
                             {
                                 res = await fsItem.Owner.OpenThumbnail(fsItem);
                             }

                             if (res != null && res.Length > 0)
                             {
                                 FileItem item = this;
                                 var ms = new System.IO.MemoryStream();
                                 res.CopyTo(ms);                                                          
                                 res.Close();

                                 // Rewound so SetSource reads from the first byte.
                                 ms.Seek(0, System.IO.SeekOrigin.Begin);
                                
                                 // A stop requested during the copy drops the copy without
                                 // touching the UI thread.
                                 if (_cancelLoad)
                                 {
                                     return;
                                 }
                                 Deployment.Current.Dispatcher.BeginInvoke(() =>
                                     {
                                         if (item._cancelLoad)
                                         {
                                             return;
                                         }
                                         try
                                         {
                                             //делать нечего значит не работает BitmapCreateOptions.BackgroundCreation | BackgroundCreation
                                             if (ms.Length >0) //Работает не редко - "Value does not fall within the expected range."
                                             {
                                                 item._thumbnail.SetSource(ms);
                                                 
                                             }
                                         }
                                         catch
                                         {
                                         }
                                     }
                                 );
                             }
                             else
                                 if (res != null && res.Length == 0) //нет файла.
                                 {
                                     try
                                     {
                                         res.Close();
                                     }
                                     catch { }
                                 }
                         });
                }              
            }

            return _thumbnail;
        }


        /// <summary>
        /// The getter returns the item itself and the setter ignores its value; this gives bindings
        /// a property name, Self, that NotifySelected can raise to make templates bound to the
        /// whole item re-evaluate.
        /// </summary>
        public FileItem Self
        {
            get { return this; }
            set { }
        }

        /// <summary>
        /// Raises both names without assigning IsSelected, so bindings on the item itself and on
        /// its selection flag refresh together.
        /// </summary>
        public void NotifySelected()
        {
            Notify("Self");
            Notify("IsSelected");
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void Notify(string propName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Public flag shared with the loader tasks and their dispatcher callbacks; set by
        /// StopLoadThumbnail and cleared by each read of Thumbnail.
        /// </summary>
        public bool _cancelLoad = false;

        /// <summary>
        /// Clearing UriSource detaches the URI from a bitmap already shown, and nulling the field
        /// makes the next Thumbnail read build a new bitmap and start loading again.
        /// </summary>
        public void StopLoadThumbnail()
        {
            _cancelLoad = true;
            if (_thumbnail != null)
            {
                _thumbnail.UriSource = null;
                _thumbnail = null;
            }
        }
    }
}
