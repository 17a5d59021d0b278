namespace WPTcpConnections.Http.Messages
{
    /// <summary>
    /// This enum has no access modifier, so it is internal and usable only within this assembly.
    /// </summary>
    enum RState { METHOD, URL, URLPARM, URLVALUE, VERSION, HEADERKEY, HEADERVALUE, BODY, OK, HOST };
}
