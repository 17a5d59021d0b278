using System.IO;
using System.Linq;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using PocketFtpServer.Classes;

namespace PocketFtpServer
{
    /// <summary>
    /// The members the media version of the open-file handler (MainPage.FileList.cs) and Goto (MainPage.NavigationAndAppBar.cs) use.
    /// </summary>
    public partial class MainPage : PhoneApplicationPage
    {
        TempFileCache _tempFileCache;

        // Made on first use, so the store is created only when a download asks for it
        TempFileCache _cacheProvider
        {
            get { return _tempFileCache ?? (_tempFileCache = new TempFileCache()); }
        }

        async void OpenFolder(FileItem item)
        {
            if (await doChangeFolder(item.Name))
                LoadFiles(false);
        }

        /// <summary>
        /// Scrolls the list to the playing track, which Goto has opened the folder of.
        /// </summary>
        void SelectFoundFile()
        {
            AudioTrack track = BackgroundAudioPlayer.Instance.Track;
            FileItem found = track == null || track.Source == null ? null : _allFiles.FirstOrDefault(x => x.Name == Path.GetFileName(track.Source.LocalPath));
            if (found != null)
                lstFiles.ScrollTo(found);
        }

        void ClearBackStack()
        {
            while (NavigationService.BackStack.Any())
                NavigationService.RemoveBackEntry();
        }
    }
}
