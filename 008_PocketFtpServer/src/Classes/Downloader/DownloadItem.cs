using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PocketFtpServer.Resources;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;

namespace PocketFtpServer.Classes.Downloader
{
    /// <summary>
    /// Represents one queued download. Its state is kept in the job file "jobs\&lt;TaskName&gt;"
    /// and its partial data in "downloads\&lt;FileName&gt;" until finishDownload moves it to
    /// "ftp\Downloads".
    /// </summary>
    public class DownloadItem: INotifyPropertyChanged
    {
        private int version = 1;
        /// <summary>
        /// Request timeout in milliseconds: 15000 is 15 seconds for each HttpWebRequest.
        /// </summary>
        public int TimeOut = 15 * 1000;
        private DownloadService _owner;

        //returns app settings
        public AppSettings Settings
        {
            get
            {
                return (Application.Current as App).Settings;
            }
        }

        //resets default values
        public DownloadItem()
        {
            _totalSize = 0;
            _downloadedSize = 0;
            _speed = 0;
            _isDone = false;
            _isDownloading = false;
            _statusText = "";
            _fileName = "";
        }

        //download item constructor load data from file taskName
        public DownloadItem(string taskName, string fileName , DownloadService owner):this()
        {
            // Loads saved state when a job file exists. Otherwise the fields keep the defaults set
            // by the parameterless constructor.
            _owner = owner;
            _taskName = taskName;
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (userStore.FileExists("jobs/" + taskName))
                {
                    using (BinaryReader source = new BinaryReader(userStore.OpenFile("jobs/" + taskName, FileMode.Open)))
                    {
                        try
                        {
                            // A truncated or malformed job file makes BinaryReader throw. The item
                            // is then marked deleted, and DownloadService leaves it out of the
                            // list.
                            loadFromStream(source);
                        }
                        catch
                        {
                            //when load is problem, mark this item to be deleted
                            IsDeleted = true;
                        }
                    }
                }

                // Removes the job file and any partial file of an unreadable job. _fileName here
                // is whatever was read before the failure. Errors are ignored so that construction
                // still completes.
                if (IsDeleted)
                {
                    try
                    {
                        if (userStore.FileExists("jobs/" + _taskName))
                        {
                            userStore.DeleteFile("jobs/" + _taskName);
                        }
                        if (userStore.FileExists("downloads/" + _fileName))
                        {
                            userStore.DeleteFile("downloads/" + _fileName);
                        }
                    }
                    catch { }
                }
            }
            //from database fileName was empty, try use value from factory
            if (_fileName == "")
            {
                // The caller's fileName is used only when the job file gave none. loadDownloads
                // passes "", so loaded jobs keep their stored name.
                _fileName = fileName;
            }
        }

        //url value, when changed update download item and save it
        private string _url;

        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                // Setting Url derives the file name and writes the job file at once, so a new item
                // is saved as soon as its URL is assigned.
                _url = value;
                getFileFromUrl();
                //after change url update url field name,filename and savetask
                OnPropertyChanged("Url");
                OnPropertyChanged("FileName");
                // BinaryWriter.Write(string) throws on null, so _url, _fileName and _statusText
                // must not be null at this point.
                SaveTask();
            }
        }

        //regenerate filename from url or default unknow name
        private void getFileFromUrl()
        {
            
            // Any failure, such as a null _url, is swallowed and leaves _fileName unchanged.
            try
            {
                
                if (_fileName == "")
                {
                    int i = _url.LastIndexOf("/");
                    if (i != -1)
                    {
                        string str = _url.Remove(0, i + 1);
                        updateFileName(str);
                    }
                    else
                    {
                        updateFileName("UnknowName");
                    }
                }
                else
                {
                    // A caller-supplied name gets an index suffix instead. For example, "a.txt"
                    // becomes "a[1].txt".
                    makeUniqueFileName(_fileName);
                }
            }
            catch
            {

            }
            
        }

        private string _fileName;

        //getter setter filename

        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        private long _totalSize;

        //getter setter totalsize

        public long TotalSize
        {
            get
            {
                return _totalSize;
            }
            set
            {
                _totalSize = value;
                OnPropertyChanged("TotalSize");
            }
        }

        private long _downloadedSize;

        //getter setter downloadsize

        public long DownloadedSize {
            get
            {
                return _downloadedSize;
            }
            set
            {
                //not implement property changed because it could screw up with download thread and WebResponse Length response
                _downloadedSize = value;
            }
        }

        private int _retries;

        //getter setter retires
         
        public int Retries
        {
            get
            {
                return _retries;
            }
            set { _retries = value;
                OnPropertyChanged("Retries");
            }
        }

        private bool _isDone;

        //getter setter is done and called onpropertychanged isdone
        public bool IsDone
        {
            get
            {
                return _isDone;
            }
            set { _isDone = value;
                OnPropertyChanged("IsDone");
            }
        }

        private string _statusText;

        //getter setter _statusText and called onpropertychage statustext

        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set { 
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        private double _speed;

        //return speed text
        public string Speed
        {
            get
            {
                // Values below 1 MiB (1048576) are shown in KiB. For example, 512000 gives
                // "500.00" followed by the txt_fm_Kbps text.
                if (_speed < 1024 * 1024) return string.Format("{0:n2}{1}", (_speed / 1024), AppResources.txt_fm_Kbps);
                else return string.Format("{0:n2}{1}", (_speed / 1024 / 1024), AppResources.txt_fm_Mbps);     
            }
        }

        /// <summary>
        /// This is the UI thread's dispatcher. The download task runs on a pool thread and uses it
        /// to raise bound property changes.
        /// </summary>
        private Dispatcher Dispatcher
        {
            get
            {
                return Deployment.Current.Dispatcher;
            }
        }

        //evaluete progress position to screen 
        public int Progress
        {
            get
            {
                // Returns 0 until data arrives, and while the size is unknown (-1). For example,
                // 5242880 of 10485760 bytes gives 50.
                if (_downloadedSize == 0 || _totalSize <= 0)
                {
                    return 0;
                }
                else
                {
                    return (int)Math.Round((double)_downloadedSize / _totalSize * 100);
                }
            }
        }

        //return string with progress position to screen
        public string ProgressText
        {
            get
            {
                // Shows both sizes in MiB with two decimals, each followed by txt_fm_Mb. For
                // example, 5242880 and 10485760 bytes show as 5.00 and 10.00.
                return string.Format("{0:n2}{2} / {1:n2}{2}", _downloadedSize / 1024d / 1024d, _totalSize / 1024d / 1024d, AppResources.txt_fm_Mb);
            }
        }

        //property changed interface used for binding
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isDownloading;

        //true while the item is downloading
        public bool IsDownloading
        {
            get
            {
                return _isDownloading;
            }
            set {
                _isDownloading = value;
                OnPropertyChanged("IsDownloading");
            }
        }

        /// <summary>
        /// A new source is created on each start. StopDownloading cancels it, and the read loop
        /// checks it between buffers.
        /// </summary>
        private CancellationTokenSource _localToken;
        private string _taskName;

        //task name, also the name of the job file
        public string TaskName
        {
            get
            {
                return _taskName;
            }
        }

        //call property changed
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        //
        //this function load source file data for download item
        //
        private void loadFromStream(BinaryReader reader)
        {
            // Field order and types must match saveToStream exactly. The stored version is read,
            // but nothing here branches on it.
            version = reader.ReadInt32();
            _url = reader.ReadString();
            _fileName = reader.ReadString();
            _totalSize = reader.ReadInt64();
            _downloadedSize = reader.ReadInt64();
            _retries = reader.ReadInt32();
            _statusText = reader.ReadString();            
        }

        //
        //this function crate task and start download process, operate with localtask and responses
        //
        private void continueDownload()
        {
            // A running or finished item is not started again.
            if (_isDownloading || _isDone) return;

            // A job saved with every byte already written is marked done without sending a
            // request.
            if (_totalSize > 0 && _downloadedSize == _totalSize)
            {
                IsDone = true;
                return;
            }

            if (this.Settings.UseScheduler)
            {
                // Handles a stop time earlier in the day than the start time. For example, with
                // start 22:00 and stop 06:00, starts are blocked from 06:00 to 22:00 inclusive.
                if ((this.Settings.StopTime.TimeOfDay < this.Settings.StartTime.TimeOfDay) && (DateTime.Now.TimeOfDay >= this.Settings.StopTime.TimeOfDay) && (DateTime.Now.TimeOfDay <= this.Settings.StartTime.TimeOfDay))
                {
                    StatusText = AppResources.txt_DissabledByScheduler;
                    return;
                }

                // Handles a window within one day. For example, with start 08:00 and stop 18:00,
                // starts are blocked at or before 08:00 and at or after 18:00. Equal start and
                // stop times pass both checks.
                if (this.Settings.StopTime.TimeOfDay > this.Settings.StartTime.TimeOfDay)
                {
                    if ((DateTime.Now.TimeOfDay >= this.Settings.StopTime.TimeOfDay) || (DateTime.Now.TimeOfDay <= this.Settings.StartTime.TimeOfDay))
                    {
                        StatusText = AppResources.txt_DissabledByScheduler;
                        return;
                    }
                }
            }

            // Set before the task starts, so a second StartDownloading call returns at the guard.
            IsDownloading = true;

            _localToken = new CancellationTokenSource();
            StatusText = AppResources.txt_Connecting;

            // StartNew with an async lambda returns a Task<Task> that nothing awaits. Errors not
            // caught inside the lambda (a dropped connection, a failed write) end the download
            // below with their message.
            Task.Factory.StartNew(async () => {
                    //skip all exceptions create HttpWebRequest based on url
                    System.Net.HttpWebResponse myHttpWebResponse;
                    HttpWebRequest myHttpWebRequest;
                    try
                    {
                        myHttpWebRequest = (HttpWebRequest)WebRequest.Create(_url);
                    }
                    catch (Exception ex)
                    {
                        // Runs on the UI thread. Because _isDownloading is cleared, the item can
                        // be started again.
                        Dispatcher.BeginInvoke(() =>
                        {
                            _isDownloading = false;
                            StatusText = ex.Message;
                        });
                        return;
                    }
                    // Resumes from the saved byte count with a Range header. The int cast limits
                    // the offset to 2147483647 bytes.
                    if (_downloadedSize > 0)
                    {
                        myHttpWebRequest.AddRange((int)_downloadedSize);
                    }
                    myHttpWebRequest.Timeout = TimeOut;
                    myHttpWebRequest.AllowReadStreamBuffering = false;
                    await Task.Delay(1000);
                    //request response
                    Task<WebResponse> getResponseTask = myHttpWebRequest.GetResponseAsync();
                    try
                    {
                        myHttpWebResponse = (HttpWebResponse)await getResponseTask;
                        // The size is taken from the first response only. ContentLength is -1 when
                        // the server sends no length, and the later checks for _totalSize > 0 then
                        // treat the size as unknown.
                        if (_totalSize == 0)
                        {
                            _totalSize = myHttpWebResponse.ContentLength;
                            Dispatcher.BeginInvoke(() =>
                            {
                                OnPropertyChanged("TotalSize");
                                OnPropertyChanged("DownloadedSize");
                                OnPropertyChanged("Progress");
                                OnPropertyChanged("ProgressText");
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            _isDownloading = false;
                            StatusText = ex.Message;
                        });
                        return;
                    }
                    //ready to read
                    Dispatcher.BeginInvoke(() =>
                    {
                        StatusText = AppResources.txt_Downloading;
                    });

                    //prepare buffer
                    byte[] buf = new byte[1024 * 128];

                    //time of the last speed measurement
                    DateTime lastSpeedTime;
                    lastSpeedTime = DateTime.Now;
                    // Speed is measured from oldPos, the byte count at lastSpeedTime.
                    long oldPos = _downloadedSize;
                    int bytesRead, count;

                    using (Stream reader = myHttpWebResponse.GetResponseStream())
                    {
                        // The loop ends on completion, on cancellation, or on a short read when
                        // the size is unknown.
                        while (!IsDone && !_localToken.IsCancellationRequested)
                        {
                            //full read buffer
                            int toRead = buf.Length;
                            bytesRead = 0;
                            // One ReadAsync may return fewer bytes than asked for. Reading
                            // continues until the 131072-byte buffer is full or the stream returns
                            // 0.
                            while (toRead > 0) //can be readed only part of buffer
                            {
                                count = await reader.ReadAsync(buf, bytesRead, toRead);
                                if (count > 0)
                                {
                                    bytesRead += count;
                                    toRead -= count;
                                }
                                else
                                    break; //end of file, cannot write empty buffer
                            }
                            // If cancellation happens mid-buffer, those bytes are dropped and not
                            // counted. The next resume requests them again from _downloadedSize.
                            if (_localToken.IsCancellationRequested) break;
                            //write data to file
                            writeToDestination(buf, bytesRead);
                            // writeToDestination seeks to _downloadedSize, so the count must be
                            // raised only after the write.
                            DownloadedSize += bytesRead;
                            // Once more than a second has passed, _speed becomes the number of
                            // bytes received since the last sample.
                            if ((DateTime.Now - lastSpeedTime).TotalSeconds > 1)
                            {
                                //notify speed changed
                                Dispatcher.BeginInvoke(() =>
                                {
                                    OnPropertyChanged("Speed");
                                });

                                _speed = _downloadedSize - oldPos;
                                oldPos = _downloadedSize;
                                lastSpeedTime = DateTime.Now;
                            }

                            ////if we have file size
                            if (_totalSize > 0)
                            {
                                ////calc progress bar to screen
                                Dispatcher.BeginInvoke(() =>
                                {
                                    OnPropertyChanged("DownloadedSize");
                                    OnPropertyChanged("Progress");
                                    OnPropertyChanged("ProgressText");
                                });
                                ////if readed all file size change status is done
                                if (DownloadedSize == _totalSize)
                                {
                                    // The field is set directly so that the loop sees it at once.
                                    // The notification goes through the dispatcher.
                                    _isDone = true;
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        OnPropertyChanged("IsDone");
                                        StatusText = AppResources.txt_Done;
                                    });
                                    // Moves the file out of "downloads" on the pool thread before
                                    // the loop exits; the finished job is saved once its name and
                                    // status are set.
                                    finishDownload();
                                    Dispatcher.BeginInvoke(SaveTask);
                                    break;
                                }
                            }
                            else
                            {
                                //else we not have file size cannot calc progress bar to screen
                                Dispatcher.BeginInvoke(() =>
                                {
                                    OnPropertyChanged("DownloadedSize");
                                    OnPropertyChanged("Progress");
                                    OnPropertyChanged("ProgressText");
                                });
                                //if buffer was not filled the file is at its end
                                if (bytesRead < buf.Length)
                                {
                                    // Without a known size, a buffer shorter than 131072 bytes is
                                    // taken as the end of the data.
                                    _isDone = true;
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        OnPropertyChanged("IsDone");
                                        StatusText = AppResources.txt_Done;
                                    });
                                    finishDownload();
                                    Dispatcher.BeginInvoke(SaveTask);
                                    break;
                                }
                            }
                        }
                    }
                    // Runs after every exit from the loop, including cancellation, so the item can
                    // be started again.
                    Dispatcher.BeginInvoke(() =>
                    {
                        IsDownloading = false;
                    });
            }).Unwrap().ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                // The item can be started again, from what was written.
                IsDownloading = false;
                StatusText = t.Exception.InnerException.Message;
            }), TaskContinuationOptions.OnlyOnFaulted);
        }

        //create or truncate the download file
        private void resetFileSize()
        {
            // FileMode.Create empties an existing file. The stream closes at once and leaves a
            // zero-length file.
            string path = "downloads/" + _fileName;
            //open user store
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                //open file in mode dl file
                using (IsolatedStorageFileStream dest = userStore.OpenFile(path, FileMode.Create, FileAccess.ReadWrite))
                {
                }
            }
        }

        //
        //this function takes the filename from a content disposition value
        //
        private void regenerateFileName(string contentDisposition)
        {
            // Takes the non-space text after "filename=". For example, "attachment;
            // filename=report.pdf" gives "report.pdf". The ".+?" needs at least one character
            // before "filename=". Quotes are kept and later become '_' in updateFileName.
            var pattern = new Regex(".+?filename=(\\S+)\\s*");
            MatchCollection matches = pattern.Matches(contentDisposition);
            if (matches.Count > 0 && matches[0].Groups.Count >= 2)
            {
                updateFileName(matches[0].Groups[1].Value);
            }
            else
            {
                updateFileName("downloadedFile");
            }
        }

        //
        //make filename unique among the other jobs
        //
        private void makeUniqueFileName(string newFileName)
        {
            string oldFileName = newFileName;

            int index = 1;
            // For example, "a.txt" with index 1 becomes "a[1].txt".
            _fileName = Path.GetFileNameWithoutExtension(newFileName) + string.Format("[{0}]", index) + Path.GetExtension(newFileName);

            // Loops while another job in the owner's list has the same FileName as this item.
            while (_owner.NotMyFile(oldFileName, this)) //check if other job not use same filename
            {
                _fileName = Path.GetFileNameWithoutExtension(newFileName) + string.Format("[{0}]", index) + Path.GetExtension(newFileName);
                index++;
            }
        }

        //
        //update filename to a free name in the ./downloads folder
        //
        private void updateFileName(string newFileName)
        {
            //from filename remove bad chars
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            // Each invalid character becomes '_'. For example, "a:b?.txt" becomes "a_b_.txt".
            foreach (char invalidChar in invalidFileNameChars)
            {
                if (newFileName.Contains(invalidChar))
                {
                    newFileName = newFileName.Replace(invalidChar, '_');
                }
            }

            //open user store for application
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                //tmp name is new name
                var tmpName = newFileName;

                //test exist file and generate new name
                int index = 1;
                // Only files already in "downloads" are checked. For "a.txt", the first clash
                // tries "a[1].txt", then "a[2].txt".
                while (userStore.FileExists("downloads/" + tmpName))
                {
                    tmpName = Path.GetFileNameWithoutExtension(newFileName) + string.Format("[{0}]", index) + Path.GetExtension(newFileName);
                    index++;
                }

                //change file name in object
                _fileName = tmpName;
                // _fileName changes at once for the calling thread. The bound FileName is updated
                // later on the UI thread.
                Dispatcher.BeginInvoke(() => { FileName = tmpName; });
            }
        }

        //
        //when the file is downloaded move it from the downloads folder to the shared ftp\Downloads folder
        //
        private void finishDownload()
        {
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                //create necessary folders
                if (!userStore.DirectoryExists("ftp/Downloads"))
                {
                    userStore.CreateDirectory("ftp/Downloads");
                }

                //generate name
                var tmpName = _fileName;

                //fix exist
                int i = 1;
                while (userStore.FileExists("ftp/Downloads/" + tmpName))
                {
                    tmpName = Path.GetFileNameWithoutExtension(_fileName) + string.Format("[{0}]", i) + Path.GetExtension(_fileName);
                    i++;
                }

                Dispatcher.BeginInvoke(() => { FileName = tmpName; });
                // The source still uses the old _fileName, because the FileName assignment above
                // is only queued on the dispatcher.
                userStore.MoveFile("downloads/" + _fileName, "ftp/Downloads/" + tmpName);
            }
        }

        //
        //write data to file
        //
        private void writeToDestination(byte[] buf, int count)
        {
            // SaveTask stores the count from before this buffer, because DownloadedSize is raised
            // afterwards. A resume fetches this buffer again, and the seek overwrites it.
            string path = ("downloads/" + _fileName);

            // If another job holds the same name, a new free name is picked before writing.
            if (_owner.NotMyFile(_fileName, this))
            {
                updateFileName(_fileName);
                path = "downloads/" + _fileName;
            }

            //
            //write bytes on download end in seek mode
            //
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // OpenOrCreate with Seek writes at offset _downloadedSize and overwrites any bytes
                // beyond it left by an earlier interrupted run.
                using (IsolatedStorageFileStream dest = userStore.OpenFile(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    dest.Seek(_downloadedSize, SeekOrigin.Begin);
                    dest.Write(buf, 0, count);
                }
            }

            //save task
            SaveTask();
        }

        //
        //switch off task
        //
        public void StopDownloading()
        {
            // Cancel only sets the flag. The read loop notices it once the current buffer is
            // filled or the stream ends, and the task then clears IsDownloading.
            if (_isDownloading && _localToken != null)
            {
                _localToken.Cancel();
            }
        }

        //
        //switch on task //continue
        //
        public void StartDownloading()
        {
            continueDownload();
        }

        //
        //save task file to isolate storage
        //
        public void SaveTask()
        {
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create replaces the whole job file on every save.
                using (BinaryWriter output = new BinaryWriter(userStore.OpenFile("jobs/" + _taskName, FileMode.Create)))
                {
                    saveToStream(output);
                }
            }
        }

        //
        //function writes variables to the stream
        //
        private void saveToStream(BinaryWriter writer)
        {
            // The layout is int version, string url, string file name, long total, long
            // downloaded, int retries, string status. It must match loadFromStream.
            writer.Write(version);
            writer.Write(_url);
            writer.Write(_fileName);
            writer.Write(_totalSize);
            writer.Write(_downloadedSize);
            writer.Write(_retries);
            writer.Write(_statusText);
        }

        //
        //function delete job file and partly downloaded file
        //
        public void DeleteJob()
        {
            // A finished file already moved to "ftp\Downloads" is kept.
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (userStore.FileExists("jobs/" + _taskName))
                {
                    userStore.DeleteFile("jobs/" + _taskName);
                }
                if (userStore.FileExists("downloads/" + _fileName))
                {
                    userStore.DeleteFile("downloads/" + _fileName);
                }
            }
        }

        /// <summary>
        /// Set when the job file could not be read. DownloadService does not list such items.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// What the download list shows of the job (its template binds the item itself).
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", _fileName, ProgressText, Speed, _statusText);
        }
    }
}
