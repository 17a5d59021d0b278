/*
 * Shows the shared photo list full-screen as a swipeable carousel, and hands pinch-to-zoom to a
 * separate viewport. Three Border slots (img1–img3) rotate through the centre, left and right
 * roles. Dragging moves all three together, and on release the centre's offset decides whether
 * they snap back or advance; UpdateIndexes then loads the photo for the slot that just came free.
 * A pinch copies the centre photo into TestImage, computes a fit-to-screen scale and switches to
 * the viewport, where scale stays between that fit scale and MaxScale. Zooming back down to the
 * fit scale returns to the carousel.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PocketFtpServer.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Threading;

namespace PocketFtpServer
{
    public partial class PicView : PhoneApplicationPage
    {
        /// <summary>
        /// Upper bound for the zoom factor; the lower bound is the fit-to-viewport scale held in
        /// _minScale.
        /// </summary>
        private const double MaxScale = 5.0;
        /// <summary>
        /// Index shown in the centre before the latest swipe. UpdateIndexes compares it with the
        /// new neighbours to tell which direction the carousel moved.
        /// </summary>
        private int _prevIndex = 0;
        /// <summary>
        /// Index in _photos of the centre photo. It wraps at both ends, so swiping past the last
        /// photo reaches the first.
        /// </summary>
        private int index = 0;
        /// <summary>
        /// These three fields name the slots' current roles. The same three Borders are swapped
        /// among them on every completed swipe, so img1 is not always the centre.
        /// </summary>
        private Border leftImage;
        private Border centerImage;
        private Border rightImage;
        private CancellationTokenSource cancellation;
       
        /// <summary>
        /// Returns the shared MBStatic.PreviewImages collection, so the index arithmetic below
        /// follows that collection's current count.
        /// </summary>
        public ObservableCollection<PreviewImage> _photos {
            get { return MBStatic.PreviewImages; }
        }
  

        public ProgressIndicator progressBar { get; set; }
        List<Storyboard> _currentAnimations = new List<Storyboard>();
        public bool IsInAnimation;
        /// <summary>
        /// Requested zoom factor during a pinch; it can fall outside the allowed range until
        /// CoerceScale clamps it into _coercedScale.
        /// </summary>
        double _scale = 1.0;
        double _minScale;
        double _coercedScale;
        /// <summary>
        /// Scale when the current gesture began; pinch scaling is applied relative to it.
        /// </summary>
        double _originalScale;
        Size _viewportSize;
        bool _pinching;
        private bool _pinchStarted;
        /// <summary>
        /// Pinch centre in viewport coordinates, paired with _relativeMidpoint (the same point as a
        /// fraction of the image size), so the point under the fingers stays put while zooming.
        /// </summary>
        Point _screenMidpoint;
        Point _relativeMidpoint;
        private WriteableBitmap _bitmap;

        public PicView() 
        {
            InitializeComponent();
            cancellation = new CancellationTokenSource();
            // LoadData is queued on the dispatcher instead of running inside the constructor,
            // because it positions slots using ActualWidth.
            this.Dispatcher.BeginInvoke(() =>
            {
                LoadData();
            });
        }
        private void HideProgress()
        {
            progressBar.IsVisible = false;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (cancellation != null)
            {
                // Cancels the source created in the constructor when the page is left.
                cancellation.Cancel();
            }
            // Records in the application state that navigation is leaving this media page.
            PhoneApplicationService.Current.State["fromMedia"] = 1;
            base.OnNavigatedFrom(e);
        }
 
  

        void PhoneApplicationPage_OrientationChanged_1(object sender, OrientationChangedEventArgs e)
        {
            // Re-places the three slots using the width after rotation, so the side slots stay
            // exactly one page plus a 10-pixel gap off screen.
            this.Dispatcher.BeginInvoke(() =>
            {
                MoveImageStatic(centerImage, 0);
                MoveImageStatic(leftImage, ((this.ActualWidth + 10) * -1));
                MoveImageStatic(rightImage, (this.ActualWidth + 10));

            });
        }
        void LoadData() 
        {
            // Initial layout: img1 in the centre, img2 to the right and img3 to the left, matching
            // the role assignments below.
            MoveImageStatic(img1, 0);
            MoveImageStatic(img2, this.ActualWidth + 10);
            MoveImageStatic(img3, (this.ActualWidth + 10) * -1);
            // The picture opened from the list (MBStatic.centerImage, the gallery's wrapper of it).
            PreviewImage dataItem = _photos.FirstOrDefault(p => p.PictureFile == (MBStatic.centerImage as PocketFtpServer.MediaViewer.WPMediaFile)?.PictureFile);
            // The centre index comes from matching the picture file of MBStatic.centerImage
            // against the shared list.
            this.index = _photos.IndexOf(dataItem);
            
            this._prevIndex = index;
            this.img1.DataContext = _photos[index];
            _photos[index].LoadImage(this);

            centerImage = this.img1;
            // With three or more photos, the neighbours wrap around the ends. Example with 5
            // photos and index 4: right is 0 and left is 3.
            if (_photos.Count >=3) 
            {
                this.img2.DataContext = _photos[index + 1 > _photos.Count - 1 ? 0 : index + 1];
                (this.img2.DataContext as PreviewImage).LoadImage(this);
                this.rightImage = this.img2;
                this.img3.DataContext = _photos[index - 1 < 0 ? _photos.Count - 1 : index - 1];
                (this.img3.DataContext as PreviewImage).LoadImage(this);
                this.leftImage = this.img3;
                
            }
            else if (_photos.Count == 2)
            {
                // With two photos, both side slots show the other photo: index 0 gives 1, and
                // index 1 gives Count - 2 = 0. Only img2 calls LoadImage because img3 shares the
                // same item.
                this.img2.DataContext = _photos[index + 1 > _photos.Count - 1 ? _photos.Count - 2 : index + 1];
                (this.img2.DataContext as PreviewImage).LoadImage(this);
                this.img3.DataContext = _photos[index + 1 > _photos.Count - 1 ? _photos.Count - 2 : index + 1];
                this.rightImage = this.img2;
                this.leftImage = this.img3;
            }

            // With a single photo no side slots are assigned; the manipulation handlers return
            // early for Count <= 1, so leftImage and rightImage are never used.
            myImageView.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Animates the slot's TranslateX from its current value to the target over 200 ms. The
        /// storyboard is registered so that a new gesture can finish it at once, and sb_Completed
        /// removes it when it ends.
        /// </summary>
        void MoveImageAnimated(Border img, double to)
        {
            var ct = img.RenderTransform as CompositeTransform;
            var animationX = new DoubleAnimation();
            var duration = new Duration(TimeSpan.FromMilliseconds(200));
            animationX.Duration = duration;
            animationX.From = ct.TranslateX;
            animationX.To = to;
            Storyboard sb = new Storyboard();
            sb.Duration = duration;
            sb.Children.Add(animationX);
            Storyboard.SetTarget(animationX, ct);
            Storyboard.SetTargetProperty(animationX, new PropertyPath("(TranslateX)"));
            sb.Completed += new EventHandler(sb_Completed);
            RegisterAnimation(sb);
            sb.Begin();
        }
        /// <summary>
        /// Jumps a slot straight to its position. It ignores a null slot or one without a
        /// CompositeTransform, which covers the unassigned side slots when there is one photo.
        /// </summary>
        void MoveImageStatic(Border img, double to)
        {
            if (img != null)
            {
                var ct = img.RenderTransform as CompositeTransform;
                if (ct != null) 
                {
                    ct.TranslateX = to;
                }
            }
        }
        void RegisterAnimation(Storyboard sb)
        {
            lock (_currentAnimations)
            {

                _currentAnimations.Add(sb);
            }
        }
        void UnregisterAnimation(Storyboard storyboard)
        {
            lock (_currentAnimations)
            {
                _currentAnimations.Remove(storyboard);
                // IsInAnimation drops to false only after the last running storyboard finishes.
                IsInAnimation = _currentAnimations.Count > 0;
            }
        }
        private void StopAllAnimation()
        {
            lock(_currentAnimations)
            {
                foreach (var sb in _currentAnimations)
                {

                    // SkipToFill lands each animation at its end value, so a new drag starts from
                    // the final slot positions rather than a half-moved frame.
                    sb.SkipToFill();
                }
                _currentAnimations.Clear();
                IsInAnimation = false;
            }
        }
        void sb_Completed(object sender, EventArgs e)
        {
            UnregisterAnimation(sender as Storyboard);
        }

        private void img1_ManipulationDelta_1(object sender, ManipulationDeltaEventArgs e)
        {
            // Swiping is disabled for zero or one photo.
            if (_photos.Count <= 1)
            {
                return;
            }
            if (_currentAnimations.Count > 0)
            {
                StopAllAnimation();
            }

            // A second finger switches to zoom mode. TestImage receives the centre photo,
            // OnImageOpened computes the fit scale, and OnManipulationStarted resets the pinch
            // state. The nested BeginInvoke defers the swap of visibility until that setup has
            // run.
            if (e.PinchManipulation != null)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    this.TestImage.DataContext = this.centerImage.DataContext;

                   OnImageOpened(null, null);
                    OnManipulationStarted(null, null);

                    this.Dispatcher.BeginInvoke(() => 
                    {

                        this.viewport.Visibility = Visibility.Visible;
                        myImageView.Visibility = Visibility.Collapsed;
                    });
                });

                
                return;
            }
        
            // All three slots receive the same horizontal delta, so they keep their one-page
            // spacing while the user drags.
            IsInAnimation = true;
            var ct = this.centerImage.RenderTransform as CompositeTransform;
            ct.TranslateX = ct.TranslateX + e.DeltaManipulation.Translation.X;
            ct = this.leftImage.RenderTransform as CompositeTransform;
            ct.TranslateX = ct.TranslateX + e.DeltaManipulation.Translation.X;
            ct = this.rightImage.RenderTransform as CompositeTransform;
            ct.TranslateX = ct.TranslateX + e.DeltaManipulation.Translation.X;
        }

        private void img1_ManipulationCompleted_1(object sender, ManipulationCompletedEventArgs e)
        {
            if (_photos.Count <= 1)
            {
                return;
            }

            if (_currentAnimations.Count > 0)
            {
                StopAllAnimation();
            }

            var OffScreenItem = centerImage;
            var ct = OffScreenItem.RenderTransform as CompositeTransform;
            // The centre slot's offset decides the outcome; for a flick, a fifth of the release
            // velocity is added. Example: offset 100 with velocity 1000 gives offPos 300.
            var offPos = ct.TranslateX;
            e.Handled = true;
            if (e.IsInertial)
            {
                offPos += e.FinalVelocities.LinearVelocity.X / 5;
            }
            // Dragged right past half the page width: the left photo slides into the centre and
            // the old right slot jumps to the far left to become the new left neighbour. Example:
            // width 480 and offPos 300 > 240 moves to the previous photo.
            if (offPos > this.ActualWidth / 2)
            {
                MoveImageAnimated(OffScreenItem, this.ActualWidth + 10);
                MoveImageAnimated(leftImage, 0);
                MoveImageStatic(rightImage, ((this.ActualWidth + 10) * -1));
                SwapToRight();
            }
            else if ((offPos > 0 && offPos <= this.ActualWidth / 2) || (offPos < 0 && Math.Abs(offPos) < OffScreenItem.ActualWidth / 2))
            {
                MoveImageAnimated(OffScreenItem, 0);
                MoveImageAnimated(leftImage, (this.ActualWidth + 10) * -1);
                MoveImageAnimated(rightImage, this.ActualWidth + 10);
            }
            else if (offPos < 0 && Math.Abs(offPos) > OffScreenItem.ActualWidth / 2)
            {
                MoveImageAnimated(OffScreenItem, (this.ActualWidth + 10) * -1);
                MoveImageAnimated(rightImage, 0);
                MoveImageStatic(leftImage, this.ActualWidth + 10);
                SwapToLeft();
            }
        }
        /// <summary>
        /// Rotates roles after a swipe to the next photo. With more than two photos the outgoing
        /// left photo is unloaded; with two, the leaving photo is still on screen, so it is kept
        /// and copied into the new right slot instead.
        /// </summary>
        void SwapToLeft() 
        {
            var CenterItem = rightImage;
            if (_photos.Count > 2)
            {
                (this.leftImage.DataContext as PreviewImage).UnloadImage();
            }
            rightImage = leftImage;
            leftImage = centerImage;
            centerImage = CenterItem;
            if (this._photos.Count == 2)
            {
                this.rightImage.DataContext = this.leftImage.DataContext;
            }
            index++;
            UpdateIndexes();
        }
        /// <summary>
        /// Mirror of SwapToLeft for moving to the previous photo. The index decreases, and
        /// UpdateIndexes wraps it back into range.
        /// </summary>
        void SwapToRight()
        {
            var CenterItem = leftImage;
            if (_photos.Count > 2)
            {
                (this.rightImage.DataContext as PreviewImage).UnloadImage();
            }
            leftImage = rightImage;
            rightImage = centerImage;
            centerImage = CenterItem;
            if (this._photos.Count == 2)
            {
                this.leftImage.DataContext = this.rightImage.DataContext;
            }
            index--;
            UpdateIndexes();
        }
        void UpdateIndexes() 
        {
            if (index > _photos.Count - 1)
            {
                index = 0;
            }

            if (index < 0)
            {
                index = _photos.Count - 1;
            }

            // left and right are the indexes on either side of the new centre.
            int center = index;
            int left = center - 1;
            int right = center + 1;
            if(left < 0)
            {
                left = _photos.Count - 1;
            }
            if(right > _photos.Count - 1)
            {
                right = 0;
            }
            // If the previous centre is now the right neighbour, the carousel moved backwards and
            // only the left slot needs a new photo; otherwise the right slot does. Example with 5
            // photos, moving from 0 to 4: right is 0, which equals _prevIndex, so photo 3 is
            // loaded on the left.
            if (_prevIndex == right)
            {
                _photos[left].LoadImage(this);
                this.leftImage.DataContext = _photos[left];
            }
            else
            {
                _photos[right].LoadImage(this);
                this.rightImage.DataContext = _photos[right];
            }
            _prevIndex = index;
        }

        private void viewport_ViewportChanged(object sender, ViewportChangedEventArgs e)
        {
            var newViewportSize = new Size(viewport.Viewport.Width, viewport.Viewport.Height);

            // The minimum scale is recomputed only when the viewport size actually changes, for
            // example on rotation; the view is then resized around the last pinch midpoint.
            if (newViewportSize != _viewportSize)
            {
                _viewportSize = newViewportSize;
                CoerceScale(true);
                ResizeImage(false);
            }
        }

        private void OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            _pinching = false;
            _originalScale = _scale;
        }

        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (e.PinchManipulation != null)
            {
                e.Handled = true;

                // Compute the pinch state (start vs. continue)
                if (!_pinching)
                {
                    _pinching = true;

                    // Determine the pinch center relative to the image size
                    var centerOfPinch = e.PinchManipulation.Original.Center;
                    _relativeMidpoint = new Point(
                        centerOfPinch.X / TestImage.ActualWidth,
                        centerOfPinch.Y / TestImage.ActualHeight);

                    // Determine the pinch center in viewport coordinates
                    _screenMidpoint = TestImage.TransformToVisual(viewport).Transform(centerOfPinch);
                }

                // Step 1: Adjust scale factor by relative pinch distance change
                _scale = _originalScale * e.PinchManipulation.CumulativeScale;

                // Step 2: Coerce scale factor to effective zoom limits
                CoerceScale(false);

                // Step 3 & 4: Resize the image and adjust to pinch midpoint
                ResizeImage(false);
            }
            else
            {
                // When a pinch turns into a one-finger pan, the scale is fixed at the clamped
                // value, so the next pinch starts from what is rendered.
                if (_pinching)
                {
                    // Adjust to new coerced scale factor (to match rendered image)
                    _pinching = false;
                    _originalScale = _scale = _coercedScale;
                }
            }
        }
        private void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            _pinching = false;
            _scale = _coercedScale;

            // Once the image is zoomed back to the fit scale, the viewport is hidden and the
            // carousel is shown again.
            if (_scale <= _minScale)
            {
                viewport.Visibility = Visibility.Collapsed;
                myImageView.Visibility = Visibility.Visible;
            }

        }

        private void OnImageOpened(object sender, RoutedEventArgs e)
        {
            _bitmap = (WriteableBitmap)TestImage.Source;
            
            // A scale of 0 is always below _minScale, so the clamp below yields the fit-to-screen
            // scale.
            _scale = 0; // recompute
            CoerceScale(true);
            
            _scale = _coercedScale;

            ResizeImage(true);
        }

        private void ResizeImage(bool center)
        {
            if (_coercedScale != 0 && _bitmap != null)
            {
                // Canvas size is the bitmap's pixel size times the clamped scale, rounded.
                // Example: 1600x1200 at 0.3 gives 480x360.
                double imageWidth = canvas.Width = Math.Round(_bitmap.PixelWidth * _coercedScale);
                double imageHeight = canvas.Height = Math.Round(_bitmap.PixelHeight * _coercedScale);
                xform.ScaleX = xform.ScaleY = _coercedScale;

                viewport.Bounds = new Rect(0, 0, imageWidth, imageHeight);

                if (center)
                {
                    // Centres the image in the viewport. Example: 480x360 in a 480x800 viewport
                    // gives the origin (0, -220).
                    viewport.SetViewportOrigin(new Point(
                        Math.Round((imageWidth - viewport.ActualWidth) / 2),
                        Math.Round((imageHeight - viewport.ActualHeight) / 2)));
                }
                else
                {
                    // Places the origin so the image point at the pinch's relative position stays
                    // under the same screen point.
                    var absoluteMidpoint = new Point(
                        imageWidth * _relativeMidpoint.X,
                        imageHeight * _relativeMidpoint.Y);

                    var viewportOrigin = new Point(
                        (absoluteMidpoint.X - _screenMidpoint.X),
                        (absoluteMidpoint.Y - _screenMidpoint.Y));

                    viewport.SetViewportOrigin(viewportOrigin);
                }
            }
        }
        private void CoerceScale(bool recompute)
        {
            // When entering or exiting pinching, compute a minimum scale factor that confines
            // the image to its original aspect ratio
            if (recompute && _bitmap != null && viewport != null)
            {
                // The fit scale is the smaller of the two axis ratios. Example: viewport 480x800
                // and bitmap 1600x1200 give 0.3 and 0.667, so _minScale is 0.3 and the whole image
                // fits.
                double scaleWidth = viewport.ActualWidth / _bitmap.PixelWidth;
                double scaleHeight = viewport.ActualHeight / _bitmap.PixelHeight;

                _minScale = Math.Min(scaleWidth, scaleHeight);
            }

            // Coerce _scale value to valid _coercedScale for limits 
            _coercedScale = Math.Min(MaxScale, Math.Max(_scale, _minScale));

        }
    }
}
