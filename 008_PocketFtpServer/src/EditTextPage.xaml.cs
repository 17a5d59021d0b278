using System;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace PocketFtpServer.EditText
{
    /// <summary>
    /// Asks for one text, e.g. a name, under a title and a message. The caller sets it up with ShowView,
    /// opens the page and reads EditResult once EDITSTATE is 1 and EDITRESULT is 2 (confirmed).
    /// </summary>
    public partial class EditTextPage : PhoneApplicationPage
    {
        public static int EDITSTATE;
        public static int EDITRESULT;
        public static string EditResult;
        private static string _title;
        private static string _message;

        public static void ShowView(string title, string message, string text)
        {
            _title = title;
            _message = message;
            EditResult = text;
            EDITSTATE = 0;
            EDITRESULT = 0;
        }

        public EditTextPage()
        {
            InitializeComponent();
            txtTitle.Text = _title;
            txtMessage.Text = _message;
            txtValue.Text = EditResult;
        }

        private void okClick(object sender, EventArgs e)
        {
            EditResult = txtValue.Text;
            EDITRESULT = 2;
            NavigationService.GoBack();
        }

        private void cancelClick(object sender, EventArgs e)
        {
            EDITRESULT = 1;
            NavigationService.GoBack();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            EDITSTATE = 1;
            base.OnNavigatedFrom(e);
        }
    }
}
