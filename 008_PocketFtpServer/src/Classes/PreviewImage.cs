/*
 * Holds one picture for a full-screen viewer, exposing a bindable Source that starts as a bundled
 * loading placeholder, may then show the item's thumbnail, and ends as the decoded full image.
 * LoadImage starts the chain: if the provider reports a thumbnail, it is downloaded on a
 * background task and shown first, and the full image load is then started from the UI dispatcher;
 * otherwise the full load starts at once. The full image is buffered into memory off the UI thread
 * and decoded on the UI scheduler. A CancellationTokenSource created per load is checked between
 * steps and canceled by UnloadImage, which also restores the placeholder.
 */
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Microsoft.Phone;
using System.Threading;
using System;
using System.Diagnostics;
using System.Windows;



namespace PocketFtpServer.Classes
{
    public class PreviewImage : INotifyPropertyChanging, INotifyPropertyChanged
    {
        public String Img_src;

        /// <summary>
        /// The main image; _thumbSource is only a fallback that the Source getter returns while
        /// this is null.
        /// </summary>
        private BitmapSource _source;

        /// <summary>
        /// One shared instance with an empty property name, which by the INotifyPropertyChanging
        /// convention means any property may change.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        /// <summary>
        /// IsLoading is set by LoadImage. Both flags are cleared by UnloadImage, and the decode
        /// step sets IsLoaded.
        /// </summary>
        bool IsLoaded;
        bool IsLoading;
        private System.IAsyncResult _asyncResult;

        private BitmapSource _thumbSource;

        public FileItem PictureFile { get; set; }
        /// <summary>
        /// Replaced by each LoadImage call and canceled by UnloadImage; the loader tasks check it
        /// before and during each read.
        /// </summary>
        CancellationTokenSource cancelation = new CancellationTokenSource();

        public PreviewImage()
        {
            ResetImage();
        }

        /// <summary>
        /// Points Source at the bundled placeholder, at construction and after every unload.
        /// </summary>
        void ResetImage()
        {
            Source = new BitmapImage(new Uri("Assets/loading.png", UriKind.Relative));
        }
        /// <summary>
        /// The setter raises Source as well, since the Source getter can return this value.
        /// </summary>
        public BitmapSource ThumbnailSource
        {
            get
            {
                return _thumbSource;
            }
            set
            {
                _thumbSource = value;
                this.SendPropertyChanged("ThumbnailSource");
                this.SendPropertyChanged("Source");
            }
        }
        /// <summary>
        /// Returns _source unless it is null and a thumbnail has been set, in which case the
        /// thumbnail stands in.
        /// </summary>
        public BitmapSource Source
        {
            get
            {
                if (_source == null && _thumbSource != null)
                {
                    return _thumbSource;
                }
                return _source;
            }
            set
            {

                _source = value;
                this.SendPropertyChanged("Source");
            }
        }

        PicView _viewWindow;

        /// <summary>
        /// A call while a load is running or already finished returns at once, so repeated calls
        /// start only one load; after UnloadImage clears both flags, a call starts over with a
        /// fresh cancellation source.
        /// </summary>
        public void LoadImage(PicView viewWindow)
        {
            _viewWindow = viewWindow;
            if (IsLoaded || IsLoading)
            {
                return; // уже загружена или на загрузке
            }

            IsLoading = true;
            cancelation = new CancellationTokenSource(); // новый источник для задачи


            // Items with a provider thumbnail show it first, and the thumbnail task then starts
            // the full image load.
            if (PictureFile.fsItem.HasThumbnail)
            {
                StartLoadThumbnail();
            }
            else
            {
                StartLoadFullImage();
            }
        }

        /// <summary>
        /// Downloads the thumbnail on a pool task, shows it, then hands off to the full image load;
        /// unless canceled, StartLoadFullImage is reached through the dispatcher whether the
        /// thumbnail succeeded, was null or threw.
        /// </summary>
        void StartLoadThumbnail()
        {
            Task loadThumbnailTask = new Task(
                       async () =>
                       {
                           try
                           {
                               using System.IO.Stream res = await PictureFile.fsItem.Owner.OpenThumbnail(PictureFile.fsItem);

                               // A cancel during the open stops here, before anything is shown or
                               // the full load is started.
                               if (cancelation.IsCancellationRequested)
                               {
                                   return;
                               }

                               if (res != null)
                               {
                                   var ms = new System.IO.MemoryStream();
                                   // Read in 4096-byte chunks with a cancel check before each
                                   // chunk, so a cancel ends a slow download within one chunk.
                                   byte[] buff = new byte[4096];
                                   int read = 0;
                                   while (true)
                                   {
                                       if (cancelation.IsCancellationRequested)
                                       {
                                           return;
                                       }

                                       read = res.Read(buff, 0, buff.Length);
                                       if (read == 0)
                                       {
                                           break;
                                       }
                                       else
                                       {
                                           ms.Write(buff, 0, read);
                                       }

                                   }

                                   if (cancelation.IsCancellationRequested)
                                   {
                                       return;
                                   }

                                   // The BitmapImage is built on the UI thread; the buffered
                                   // stream is rewound first so SetSource starts at byte zero.
                                   Deployment.Current.Dispatcher.BeginInvoke(() =>
                                   {
                                       ms.Seek(0, SeekOrigin.Begin);
                                       BitmapImage bitmap = new BitmapImage();
                                       bitmap.SetSource(ms);
                                       Source = bitmap;

                                       // Called inside the dispatcher callback so that
                                       // StartLoadFullImage runs on the UI thread and captures its
                                       // synchronization context for the decode step.
                                       StartLoadFullImage(); //запустит после инита

                                   }
                       );
                               }
                               else
                               {
                                   Deployment.Current.Dispatcher.BeginInvoke(() => StartLoadFullImage()); //запустит напрямую
                               }
                           }
                           catch
                           {
                               // A thumbnail that cannot be opened or read is skipped: the full
                               // image is still loaded, from the UI thread as above.
                               Deployment.Current.Dispatcher.BeginInvoke(() => StartLoadFullImage());
                           }
                       }, cancelation.Token);

            loadThumbnailTask.Start();
        }

        /// <summary>
        /// Buffers the full image on a pool task, then decodes it on the scheduler captured here;
        /// it has to be called on the UI thread, since FromCurrentSynchronizationContext throws
        /// where no synchronization context is set.
        /// </summary>
        void StartLoadFullImage()
        {
            // Returns before any task is created if the load was canceled meanwhile, for example
            // between the thumbnail and this call.
            if (cancelation.IsCancellationRequested)
            {
                return;
            }

            // This is the UI scheduler when called from LoadImage or the dispatcher. The decode
            // below runs on it.
            TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            Task loadimageTask = new Task(
                async() =>
                        {
                            try
                            {
                                System.IO.Stream res = null;

                                // The provider opens the full image; when it returns null, the
                                // using block disposes nothing and the null check skips the read,
                                // leaving Source unchanged.
                                res = await PictureFile.fsItem.Owner.OpenFullImage(PictureFile.fsItem);


                                Debug.WriteLine("Start Load :" + PictureFile.fsItem.Name);

                                // The stopwatch and the Debug lines only time and trace the load
                                // in debug output.
                                Stopwatch stopwatch = new Stopwatch();
                                stopwatch.Start();
                                using (res)
                                if (res != null)
                                {


                                    if (cancelation.IsCancellationRequested)
                                    {
                                        return;
                                    }


                                    var ms = new MemoryStream();
                                    byte[] buff;

                                    buff = null;


                                    // Network storage is read in 4096-byte chunks,
                                    // and all other storage in 32768-byte chunks.
                                    if (PictureFile.fsItem.Owner.StorageType != WPTcpConnections.FileSystemProviders.FileSystemStorageTypes.fstNetwork)
                                    {
                                        buff = new byte[32768];
                                    }
                                    else
                                    {
                                        buff = new byte[4096];
                                    }

                                    int read;
                                    while (true)
                                    {
                                        // A cancel between chunks releases the partial buffer and
                                        // exits without touching Source or the flags.
                                        if (cancelation.IsCancellationRequested)
                                        {
                                            ms.Dispose();
                                            return;
                                        }

                                        read = res.Read(buff, 0, buff.Length);
                                        if (read == 0)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            ms.Write(buff, 0, read);
                                            Debug.WriteLine(PictureFile.fsItem.Name + " ,load progress:" + res.Position.ToString());
                                        }
                                    }

                                    stopwatch.Stop();

                                    Debug.WriteLine("End Load :" + PictureFile.fsItem.Name + ",load time :" + stopwatch.Elapsed);

                                    if (cancelation.IsCancellationRequested)
                                    {
                                        ms.Dispose();
                                        return;
                                    }
                                    ms.Seek(0, SeekOrigin.Begin);

                                    Debug.WriteLine("End Seek :" + PictureFile.fsItem.Name);

                                    // Awaited so the last trace line follows the decode; passing
                                    // the token means a cancel before the UI task starts skips it,
                                    // and the await then throws into the outer catch.
                                    await Task.Factory.StartNew(() =>
                                    {
                                        try
                                        {

                                            // DecodeJpeg scales the picture down to fit within
                                            // 2000 by 2000 pixels, which bounds memory for large
                                            // photos.
                                            Source = PictureDecoder.DecodeJpeg(ms, 2000, 2000);
                                            ms.Dispose();
                                        }
                                        catch { }

                                        // Set whether or not decoding succeeded, so LoadImage does
                                        // not retry a picture that failed to decode until
                                        // UnloadImage clears the flags.
                                        IsLoaded = true;
                                        IsLoading = false;
                                    },
                    cancelation.Token, TaskCreationOptions.None, uiScheduler);

                                    Debug.WriteLine("End Decode :" + PictureFile.fsItem.Name);
                                }
                            }
                            catch
                            {
                            }
                        }, cancelation.Token
                       );

            loadimageTask.Start();

        }


        #region INotifyPropertyChanging Members
        public event PropertyChangingEventHandler PropertyChanging;

        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        protected virtual void SendPropertyChanging()
        {
            if (this.PropertyChanging != null)
            {
                PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// No event is raised when nothing is subscribed.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Cancels only while nothing has loaded yet, since a finished load has nothing left to
        /// stop. It then drops the decoded image, clears both flags so the next LoadImage starts
        /// over, shows the placeholder again, and forces a garbage collection so the released
        /// bitmap memory can be reclaimed at once.
        /// </summary>
        internal void UnloadImage()
        {
            if (IsLoaded == false)
            {
                cancelation.Cancel();
            }
            if (_source != null)
            {
                try
                {
                    _source = null;
                }
                catch
                {
                }
            }
            IsLoaded = false;
            IsLoading = false;
            ResetImage();

            GC.Collect();

        }
    }
}
