using Microsoft.Phone.Controls;

namespace PocketFtpServer.Classes.HelperClasses
{
    /// <summary>
    /// Shows the wait box while the work runs, with the caption as its message when there is one.
    /// </summary>
    public class DefaultProcessEvent : IProcessEvent
    {
        private MyCustomMessageBox _wait;

        public void Started(string caption)
        {
            _wait = MBStatic.ShowWait();
            if (caption != null)
                _wait.Message = caption;
        }

        public void Finished()
        {
            _wait.Dismiss();
        }
    }
}
