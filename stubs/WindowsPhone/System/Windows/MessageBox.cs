// Stand-in for System.Windows.MessageBox of Silverlight for Windows Phone: Show waits, as on the phone,
// until the person answers at the device (`answer OK`, `answer Cancel`, or `back`); the UI thread keeps
// running queued work meanwhile.
using System.Threading;

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public sealed class MessageBox
    {
        MessageBox(string text, string caption, MessageBoxButton button)
        {
            Text = text;
            Caption = caption;
            Button = button;
        }

        internal string Text { get; }
        internal string Caption { get; }
        internal MessageBoxButton Button { get; }
        MessageBoxResult? _result;
        readonly ManualResetEventSlim _answered = new ManualResetEventSlim();

        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, "", MessageBoxButton.OK);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var box = new MessageBox(messageBoxText, caption, button);
            WindowsPhone.PhoneState.SetOpen(box, true);
            try
            {
                var dispatcher = Deployment.Current.Dispatcher;
                if (dispatcher.CheckAccess())
                    dispatcher.PushFrame(() => box._result.HasValue);
                else
                    box._answered.Wait();
                return box._result ?? MessageBoxResult.None;
            }
            finally
            {
                WindowsPhone.PhoneState.SetOpen(box, false);
            }
        }

        /// <summary>The device's answer: "OK", "Cancel" (OKCancel only) or null for the back key; false if no such button.</summary>
        internal bool Answer(string button)
        {
            MessageBoxResult result;
            if (button == null)
                result = Button == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.None;
            else if (!Enum.TryParse(button, true, out result) || result == MessageBoxResult.None || result == MessageBoxResult.Yes || result == MessageBoxResult.No
                     || (result == MessageBoxResult.Cancel && Button != MessageBoxButton.OKCancel))
                return false;
            _result = result;
            _answered.Set();
            return true;
        }

        internal string[] Buttons => Button == MessageBoxButton.OKCancel ? new[] { "OK", "Cancel" } : new[] { "OK" };
    }
}
