/*
 * Compresses the selected files from the main page's archive menu. It does nothing while the page
 * is busy, shows the trial dialog in trial mode, and shows an error at the root folder. Otherwise
 * it runs a compress action, and if that returns true it leaves multi-select, clears the selection
 * and reloads the file list.
 */
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using Tcp;
using Microsoft.Phone.Shell;
using PocketFtpServer.Resources;
using PocketFtpServer.Classes; 
using System.Windows.Threading;
using System.Linq; 
using async;
using PocketFtpServer.Classes.ViewModel;
using PocketFtpServer.Classes.Providers; 
using PocketFtpServer.Classes.Actions;
using Microsoft.Phone.Tasks;
using System.Windows.Controls;
using WPControls; 
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation; 
using TrialMode;
using System.Windows.Resources; 
using PocketFtpServer.Converter;
using Microsoft.Phone.Tasks; 

namespace PocketFtpServer
{
    public partial class MainPage : PhoneApplicationPage
    { 
        async void menuArchive_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusy)
                return;

            if (TrialHelper._isTrial)
            { 
                TrialHelper.ShowTrialDialog();
                return; 
            }

                // The root path "\\" is rejected before any action object is created.
                if (StaticDB.Provider.CurrentFolder == "\\")
                {
                    await MBStatic.ShowError(AppResources.txt_CompressNotSupportedFromHere);
                    return;
                }
                _runningAction = new CompressFilesAction();
                // ToList snapshots the selected items before awaiting, so selection changes during
                // the action do not alter its input.
                if (await _runningAction.Execute(_allFiles.Where(x => x.IsSelected).ToList()) == true)
                {
                    IsMultiSelect = false;
                    DeselectAll();
                    LoadFiles(true);
                }
                // Reset after the awaited action returns, whether it reported success or not.
                _runningAction = null;
        }
    }
}
