/*
 * About page for the app. On load it shows the assembly version and hides the buy button unless
 * the trial flag is set. Each navigation to the page starts the logo storyboard. The buttons open
 * the Marketplace search, detail and review tasks, an email composer and a web browser, with a new
 * launcher created on every click.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using PocketFtpServer.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Navigation;

namespace PocketFtpServer
{
    public partial class AboutBox : PhoneApplicationPage
    {
        public AboutBox()
        {
            InitializeComponent();
            
        }
        private void PhoneApplicationPage_Loaded_1(object sender, RoutedEventArgs e)
        {
            System.Reflection.AssemblyName assembly = new System.Reflection.AssemblyName(
                System.Reflection.Assembly.GetExecutingAssembly().FullName);
            txtVersion.Text = AppResources.txt_version + " " + assembly.Version; 

            // The trial flag is read only on each Loaded event, and this handler only ever
            // collapses the button, never shows it again.
            if (!TrialHelper._isTrial)
            {
                btnBuy.Visibility = Visibility.Collapsed;
            }
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            MarketplaceSearchTask marketplaceSearchTask = new MarketplaceSearchTask();

            marketplaceSearchTask.SearchTerms = "Example Publisher";

            // Show can throw, so any failure shows the localized message instead of leaving the
            // exception unhandled; the buy and review handlers below follow the same pattern.
            try
            {
                marketplaceSearchTask.Show();
            }
            catch
            {
                MessageBox.Show(PocketFtpServer.Resources.AppResources.txt_unabletolaunchmarket);

            }
        }

        private void btnBuy_Click(object sender, RoutedEventArgs e)
        {
            // No ContentIdentifier is set, so the detail task opens the calling app's own listing.
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            try
            {
                marketplaceDetailTask.Show();
            }
            catch
            {
                MessageBox.Show(PocketFtpServer.Resources.AppResources.txt_unabletolaunchmarket);

            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            MarketplaceReviewTask marketplaceRatingTask = new MarketplaceReviewTask();
            try
            {
                marketplaceRatingTask.Show();
            }
            catch
            {
                MessageBox.Show(PocketFtpServer.Resources.AppResources.txt_unabletolaunchmarket);

            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // OnNavigatedTo also runs on back navigation, so the animation restarts whenever the
            // user returns to this page.
            RotateLogo.Begin();
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Create the EmailComposeTask and assign values for 
            // recipient and message subject. 
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = @"wpsupport@publisher.example";
            emailComposeTask.Subject = @"Pocket File Manager";
            emailComposeTask.Show(); 

        }

        private void faceBookClick(object sender, RoutedEventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.Uri = new Uri("https://www.facebook.com/PocketFileManager");
            webBrowserTask.Show(); 
             
        }
    }
}
