/*
 * Builds the list of sort choices for a menu, and orders file listings by the choice saved in the
 * app settings. GetSortMenu makes five items whose SortType values 0 to 4 match the cases that
 * SortMenu tests against Settings.SortType. Settings.SortAscDesc picks ascending (0) or descending
 * (1). SortMenu reads both settings through the running App on every call. Each ordering first
 * groups entries by folder flag and by the up-folder entry, then by the chosen key, and uses names
 * to break ties.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Windows;
using PocketFtpServer.Resources;

namespace PocketFtpServer.Classes
{
    public class SortMenuItem : INotifyPropertyChanged
    {
        #region Public Data

        public string Title { get; set; }
        public int SortType { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Settings casts Application.Current to App, so it only resolves while the running
        /// application is that App class.
        /// </summary>
        static AppSettings Settings
        {
            get
            {
                return ((App)Application.Current).Settings;
            }
        }
        #endregion

        /// <summary>
        /// Changed raises PropertyChanged for Title and for SortType so a bound view re-reads both
        /// values; it does nothing when no handler is attached.
        /// </summary>
        public void Changed()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Title"));
                PropertyChanged(this, new PropertyChangedEventArgs("SortType"));
            }
        }
        /// <summary>
        /// The SortType numbers here must stay in step with the cases in SortMenu, and the list
        /// order is the menu order; the titles come from the localized resources.
        /// </summary>
        public static List<SortMenuItem> GetSortMenu()
        {
            List<SortMenuItem> sortMenu = new List<SortMenuItem>();
            SortMenuItem item = null;

            item = new SortMenuItem();
            item.Title = AppResources.txt_sort_name;
            item.SortType = 0;
            sortMenu.Add(item);

            item = new SortMenuItem();
            item.Title = AppResources.txt_sort_size;
            item.SortType = 1;
            sortMenu.Add(item);

            item = new SortMenuItem();
            item.Title = AppResources.txt_sort_created;
            item.SortType = 2;
            sortMenu.Add(item);

            item = new SortMenuItem();
            item.Title = AppResources.txt_sort_modified;
            item.SortType = 3;
            sortMenu.Add(item);

            item = new SortMenuItem();
            item.Title = AppResources.txt_sort_bytype;
            item.SortType = 4;
            sortMenu.Add(item);

            return sortMenu;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds and returns a new list. OrderBy on booleans puts false before true, so
        /// !x.IsFolder puts folders first, and !(FileType == ftUpFolder) puts the up-folder entry
        /// first within its group. For example, a folder "b", a file "a.txt" and an up-folder that
        /// is a folder come out as up-folder, then "b", then "a.txt".
        /// </summary>
        internal static List<FileItem> SortMenu(List<FileItem> files)
        {
            if (Settings.SortType == 0 && Settings.SortAscDesc == 0)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (x.Name)).ToList();
            }
            else if (Settings.SortType == 0 && Settings.SortAscDesc == 1)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenByDescending(x => (x.Name)).ToList();
            }
            if (Settings.SortType == 1 && Settings.SortAscDesc == 0)
            {
                // Entries of equal size fall back to name order. The descending case flips only
                // the size key, so names stay ascending.
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (x.Size)).ThenBy(x => (x.Name)).ToList();
            }
            else if (Settings.SortType == 1 && Settings.SortAscDesc == 1)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenByDescending(x => (x.Size)).ThenBy(x => (x.Name)).ToList();
            }
            if (Settings.SortType == 2 && Settings.SortAscDesc == 0)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (x.fsItem.CreateTime)).ThenBy(x => (x.Name)).ToList();
            }
            else if (Settings.SortType == 2 && Settings.SortAscDesc == 1)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenByDescending(x => (x.fsItem.CreateTime)).ThenBy(x => (x.Name)).ToList();
            }
            if (Settings.SortType == 3 && Settings.SortAscDesc == 0)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (x.fsItem.ChangeTime)).ThenBy(x => (x.Name)).ToList();
            }
            else if (Settings.SortType == 3 && Settings.SortAscDesc == 1)
            {
                return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenByDescending(x => (x.fsItem.ChangeTime)).ThenBy(x => (x.Name)).ToList();
            }
            if (Settings.SortType == 4 && Settings.SortAscDesc == 0)
            {
                // Sorting by type swaps the first two keys, so the up-folder entry leads even over
                // folders, and then entries are grouped by extension. Path.GetExtension gives ""
                // for a name without a dot, so in ascending order such names come before ".doc".
                return files.OrderBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (!x.IsFolder)).ThenBy(x => (Path.GetExtension(x.Name))).ThenBy(x => (x.Name)).ToList();
            }
            else if (Settings.SortType == 4 && Settings.SortAscDesc == 1)
            {
                return files.OrderBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (!x.IsFolder)).ThenByDescending(x => (Path.GetExtension(x.Name))).ThenBy(x => (x.Name)).ToList();
            }


            // Any other combination of settings, such as SortType 5 or SortAscDesc 2, falls back
            // to folders first in ascending name order.
            return files.OrderBy(x => (!x.IsFolder)).ThenBy(x => !(x.FileType == FileTypes.ftUpFolder)).ThenBy(x => (x.Name)).ToList();
        }

    }
}
