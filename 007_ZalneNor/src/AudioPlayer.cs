using System;
using System.Windows;
using Microsoft.Phone.BackgroundAudio;
using System.Diagnostics;
using AudioSourcesLib;

namespace ZalneNor
{
    /// <summary>
    /// Provides the ability to control media playback and manage the user's queue of audio tracks.
    /// 
    /// The Microsoft.Phone.BackgroundAudio.AudioPlayer manages an AudioTrackCollection, with helper methods for
    /// producing background audio experiences. The track queue consists of three sections:
    /// 
    /// 1. Previous Track (0 or 1 track)
    /// 2. Current Track (0 or 1 track)
    /// 3. Upcoming Tracks (0 or more tracks)
    /// 
    /// When a track is being played and the Microsoft.Phone.BackgroundAudio.PlayerState is PlayerState.Playing or PlayerState.Paused,
    /// the Previous and Current sections will each contain a track. When playback reaches the end of a track,
    /// the Player will advance to the next track. The Previous Track will become the first track in the Upcoming
    /// Tracks list, the Current Track will become the Previous Track, and the next track will become the new
    /// Current Track.
    /// 
    /// If the Player reaches the end of the track queue when either the RepeatMode is set to none, and the
    /// AudioTrack returned by AudioPlayerAgent.GetNextTrack() is null, the Player will enter the Stopped
    /// state and playback will need to be reinitiated from the background agent or the foreground app.
    /// </summary>
    public class AudioPlayer : Microsoft.Phone.BackgroundAudio.AudioPlayerAgent
    {
        static AudioPlayer()
        {
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                Application.Current.UnhandledException += UnhandledException;
            });
        }

        // Code to execute on Unhandled Exceptions
        private static void UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        Microsoft.Phone.BackgroundAudio.AudioTrack CurrentTrack;
        /// <summary>
        /// Each play-state change arrives in its own call, so CurrentTrack is reset from the
        /// reported track before any next-track lookup uses it.
        /// </summary>
        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            CurrentTrack = track;
            switch (playState)
            {
                case PlayState.TrackEnded:
                    // The next track comes from the stored library relative to the track that just
                    // ended, wrapping to the first after the last.
                    player.Track = GetNextTrack();
                    break;
                case PlayState.TrackReady:
                    player.Play();                    
                    // Playback starts before the history write, and that write swallows its own
                    // exceptions, so a history failure never stops the track.
                    saveToHistory(track);                   
                    break;
                    #region default handlers
                case PlayState.Unknown:
                    break;
                case PlayState.Stopped:
                    break;
                case PlayState.Paused:
                    break;
                case PlayState.Playing:
                    break;
                case PlayState.BufferingStarted:
                    break;
                case PlayState.BufferingStopped:
                    break;
                case PlayState.Rewinding:
                    break;
                case PlayState.FastForwarding:
                    break;
                case PlayState.Shutdown:
                    break;
                case PlayState.Error:
                    break;
                    #endregion
            }
            //
            // Sending NotifyComplete() notifies the system that the agent is 
            // finished processing scheduled work and is exiting. Failure to 
            // call NotifyComplete() or Abort() will prevent the agent from 
            // being scheduled in the future.
            //
            NotifyComplete();
        }

        /// <summary>
        /// Writes the track twice, once as a recent play and once as now playing, with the same
        /// title and album.jpg art. Any failure, such as a missing album.jpg, skips both entries
        /// silently.
        /// </summary>
        private void saveToHistory(AudioTrack track)
        {
            if (track.Source == null)
                return;
            try
            {
                // AbsolutePath keeps URI escaping such as %20; relative sources are used as given.
                string path = track.Source.IsAbsoluteUri ? track.Source.AbsolutePath : track.Source.OriginalString;

                var albumArt = new System.IO.MemoryStream();

                // Paths without a C: or D: drive prefix are treated as relative to the app's local
                // folder.
                if (!path.ToUpper().StartsWith("C:") && !path.ToUpper().StartsWith("D:"))
                {

                    path = Windows.Storage.ApplicationData.Current.LocalFolder.Path + "\\" + path;
                }
                if (albumArt.Length == 0)
                {
                    using (var iso = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        using (var stream = iso.OpenFile("album.jpg", System.IO.FileMode.Open))
                        {
                            stream.CopyTo(albumArt);
                        }
                    }
                }
                
                Microsoft.Devices.MediaHistoryItem mhi = new Microsoft.Devices.MediaHistoryItem();

                mhi.Title = track.Title;
                mhi.ImageStream = albumArt;
                mhi.Source = "";
                // The two entries use different PlayerContext keys, so the context passed back on
                // launch shows which entry was tapped.
                mhi.PlayerContext.Add("fileToPlay", track.Source.IsAbsoluteUri ? track.Source.AbsolutePath : track.Source.OriginalString);
                // CopyTo left the position at the end of the image, so rewind before this write
                // reads it.
                albumArt.Seek(0, System.IO.SeekOrigin.Begin);
                Microsoft.Devices.MediaHistory.Instance.WriteRecentPlay(mhi);

                mhi = new Microsoft.Devices.MediaHistoryItem();

                mhi.Title = track.Title;
                mhi.ImageStream = albumArt;
                mhi.Source = "";
                mhi.PlayerContext.Add("fileToPlayNP", track.Source.IsAbsoluteUri ? track.Source.AbsolutePath : track.Source.OriginalString);
                // The previous write may have read the stream to its end, so rewind again for the
                // shared stream.
                albumArt.Seek(0, System.IO.SeekOrigin.Begin);
                Microsoft.Devices.MediaHistory.Instance.NowPlaying = mhi;
            }
            catch { }
        }

        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            CurrentTrack = track;
            switch (action)
            {
                case UserAction.Play:
                    // Play is only requested when not already playing, and any exception from it
                    // is ignored.
                    if (player.PlayerState != PlayState.Playing)
                    {
                        try { player.Play(); }
                        catch { }
                    }
                    break;
                case UserAction.Stop:
                    player.Stop();
                    break;
                case UserAction.Pause:
                    player.Pause();
                    break;
                case UserAction.FastForward:
                    player.FastForward();
                    break;
                case UserAction.Rewind:
                    player.Rewind();
                    break;
                case UserAction.Seek:
                    // For Seek the param carries the target position as a TimeSpan.
                    player.Position = (TimeSpan)(param);
                    break;
                case UserAction.SkipNext:
                    player.Track = GetNextTrack();
                    break;
                case UserAction.SkipPrevious:
                    AudioTrack previousTrack = GetPreviousTrack();
                    // With no previous track the current one stays loaded.
                    if (previousTrack != null)
                        player.Track = previousTrack;
                    break;
            }
            NotifyComplete();
        }

        private AudioTrack GetNextTrack()
        {
            AudioTrack NextTrack = null;
            if (CurrentTrack != null && CurrentTrack.Source != null)
            {
                AudioSourceManager sm = new AudioSourceManager();
                var path = updatePath(CurrentTrack.Source.IsAbsoluteUri ? CurrentTrack.Source.AbsolutePath : CurrentTrack.Source.OriginalString);
                // Library paths are matched by suffix because the track source may hold only a
                // relative path. If nothing matches, the index is -1 and becomes 0, the first
                // track.
                int CurrentTrackIndex = sm.AllTracks.FindIndex(x => x.FilePath.EndsWith(path));
                CurrentTrackIndex++;
                // From the last index, Count - 1, the increment reaches Count and wraps to 0.
                if (CurrentTrackIndex == sm.AllTracks.Count)
                {
                    CurrentTrackIndex = 0;
                }
                NextTrack = sm.AllTracks[CurrentTrackIndex].AsTrack();
                // Keeps CurrentTrack in step with the track the caller is about to load.
                CurrentTrack = NextTrack;
            }
            return NextTrack;
        }

        private string updatePath(string p)
        {
            // Turns a URI path into a file path of this system, e.g. "Music/My%20Song.mp3" becomes
            // "Music\My Song.mp3" on the phone, to compare with stored FilePath values.
            return Uri.UnescapeDataString(p).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        private AudioTrack GetPreviousTrack()
        {
            AudioTrack PreviousTrack = null;
            if (CurrentTrack != null && CurrentTrack.Source != null)
            {
                AudioSourceManager sm = new AudioSourceManager();
                var path = updatePath(CurrentTrack.Source.IsAbsoluteUri ? CurrentTrack.Source.AbsolutePath : CurrentTrack.Source.OriginalString);
                int CurrentTrackIndex = sm.AllTracks.FindIndex(x => x.FilePath.EndsWith(path));
                CurrentTrackIndex--;
                // From index 0, or from -1 when nothing matched, the result is negative and wraps
                // to the last track.
                if (CurrentTrackIndex < 0)
                {
                    CurrentTrackIndex = sm.AllTracks.Count - 1;
                }
                PreviousTrack = sm.AllTracks[CurrentTrackIndex].AsTrack();
                CurrentTrack = PreviousTrack;
            }
            return PreviousTrack;
        }

        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            // A fatal error aborts the agent; otherwise it completes normally so it can be
            // scheduled again.
            if (isFatal)
            {
                Abort();
            }
            else
            {
                NotifyComplete();
            }
        }

        protected override void OnCancel()
        {

        }
    }
}
