/*
 * Code-behind for a help page that only loads its XAML and starts the RotateLogo storyboard
 * whenever the page is navigated to. Its two RichTextBox ContentChanged handlers are empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
using System.Net.NetworkInformation;


namespace PocketFtpServer.Helps
{
    public partial class HelpForm_ru_ru : PhoneApplicationPage
    {
        public HelpForm_ru_ru()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            RotateLogo.Begin();
        }

        private void RichTextBox_ContentChanged_1(object sender, ContentChangedEventArgs e)
        {

        }

        private void RichTextBox_ContentChanged(object sender, ContentChangedEventArgs e)
        {

        }
    }
}
