namespace PocketFtpServer.Classes
{
    /// <summary>
    /// The commands of the main menu's tiles (MainMenuItem.Command holds one cast to int).
    /// </summary>
    public enum MenuTags
    {
        CmdFolder = 0,
        CmdSettings = 1,
        CmdAddProvider = 2,
        CmdDownloads = 3,
        CmdHelp = 4,
        CmdAbout = 5,
    }
}
