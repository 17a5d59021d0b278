// Stand-in for Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer of Windows Phone 8: the phone's
// audio service without sound. As on the phone, what the app asks of the player (Play, Pause, Stop,
// FastForward, Rewind, SkipNext, SkipPrevious, a new Position) reaches the background agent's
// OnUserAction, and each change of state reaches its OnPlayStateChanged; what the agent asks is done.
// The agent (the class the manifest names, set in AgentType by the device) runs on one agent thread,
// one call at a time, and each call ends with its NotifyComplete or Abort. Without an agent, requests
// are done at once. A track's Duration is read from its file (TagLibSharp); a playing track ends at its
// duration (TrackEndReached), and PlayStateChanged is raised on the UI thread, as on the phone.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.Phone.BackgroundAudio
{
    public sealed class BackgroundAudioPlayer
    {
        public static BackgroundAudioPlayer Instance { get; } = new BackgroundAudioPlayer();

        /// <summary>The audio player agent of the app (its manifest's BackgroundServiceAgent).</summary>
        public static Type AgentType { get; set; }

        [ThreadStatic] static bool _inAgent;
        readonly BlockingCollection<Action> _agentCalls = new BlockingCollection<Action>();
        readonly object _lock = new object();
        AudioTrack _track;
        TimeSpan _position;
        DateTime _playingSince;
        readonly Timer _endTimer;

        BackgroundAudioPlayer()
        {
            _endTimer = new Timer(_ => { if (PlayerState == PlayState.Playing && Track != null && Position >= Track.Duration) TrackEndReached(); });
            var thread = new Thread(AgentLoop) { IsBackground = true, Name = "Audio agent" };
            thread.Start();
        }

        public event EventHandler PlayStateChanged;

        public PlayState PlayerState { get; private set; } = PlayState.Unknown;

        public Exception Error { get; private set; }

        public AudioTrack Track
        {
            get { return _track; }
            set
            {
                if (value != null && value.Duration == TimeSpan.Zero && value.Source != null && value.Source.IsFile)
                {
                    try
                    {
                        using (var file = TagLib.File.Create(value.Source.LocalPath))
                            value.Duration = file.Properties.Duration;
                    }
                    catch (Exception) { }
                }
                lock (_lock)
                {
                    _track = value;
                    _position = TimeSpan.Zero;
                }
                SetState(value == null ? PlayState.Stopped : PlayState.TrackReady);
            }
        }

        /// <summary>Advances with time while playing.</summary>
        public TimeSpan Position
        {
            get
            {
                lock (_lock)
                    return PlayerState == PlayState.Playing ? _position + (DateTime.UtcNow - _playingSince) : _position;
            }
            set
            {
                if (Request(UserAction.Seek, value))
                    return;
                lock (_lock)
                {
                    _position = value;
                    _playingSince = DateTime.UtcNow;
                }
                ScheduleEnd();
            }
        }

        /// <summary>Sets the track to end when a playing track reaches its duration.</summary>
        void ScheduleEnd()
        {
            var track = Track;
            _endTimer.Change(PlayerState == PlayState.Playing && track != null && track.Duration > TimeSpan.Zero
                ? TimeSpan.FromMilliseconds(Math.Max(0, (track.Duration - Position).TotalMilliseconds) + 10) : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public void Play()
        {
            if (!Request(UserAction.Play, null) && Track != null)
            {
                lock (_lock)
                    _playingSince = DateTime.UtcNow;
                SetState(PlayState.Playing);
            }
        }

        public void Pause()
        {
            if (!Request(UserAction.Pause, null))
                Hold(PlayState.Paused);
        }

        public void Stop()
        {
            if (!Request(UserAction.Stop, null))
            {
                Hold(PlayState.Stopped);
                lock (_lock)
                    _position = TimeSpan.Zero;
            }
        }

        public void FastForward()
        {
            if (!Request(UserAction.FastForward, null))
                Hold(PlayState.FastForwarding);
        }

        public void Rewind()
        {
            if (!Request(UserAction.Rewind, null))
                Hold(PlayState.Rewinding);
        }

        public void SkipNext() { Request(UserAction.SkipNext, null); }

        public void SkipPrevious() { Request(UserAction.SkipPrevious, null); }

        /// <summary>
        /// What the phone's audio service does when the current track has played to its end:
        /// the agent hears TrackEnded. The device calls it.
        /// </summary>
        public void TrackEndReached()
        {
            lock (_lock)
                _position = TimeSpan.Zero;
            SetState(PlayState.TrackEnded);
        }

        /// <summary>The agent thread is idle (every call so far has been handled).</summary>
        public bool AgentIdle => _pendingCalls == 0;
        int _pendingCalls;

        void Hold(PlayState state, bool tellAgent = true)
        {
            lock (_lock)
            {
                if (PlayerState == PlayState.Playing)
                    _position += DateTime.UtcNow - _playingSince;
            }
            SetState(state, tellAgent);
        }

        bool Request(UserAction action, object param)
        {
            if (_inAgent || AgentType == null)
                return false;
            var track = Track;
            CallAgent(agent => agent.CallUserAction(this, track, action, param));
            return true;
        }

        void SetState(PlayState state, bool tellAgent = true)
        {
            PlayerState = state;
            var track = Track;
            ScheduleEnd();
            var ui = System.Windows.Deployment.Current.Dispatcher;
            if (ui.CheckAccess())
                PlayStateChanged?.Invoke(this, EventArgs.Empty);
            else
                ui.BeginInvoke(() => PlayStateChanged?.Invoke(this, EventArgs.Empty));
            if (tellAgent && AgentType != null)
            {
                CallAgent(agent => agent.CallPlayStateChanged(this, track, state));
            }
        }

        void CallAgent(Action<AudioPlayerAgent> call)
        {
            Interlocked.Increment(ref _pendingCalls);
            _agentCalls.Add(() =>
            {
                var agent = (AudioPlayerAgent)Activator.CreateInstance(AgentType);
                bool completed;
                try
                {
                    call(agent);
                    completed = agent.Done.Wait(TimeSpan.FromSeconds(30)) && agent.Done.Result;
                }
                catch (Exception ex)
                {
                    Error = ex;
                    completed = false;
                }
                if (!completed)
                    Hold(PlayState.Stopped, false);
            });
        }

        void AgentLoop()
        {
            _inAgent = true;
            foreach (var call in _agentCalls.GetConsumingEnumerable())
            {
                try { call(); }
                finally { Interlocked.Decrement(ref _pendingCalls); }
            }
        }
    }
}
