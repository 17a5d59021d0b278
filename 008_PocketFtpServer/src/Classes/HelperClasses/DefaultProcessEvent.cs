using Microsoft.Phone.Controls;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// Hears the start and the end of work that App.RunProcess awaits.
    /// </summary>
    public interface IProcessEvent
    {
        void Started(string caption);
        void Finished();
    }
}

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
