/*
 * Lets the user email the item in StaticDB.editItem. The recipient is prefilled with the last
 * address used, and the message with a localized text followed by the item's name. The recipient
 * can be picked with the contact chooser. The send button checks the fields, saves the recipient
 * and runs SendByEmailAction, then returns to the previous page on success.
 */
using PocketFtpServer.Classes;
using PocketFtpServer.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using PocketFtpServer.Classes.Actions;

namespace PocketFtpServer
{
    public partial class SendEmailForm : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        public SendEmailForm()
        {
            InitializeComponent();
            
            localizeToolbar();

            // Without a selected item there is nothing to send, so the page leaves as soon as it is
            // shown (the navigation service is not there yet in the constructor) and fillData never
            // runs.
            if (StaticDB.editItem == null)
            {
                Dispatcher.BeginInvoke(() => NavigationService.GoBack());
                return;
            }

            fillData();
        }

        /// <summary>
        /// The app bar: send and cancel.
        /// </summary>
        private void localizeToolbar()
        {
            // The app bar is built in code so the button labels come from AppResources.
            ApplicationBar = new ApplicationBar();
            ApplicationBarIconButton send = new ApplicationBarIconButton(new Uri("/Assets/AppBar/save.png", UriKind.Relative)) { Text = AppResources.txt_send };
            send.Click += sendClick;
            ApplicationBar.Buttons.Add(send);
            ApplicationBarIconButton cancel = new ApplicationBarIconButton(new Uri("/Assets/AppBar/stop.png", UriKind.Relative)) { Text = AppResources.txt_cancel };
            cancel.Click += cancelClick;
            ApplicationBar.Buttons.Add(cancel);
        }

        private void fillData()
        {
            this.txtRecipient.Text = ((App)Application.Current).Settings.LastMailTo;
            this.txtMessage.Text = AppResources.txt_YourMessageReady + StaticDB.editItem.Name;
        }


        private void txtRecipient_ActionButtonTap(object sender, EventArgs e)
        {
            EmailAddressChooserTask ec = new EmailAddressChooserTask();
            ec.Completed += tsk_Completed;
            ec.Show();
        }

        void tsk_Completed(object sender, EmailResult e)
        {
            // If the chooser is cancelled, the recipient already typed stays unchanged.
            if (e.TaskResult == TaskResult.OK)
            {
                this.txtRecipient.Text = e.Email;
            }
        }

        private void cancelClick(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        private async void sendClick(object sender, EventArgs e)
        {
            // Recipient and subject must hold more than whitespace. The first empty one gets focus
            // and nothing is sent; the message itself may be empty.
            if (this.txtRecipient.Text.Trim() == "")
            {
                this.txtRecipient.Focus();
            }
            else if (this.txtSubject.Text.Trim() == "")
            {
                this.txtSubject.Focus();
            }
            else
            {
                ((App)Application.Current).Settings.LastMailTo = this.txtRecipient.Text.Trim();
                ((App)Application.Current).Settings.SaveSettings();

                SendByEmailAction send = new SendByEmailAction();

                // Moves focus to the page and off the text boxes before the awaited send.
                this.Focus();
                 
                bool result= await send.Execute(StaticDB.editItem, txtRecipient.Text, txtSubject.Text, txtMessage.Text);

                // A failure the user cancelled stays on the page with no message. Other failures
                // show LastError and also stay, and success returns to the previous page.
                if (result == false && send.IsCanceled() == false)
                {
                    await PocketFtpServer.Classes.MBStatic.ShowError(AppResources.txt_smtp_SendFailed + " : " + send.LastError, false);
                }
                else if (result == true)
                {
                    NavigationService.GoBack();
                }

            }
        }
    }
}
