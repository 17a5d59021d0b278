// Stand-in for Microsoft.Phone.Tasks.EmailAddressChooserTask of Windows Phone 8: Show tells the device that the
// contact chooser opened. The stand-in phone has no contacts, so the chooser comes back as when the person
// presses back (Cancel).
using System;
using System.Windows;

namespace Microsoft.Phone.Tasks
{
    public sealed class EmailAddressChooserTask
    {
        public event EventHandler<EmailResult> Completed;

        public void Show()
        {
            WindowsPhone.PhoneState.Notify("email address chooser task");
            Deployment.Current.Dispatcher.BeginInvoke(() => Completed?.Invoke(this, new EmailResult(TaskResult.Cancel)));
        }
    }
}
