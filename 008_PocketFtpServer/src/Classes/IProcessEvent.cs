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
