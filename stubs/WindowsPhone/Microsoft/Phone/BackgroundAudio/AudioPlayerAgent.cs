// Stand-in for Microsoft.Phone.BackgroundAudio.AudioPlayerAgent of Windows Phone 8: the phone's
// audio service (the stand-in BackgroundAudioPlayer) calls it and waits for NotifyComplete or Abort.
using System;
using System.Threading.Tasks;

namespace Microsoft.Phone.BackgroundAudio
{
    public abstract class AudioPlayerAgent
    {
        readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completes with true on NotifyComplete, false on Abort.</summary>
        internal Task<bool> Done => _done.Task;

        protected virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState) { NotifyComplete(); }
        protected virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param) { NotifyComplete(); }
        protected virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal) { NotifyComplete(); }
        /// <summary>
        /// Nothing in this stub ever calls OnCancel, unlike the phone, which calls it on the agent
        /// when its work is cancelled before it finishes.
        /// </summary>
        protected virtual void OnCancel() { }

        protected void NotifyComplete() { _done.TrySetResult(true); }
        protected void Abort() { _done.TrySetResult(false); }

        internal void CallPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState state) => OnPlayStateChanged(player, track, state);
        internal void CallUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param) => OnUserAction(player, track, action, param);
        internal void CallError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal) => OnError(player, track, error, isFatal);
    }
}
