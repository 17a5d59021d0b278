/*
 * Checks the background audio path: the track list that AudioSourceManager saves and a second
 * instance reads back, and the audio agent moving between those tracks. SaveTracks builds the list
 * under a unique folder that is never created, so only the paths are stored. WaitFor polls the
 * player until the agent is idle and the condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AudioSourcesLib;
using Microsoft.Phone.BackgroundAudio;
using Xunit;

namespace PocketFtpServer.Tests
{
    public class AudioTests
    {
        static AudioSourceManager SaveTracks(params string[] names)
        {
            var folder = Path.Combine(Path.GetTempPath(), "music " + Guid.NewGuid().ToString("N"));
            var manager = new AudioSourceManager();
            // Cleared first so the saved list holds only these names, in this order.
            manager.AllTracks.Clear();
            foreach (var name in names)
                manager.AllTracks.Add(new AudioTrackItem { FilePath = Path.Combine(folder, name + ".mp3"), Title = name, Artist = "A", Album = "B" });
            manager.SaveTracks();
            return manager;
        }

        [Fact]
        public void TrackListIsSavedAndReadBack()
        {
            SaveTracks("one", "two");
            var read = new AudioSourceManager();
            read.ReloadTracks();
            Assert.Equal(new[] { "one", "two" }, read.AllTracks.Select(x => x.Title));
            Assert.EndsWith("two.mp3", read.AllTracks[1].FilePath);
            Assert.Equal("B", read.AllTracks[1].Album);
            Assert.Equal("file", read.AllTracks[0].AsTrack().Source.Scheme);
        }

        static void WaitFor(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            // Needs both the condition and an idle agent, so a state seen in the middle of an
            // agent callback does not end the wait; after 30 seconds the loop stops and the assert
            // fails.
            while (!(done() && BackgroundAudioPlayer.Instance.AgentIdle) && sw.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(10);
            Assert.True(done());
        }

        [Fact]
        public void AgentPlaysNextTrackWrapsAndSkips()
        {
            var tracks = SaveTracks("one", "two", "three");
            // The agent type is set before Instance is read, so the player runs this agent's
            // handlers.
            BackgroundAudioPlayer.AgentType = typeof(ZalneNor.AudioPlayer);
            var player = BackgroundAudioPlayer.Instance;

            player.Track = tracks.AllTracks[1].AsTrack();
            WaitFor(() => player.PlayerState == PlayState.Playing);

            // From track two, reaching the end goes to three; from three it wraps to one; previous
            // from one wraps to three; next from three goes back to one.
            player.TrackEndReached();
            WaitFor(() => player.Track.Title == "three" && player.PlayerState == PlayState.Playing);

            player.TrackEndReached();
            WaitFor(() => player.Track.Title == "one");

            player.SkipPrevious();
            WaitFor(() => player.Track.Title == "three");

            player.SkipNext();
            WaitFor(() => player.Track.Title == "one");

            player.Pause();
            WaitFor(() => player.PlayerState == PlayState.Paused);
            // Seeking while paused must leave the position at exactly 5 seconds.
            player.Position = TimeSpan.FromSeconds(5);
            WaitFor(() => player.Position == TimeSpan.FromSeconds(5));
        }
    }
}
