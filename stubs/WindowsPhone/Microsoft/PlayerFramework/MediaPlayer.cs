// Stand-in for Microsoft.PlayerFramework.MediaPlayer (Player Framework for Windows Phone 8): no picture and no
// sound. Setting Source opens it as a player does (a file:// path is read, an http:// address is requested
// from its first byte with a Range header, as players ask for media); SetSource reads the stream. Once open
// the player plays (AutoPlay) and its position advances with time from StartupPosition; a source that cannot
// be opened raises MediaFailed. The device prints its state (ToString).
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.PlayerFramework
{
    public class MediaPlayer : Control
    {
        Uri _source;
        double _volume = 1;
        DateTime _playingSince;
        TimeSpan _position;
        bool _playing;
        string _state = "closed";

        public bool AutoPlay { get; set; } = true;
        public TimeSpan StartupPosition { get; set; }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                if (value != null)
                    Open(value);
            }
        }

        public double Volume
        {
            get { return _volume; }
            set
            {
                double old = _volume;
                _volume = value;
                if (old != value)
                    VolumeChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(old, value) { OriginalSource = this });
            }
        }

        public TimeSpan Position
        {
            get { return _playing ? _position + (DateTime.UtcNow - _playingSince) : _position; }
            set { _position = value; _playingSince = DateTime.UtcNow; }
        }

        /// <summary>The bytes the player read from its source.</summary>
        public long BytesRead { get; private set; }

        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedPropertyChangedEventHandler<double> VolumeChanged;

        public void SetSource(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            Opened("stream", copy.Length);
        }

        public void Play()
        {
            if (_playing || BytesRead == 0)
                return;
            _playingSince = DateTime.UtcNow;
            _playing = true;
        }

        public void Pause()
        {
            _position = Position;
            _playing = false;
        }

        public void Stop()
        {
            _playing = false;
            _position = TimeSpan.Zero;
            _state = "stopped";
        }

        async void Open(Uri source)
        {
            _state = "opening " + source;
            try
            {
                long length;
                if (source.IsFile)
                {
                    length = await Task.Run(() => File.ReadAllBytes(source.LocalPath).LongLength);
                }
                else
                {
                    using (var client = new HttpClient())
                    using (var request = new HttpRequestMessage(HttpMethod.Get, source))
                    {
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, null);
                        using (var response = await client.SendAsync(request))
                        {
                            response.EnsureSuccessStatusCode();
                            length = (await response.Content.ReadAsByteArrayAsync()).LongLength;
                        }
                    }
                }
                if (source == _source)
                    Opened(source.ToString(), length);
            }
            catch (Exception ex)
            {
                if (source != _source)
                    return;
                _state = "failed: " + ex.Message;
                MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs { ErrorException = ex, OriginalSource = this });
            }
        }

        void Opened(string what, long length)
        {
            BytesRead = length;
            _state = "opened " + what + " (" + length + " bytes)";
            _position = StartupPosition;
            if (AutoPlay)
                Play();
        }

        public override string ToString()
        {
            return (_playing ? "playing " + _state.Substring("opened ".Length) + ", " + Position.ToString(@"hh\:mm\:ss") : _state)
                   + FormattableString.Invariant($", volume {Volume:0.##}");
        }
    }
}
