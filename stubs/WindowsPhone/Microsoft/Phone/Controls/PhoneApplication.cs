// Stand-in for Microsoft.Phone.Controls.PhoneApplicationFrame and PhoneApplicationPage of Windows Phone 8:
// the app's frame (navigation, see System/Windows/Navigation) and its pages (application bar, back key,
// orientation, State). The device presses the back key through the frame: BackKeyPress (cancelable), then
// back, or the app closes when the back stack is empty.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }

    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }

        public PageOrientation Orientation { get; }
    }

    public class PhoneApplicationFrame : Frame
    {
        public PhoneApplicationFrame()
        {
            Width = 480;
            Height = 800;
            LastCreated = this;
        }

        /// <summary>The frame the app made last: the one the device navigates to the start page.</summary>
        internal static PhoneApplicationFrame LastCreated { get; set; }

        public PageOrientation Orientation { get; internal set; } = PageOrientation.PortraitUp;

        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        /// <summary>The back key: false when nothing cancelled it and there is no page to go back to (the app closes).</summary>
        internal bool PressBackKey()
        {
            var args = new CancelEventArgs();
            BackKeyPress?.Invoke(this, args);
            (Content as PhoneApplicationPage)?.PressBackKey(args);
            if (args.Cancel)
                return true;
            if (!CanGoBack)
                return false;
            GoBack();
            return true;
        }
    }

    public class ObscuredEventArgs : EventArgs
    {
        public bool IsLocked { get; internal set; }
    }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        internal void PressBackKey(CancelEventArgs e)
        {
            BackKeyPress?.Invoke(this, e);
            OnBackKeyPress(e);
        }

        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e) => OrientationChanged?.Invoke(this, e);
    }
}
