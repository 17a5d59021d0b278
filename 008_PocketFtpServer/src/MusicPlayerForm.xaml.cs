/*
 * Drives the shared background audio player from a phone page. While the page is shown, a
 * one-second timer copies the playback position into a slider and a time label. A flag marks those
 * programmatic slider changes so the ValueChanged handler does not seek back to them.
 * PlayStateChanged is subscribed on arrival and removed on leaving, and it switches the play/pause
 * icon. On Playing it also animates the title, artist and album: each label is swapped once its
 * fly-out storyboard completes, and then a fly-in starts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.BackgroundAudio;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using PocketFtpServer.Classes;

using Windows.Storage;


namespace PocketFtpServer
{
    public partial class MusicPlayerForm : PhoneApplicationPage
    {
        /// <summary>
        /// This one-second timer runs while the page is shown: it is started in the constructor
        /// and again on each return to the page, and stopped when the page is left.
        /// </summary>
        private DispatcherTimer timer = null;
        /// <summary>
        /// This is true only while timer_Tick writes the slider, so sldPosition_ValueChanged can
        /// tell those writes apart from user drags and skip seeking.
        /// </summary>
        private bool _isAutoChange = false;

        /// <summary>
        /// Every handler still checks this for null before using it.
        /// </summary>
        BackgroundAudioPlayer Player
        {
            get
            {
                return BackgroundAudioPlayer.Instance;
            }
        }

        public MusicPlayerForm()
        {
            InitializeComponent();            

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// The label shows position and duration as hh:mm:ss pairs. For example, 65 s into a 200 s
        /// track gives "00:01:05 / 00:03:20". Exceptions from reading the track are swallowed.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            if (Player == null)
                return;

            if (Player.Track != null)
            {
                try
                {
                    _isAutoChange = true;
                    sldPosition.Value = Player.Position.TotalSeconds;
                    _isAutoChange = false;

                    txtPosition.Text = string.Format("{0:D2}:{1:D2}:{2:D2} / {3:D2}:{4:D2}:{5:D2}",
                                                     Player.Position.Hours, Player.Position.Minutes, Player.Position.Seconds,
                                                     Player.Track.Duration.Hours, Player.Track.Duration.Minutes, Player.Track.Duration.Seconds);
                }
                catch { }
            }
            else
            {
                // Setting Value to 0 does not trigger a seek, because sldPosition_ValueChanged
                // ignores a new value of 0.
                sldPosition.Value = 0;
                sldPosition.Maximum = 0;
            }
        }

        void Player_PlayStateChanged(object sender, EventArgs e)
        {
            if (Player == null)
                return;

            UpdateState();
        }

        private void UpdateState()
        {
            if (Player == null)
                return;

            switch (Player.PlayerState)
            {
                case PlayState.Playing:
                    UpdateVisualAnimated();
                    // The slider range is set only on Playing here and on arrival at the page.
                    // Paused or Stopped leave it as it was.
                    sldPosition.Maximum = Player.Track.Duration.TotalSeconds;
                    btnPlay.MainImage = new BitmapImage(new Uri("/Assets/Menu/appbar.control.pause.png", UriKind.Relative));
                    break;
                case PlayState.Paused:
                case PlayState.Stopped:
                    btnPlay.MainImage = new BitmapImage(new Uri("/Assets/Menu/appbar.control.play.png", UriKind.Relative));
                    break;
                default:
                    break;
            }
        }

        //Анимированный вид:
        private void UpdateVisualAnimated()
        {
            if (Player == null)
                return;

            // The cover always comes from album.jpg in the app's local folder, whichever track is
            // playing.
            imgArtist.Source = new BitmapImage(new Uri(System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "album.jpg")));
            if (Player.Track != null)
            {
                // Each Completed handler detaches itself. One subscription per run means repeated
                // Playing events do not pile up handlers and update the text twice.
                TitleFly.Completed += TitleFly_Completed;
                TitleFly.Begin();

                ArtistFly.Completed += ArtistFly_Completed;
                ArtistFly.Begin();

                AlbumFly.Completed += AlbumFly_Completed;
                AlbumFly.Begin();

                RotateLogo.Begin();
            }
        }

        void AlbumFly_Completed(object sender, EventArgs e)
        {
            AlbumFly.Completed -= AlbumFly_Completed;
            // The text update is queued on the dispatcher, and the fly-in starts right after, so
            // the new text appears as the label slides back.
            Dispatcher.BeginInvoke(() =>
            {
                txtAlbum.Text = Player.Track.Album;
            });
            AlbumFlyIn.Begin();
        }

        void ArtistFly_Completed(object sender, EventArgs e)
        {
            ArtistFly.Completed -= ArtistFly_Completed;
            Dispatcher.BeginInvoke(() =>
            {
                txtArtist.Text = Player.Track.Artist;
            });
            ArtistFlyIn.Begin();
        }

        //Простой вид:
        private void UpdateVisual()
        {
            if (Player == null)
                return;

            BitmapImage bi = new BitmapImage();
            // With DelayCreation, the image is not decoded until it is shown.
            bi.CreateOptions = BitmapCreateOptions.DelayCreation;
            bi.UriSource = new Uri(System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "album.jpg"));

            imgArtist.Source = bi;
            if (Player.Track != null)
            {
                txtTitle.Text = Player.Track.Title;
                txtArtist.Text = Player.Track.Artist;
                txtAlbum.Text = Player.Track.Album;
            }
        }

        void TitleFly_Completed(object sender, EventArgs e)
        {
            TitleFly.Completed -= TitleFly_Completed;
            Dispatcher.BeginInvoke(() =>
            {
                txtTitle.Text = Player.Track.Title;
            });
            TitleFlyIn.Begin();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            RotateLogo.Begin();
            // The timer was stopped when the page was left, so it is restarted on every return.
            timer.Start();
            
            //Норм. очистим BACK-STACK:
            if (NavigationContext.QueryString.ContainsKey("clearBackStack"))
                NavigationService.RemoveBackEntry();

            if (Player != null)
            {
                //Если данные для плеера уже передались - то показываем ТЕКУЩИЙ результат:
                Player.PlayStateChanged += new EventHandler(Player_PlayStateChanged);

                // Calling the tick directly fills the slider and label at once instead of a second
                // later.
                if (Player.Track != null)
                {
                    sldPosition.Maximum = Player.Track.Duration.TotalSeconds;
                    timer_Tick(null, null);
                }

                // Only the pause icon is set here. The play icon is assumed to be the default, and
                // titles are filled without animation by UpdateVisual.
                if (Player.PlayerState == PlayState.Playing)
                    btnPlay.MainImage = new BitmapImage(new Uri("/Assets/Menu/appbar.control.pause.png", UriKind.Relative));
            }

            //Обновляем иконки:
            UpdateVisual();

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // This marks in the application state that the user came from this page.
            PhoneApplicationService.Current.State["fromMusic"] = true;

            // This mirrors the subscription in OnNavigatedTo, so a page that is left stops
            // reacting to player events.
            if (Player != null)
                Player.PlayStateChanged -= Player_PlayStateChanged;
            timer.Stop();
        }

        private void prevClick(object sender, EventArgs e)
        {
            if (Player == null)
                return;

            Player.SkipPrevious();
            // Resetting to 0 moves the slider without seeking, since 0 is ignored by ValueChanged.
            sldPosition.Value = 0;
        }

        private void playClick(object sender, EventArgs e)
        {
            if (Player == null)
                return;

            if (Player.PlayerState == PlayState.Playing)
                Player.Pause();
            else
                Player.Play();
        }

        private void nextClick(object sender, EventArgs e)
        {
            if (Player == null)
                return;

            Player.SkipNext();
            sldPosition.Value = 0;
        }

        private void sldPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A value of 0 never seeks, so dragging fully left does not rewind. For example, 42.6
            // rounds to 43 s.
            if (_isAutoChange || e.NewValue == 0) return;

            if (Player != null)
                Player.Position = TimeSpan.FromSeconds(Math.Round(e.NewValue));
        }

        private void stopClick(object sender, EventArgs e)
        {
            if (Player != null)
            {
                Player.Stop();
                // After Stop, the position is also reset to 0 so the next Play starts the track
                // from the beginning.
                Player.Position = TimeSpan.FromSeconds(0);
            }
        }
    }
}
