/*
 * Shows the text of the item held in StaticDB.editItem in a text box. After the XAML loads, the
 * application bar buttons get their captions and the file is read asynchronously through
 * GetTextFile, and the cancel button leaves the page by going back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Actions;
using WPTcpConnections;

namespace PocketFtpServer
{
    public partial class TextEditor : PhoneApplicationPage
    {
        public TextEditor()
        {
            InitializeComponent();
            // Needs the application bar built by the XAML load, which is why it follows
            // InitializeComponent.
            this.TranslateMenu();
            // Runs after InitializeComponent because it writes to txtEditor; it is async void, so
            // the constructor returns before the text arrives.
            loadData();
        }

        async private void loadData()
        {
            DataPacket Result = new DataPacket();
            GetTextFile TextAction = new GetTextFile();
            // Execute fills Result.StringBuilderData when it returns true; on false the box keeps
            // its XAML content.
            if (await TextAction.Execute(StaticDB.editItem, Result))
            {
                txtEditor.Text = Result.StringBuilderData.ToString();
                // The builder is emptied once its text is in the box, so the file's text is not
                // kept a second time in Result.
                Result.StringBuilderData.Clear();
            }
        }


        /// <summary>
        /// The application bar's texts from the app's resources: save, cancel.
        /// </summary>
        private void TranslateMenu()
        {
            (ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = PocketFtpServer.Resources.AppResources.txt_ab_save;
            (ApplicationBar.Buttons[1] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = PocketFtpServer.Resources.AppResources.txt_cancel;
        }

        private void menuSave(object sender, EventArgs e)
        {

        }

        private void menuCancel(object sender, EventArgs e)
        {
            // Returns to the previous page; the text in the box is discarded.
            NavigationService.GoBack();
        }
    }
}
