/*
 * Builds the main menu entries and keeps the downloads entry's counters in step with the download
 * service. GenerateMainMenu returns six items in a fixed order, each with a resource title, an
 * icon path and a MenuTags command stored as int. The downloads entry is a DownloadMenuItem: it
 * turns on HasCounters and copies DoneJobs and ActiveJobs into Counter1 and Counter2 whenever
 * StaticDB.Downloader raises PropertyChanged. FileTypeToOpacityConverter turns an int into an
 * opacity for one-way bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PocketFtpServer.Resources;

namespace PocketFtpServer.Classes
{
    public class MainMenuItem:INotifyPropertyChanged
    {
        public string Title { get; set; }
        public int Command { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// False unless the item is a DownloadMenuItem.
        /// </summary>
        public bool HasCounters { get; set; }

        private int _counter1;
        /// <summary>
        /// Raises PropertyChanged so a bound view updates when the count changes.
        /// </summary>
        public int Counter1
        {
            get
            {
                return _counter1;
            }
            set
            {
                _counter1 = value;
                OnPropertyChanged("Counter1");
            }
        }
        private int _counter2;
        public int Counter2
        {
            get
            {
                return _counter2;
            }
            set
            {
                _counter2 = value;
                OnPropertyChanged("Counter2");
            }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        
        public MainMenuItem()
        {
            HasCounters = false;
        }

        /// <summary>
        /// A new list and new items are built on each call, so every caller gets its own copies.
        /// </summary>
        public static List<MainMenuItem> GenerateMainMenu()
        {
            List<MainMenuItem> items = new List<MainMenuItem>();
            MainMenuItem item = new MainMenuItem();
            item.Title = AppResources.txt_ftpserver;
            // Stored as int, so the menu's handler compares it against MenuTags values cast the
            // same way.
            item.Command = (int)MenuTags.CmdFolder;
            item.Icon = "Assets/UI/files.png";
            items.Add(item);

            item = new MainMenuItem();
            item.Title = AppResources.txt_settings;
            item.Icon = "Assets/UI/settings.png";
            item.Command = (int)MenuTags.CmdSettings;
            items.Add(item);

            item = new MainMenuItem();
            item.Title = AppResources.txt_addprovider;
            item.Icon = "Assets/UI/settings.png";
            item.Command = (int)MenuTags.CmdAddProvider;
            items.Add(item);
            
            // Constructing this item subscribes to StaticDB.Downloader, so the download service
            // must exist before the menu is generated.
            item = new DownloadMenuItem();
            item.Title = AppResources.txt_downloads;
            item.Icon = "Assets/UI/downloads.png";
            item.Command = (int)MenuTags.CmdDownloads;
            items.Add(item);

            item = new MainMenuItem();
            item.Title = AppResources.txt_Help;
            item.Icon = "Assets/Menu/appbar.question.png";
            item.Command = (int)MenuTags.CmdHelp;
            items.Add(item);

            item = new MainMenuItem();
            item.Title = AppResources.txt_about;
            item.Icon = "Assets/UI/info.png";
            item.Command = (int)MenuTags.CmdAbout;
            items.Add(item);

            return items;
        }

        //property changed event for binding
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class DownloadMenuItem : MainMenuItem
    {
        //constructor for main menu item with counters
        public DownloadMenuItem()
        {
            HasCounters = true;
            // Any property change on the service refreshes both counters, whichever property name
            // it carries.
            StaticDB.Downloader.PropertyChanged += Downloader_PropertyChanged;
            // Fills the counters now, as the service raises nothing until some job changes.
            Downloader_PropertyChanged(null,null);
        }

        //update value view binding
        private void Downloader_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Counter1 holds finished jobs and Counter2 running ones; DoneJobs 3 and ActiveJobs 1
            // give 3 and 1.
            Counter1 = StaticDB.Downloader.DoneJobs;
            Counter2 = StaticDB.Downloader.ActiveJobs;
        }
    }

    public class FileTypeToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed int; 0 gives 0.0 (hidden), any other number, e.g. 5, gives
            // 1.0.
            if ((int)value == 0)
            {
                return 0.0;
            }
            else
            {
                return 1.0;
            } 
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion back is not supported, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
