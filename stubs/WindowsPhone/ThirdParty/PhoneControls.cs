// Stand-in for the third-party phone controls the XAML names: WPControls.Controls.RoundButton (a round
// button with an image) and Telerik's RadTextBox (a text box with an action button). Plain: a tap clicks the
// button; `tap` on a RadTextBox's action button is not modelled.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPControls.Controls
{
    public class RoundButton : Button
    {
        public ImageSource MainImage { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadTextBox : TextBox
    {
        public Visibility ActionButtonVisibility { get; set; } = Visibility.Collapsed;

        public event EventHandler<EventArgs> ActionButtonTap;
    }
}

namespace System.Windows.Controls
{
    /// <summary>Stand-in for RichTextBox's ContentChanged arguments.</summary>
    public class ContentChangedEventArgs : RoutedEventArgs { }
}
