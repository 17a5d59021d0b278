/*
 * Shows one on/off cell; changing IsOn starts the TurnOn or TurnOff storyboard from its markup.
 */
namespace PocketFtpServer.Classes.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    public partial class CharRectControl : UserControl
    {
        private bool _isOn = false;
        public bool IsOn 
        { 
            get { return _isOn; }
            set { setIsOn(value); }
        }

        public CharRectControl()
        {
            InitializeComponent();
        }
        private void setIsOn(bool value)
        {
            // The flag is stored first, and there is no check against the old value, so
            // reassigning the same value restarts its storyboard.
            _isOn = value;
            if (value)
                TurnOn.Begin();
            else
                TurnOff.Begin();
        }
    }
}
