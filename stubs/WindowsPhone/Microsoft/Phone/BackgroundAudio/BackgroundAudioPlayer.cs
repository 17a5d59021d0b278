// Stand-in for Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer of Windows Phone 8: the phone's
// audio service without sound. As on the phone, what the app asks of the player (Play, Pause, Stop,
// FastForward, Rewind, SkipNext, SkipPrevious, a new Position) reaches the background agent's
// OnUserAction, and each change of state reaches its OnPlayStateChanged; what the agent asks is done.
// The agent (the class the manifest names, set in AgentType by the device) runs on one agent thread,
// one call at a time, and each call ends with its NotifyComplete or Abort. Without an agent, requests
// are done at once.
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

        BackgroundAudioPlayer()
        {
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
            }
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
            PlayStateChanged?.Invoke(this, EventArgs.Empty);
            if (tellAgent && AgentType != null)
            {
                var track = Track;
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
