/*
 * Keeps the app's list of download jobs and the counters shown for them. On construction it makes
 * sure the downloads, ftp, ftp/Downloads and jobs folders exist in isolated storage, rebuilds one
 * DownloadItem per file in jobs, and starts them all when auto-start is on. A DispatcherTimer
 * checks every 10 seconds whether the clock is inside the scheduler's start–stop window and, if
 * so, starts every item. Each item's PropertyChanged recomputes DoneJobs and ActiveJobs, which
 * this service republishes through its own PropertyChanged. Items call NotMyFile back to find file
 * names used by other jobs.
 */
using Microsoft.Phone.Controls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Collections.Generic;
using PocketFtpServer.Resources;
using System.IO.IsolatedStorage;

namespace PocketFtpServer.Classes.Downloader
{
    public class DownloadService:INotifyPropertyChanged
    {
        /// <summary>
        /// Number of items whose IsDone is true, written only by UpdateCounters.
        /// </summary>
        private int _doneJobs;

        //donejobs which have isDone equal true
        public int DoneJobs
        {
            get
            {
                return _doneJobs; 
            }
            set
            {
                _doneJobs = value;
                OnPropertyChanged("DoneJobs");
            }
        }


        /// <summary>
        /// Number of items whose IsDownloading is true, written only by UpdateCounters.
        /// </summary>
        private int _activeJobs;
        
        //activeJobs which have isDownloading equal true
        public int ActiveJobs
        {
            get
            {
                return _activeJobs;
            }
            set
            {
                _activeJobs = value;
                OnPropertyChanged("ActiveJobs");
            }
        }
        
        //AllDownloads-binding property representing ObservableCollection DownloadItems
        public ObservableCollection<DownloadItem> AllDownloads = new ObservableCollection<DownloadItem>();

        //constructor creating timer
        public DownloadService()
        {
            // DispatcherTimer ticks on the UI thread, so schedulerTimer_Tick and StartAll run there.
            schedulerTimer = new DispatcherTimer();
            // The window is checked at this granularity, so downloads can start up to 10 seconds
            // after the start time.
            schedulerTimer.Interval = TimeSpan.FromSeconds(10);
            schedulerTimer.Tick += schedulerTimer_Tick;
            schedulerTimer.Start();

            // The folders must exist before loadDownloads lists jobs and before items write their
            // files.
            checkFolder();
            loadDownloads();
            // Loaded items raise no change on their own, so this fills DoneJobs and ActiveJobs
            // once from what was loaded.
            item_PropertyChanged(null, null);
            if (Settings.AutoStartDownloads)
                StartAll();
        }

        //scheduler timer
        private DispatcherTimer schedulerTimer;

        //starts all downloads when the time is inside the scheduled window
        private void schedulerTimer_Tick(object sender, EventArgs e)
        {
            if (!Settings.UseScheduler)
            {
                return;
            }


            // A window within one day, e.g. 08:00–18:00: at 12:00 all items start, and IsStarted
            // stops StartAll from repeating on every later tick inside the window.
            if ((!IsStarted) && (Settings.StartTime.TimeOfDay < Settings.StopTime.TimeOfDay) && (DateTime.Now.TimeOfDay >= Settings.StartTime.TimeOfDay) && (DateTime.Now.TimeOfDay <= Settings.StopTime.TimeOfDay))
            {
                IsStarted = true;
                StartAll();
                return;
            }

            // A window that crosses midnight, e.g. 22:00–06:00: 23:00 and 05:00 are both inside
            // it. This branch does not test IsStarted, so StartAll runs on each tick in the
            // window; items already downloading or done return at once from continueDownload.
            if (Settings.StartTime.TimeOfDay > Settings.StopTime.TimeOfDay)
            {
                if ((DateTime.Now.TimeOfDay >= Settings.StartTime.TimeOfDay) || (DateTime.Now.TimeOfDay <= Settings.StopTime.TimeOfDay))
                {
                    IsStarted = true;
                    StartAll();
                    return;
                }
            }

            // Outside the window, or when start equals stop, the flag is cleared so the next entry
            // into a window starts the downloads again.
            IsStarted = false;
        }

        //settings for itemDownload
        private static AppSettings Settings
        {
            get
            {
                // Requires Application.Current to be the App instance.
                return (Application.Current as App).Settings;
            }
        
        }

        //true while the scheduler has started the downloads
        private bool IsStarted;

        //onpropertychaged for binding
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        //function create folders if not exist
        private void checkFolder()
        {
            using(IsolatedStorageFile userStore=IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!userStore.DirectoryExists("downloads"))
                {
                    userStore.CreateDirectory("downloads");
                }
                if (!userStore.DirectoryExists("ftp"))
                {
                    userStore.CreateDirectory("ftp");
                }
                if (!userStore.DirectoryExists("ftp/Downloads"))
                {
                    userStore.CreateDirectory("ftp/Downloads");
                }
                if (!userStore.DirectoryExists("jobs"))
                {
                    userStore.CreateDirectory("jobs");
                }
            }
        }

        //remove downloadItem information from jobs and remove from allDownloads
        public void DeleteJob(DownloadItem item)
        {
            // Removes the job file and any partial file under downloads.
            item.DeleteJob();
            // Unsubscribed so the removed item no longer drives the counters.
            item.PropertyChanged -= item_PropertyChanged;
            AllDownloads.Remove(item);
        }

        //load download item based on downloads *jobs* file name
        private void loadDownloads()
        {
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Each file name is a task name, the GUID given by AddNewDownload.
                string[] fileNames = userStore.GetFileNames("jobs/*.*");
                foreach (string file in fileNames)
                {
                    // A failing constructor skips that job only, so the rest still load.
                    try
                    {
                        // An empty file name keeps the name stored in the job file; an unreadable
                        // job file makes the item delete itself and set IsDeleted, so it is not
                        // listed.
                        DownloadItem item = new DownloadItem(file, "", this);
                        item.PropertyChanged += item_PropertyChanged;
                        if (!item.IsDeleted)
                        {
                            AllDownloads.Add(item);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        //update counters when an item changes
        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateCounters(); //this could potentialy result in slowing down performance
        }

        //start all downloads
        public void StartAll()
        {
            foreach (DownloadItem item in AllDownloads)
            {
                item.StartDownloading();
            }
        }

        //stop all downloads
        public void StopAll()
        {
            foreach (DownloadItem item in AllDownloads)
            {
                item.StopDownloading();
            }
        }

        //AddNewDownload object to AllDownloads
        public void AddNewDownload(string url, string filename)
        {
            // No job file exists for a fresh GUID, so the given filename is used as is when not
            // empty.
            DownloadItem item = new DownloadItem(Guid.NewGuid().ToString(), filename, this);
            item.Url = url;
            item.PropertyChanged += item_PropertyChanged;
            AllDownloads.Add(item);
            if (Settings.AutoStartDownloads)
                item.StartDownloading();
        }

        //onpropertychanged eventhandler for binding
        public event PropertyChangedEventHandler PropertyChanged;

        //remove finished downloads and refresh doneJobs jobsActive
        internal void ClearDownloaded()
        {
            // Copied to a list because removing from AllDownloads while enumerating it would
            // throw.
            List<DownloadItem> toDelete = AllDownloads.Where(x => x.IsDone).ToList();
            foreach (DownloadItem item in toDelete)
            {
                // Finished files were already moved to ftp/Downloads, so only the job file goes.
                item.DeleteJob();
                AllDownloads.Remove(item);
            }
            UpdateCounters();
        }

        //update counter
        private void UpdateCounters()
        {
            DoneJobs = AllDownloads.Count(x => x.IsDone);
            ActiveJobs = AllDownloads.Count(x => x.IsDownloading);
        }

        //true when another job uses the same file name
        internal bool NotMyFile(string fileName, DownloadItem downloadItem)
        {
            // True when some item with a different TaskName has the same FileName as downloadItem;
            // e.g. two jobs both named "b.zip" each get true.
            return AllDownloads.Count(x => (x.TaskName != downloadItem.TaskName) && x.FileName == downloadItem.FileName) > 0;
        }
    }
}
