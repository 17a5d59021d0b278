/*
 * Shows the trial prompt and opens the store detail page when the left (yes) button is chosen;
 * _isTrial starts as true.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using PocketFtpServer.Classes;
using System;

namespace PocketFtpServer
{
    public class TrialHelper
    {
        /// <summary>
        /// Declared async void, so callers cannot await it or catch its errors.
        /// </summary>
        public static async void ShowTrialDialog()
        {
            var result = await MBStatic.ShowTrialMessage(Resources.AppResources.txt_Trial, Resources.AppResources.txt_TrialHelpText, Resources.AppResources.txt_yes, Resources.AppResources.txt_no);
            if (result == CustomMessageBoxResult.LeftButton)
            {
                var marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.Show();
            }
        }

        public static bool _isTrial = true;
    }
}
