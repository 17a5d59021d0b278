namespace WPTcpConnections.FtpClient
{
    /// <summary>
    /// One command sent on the command connection and the reply read for it.
    /// </summary>
    public class FTPClientCmd
    {
        public string CMD { get; set; }
        public string Response { get; set; }
        public string Error { get; set; }
        public FTPClientCmdResult Result { get; set; }

        /// <summary>
        /// The reply code, 0 when none was read.
        /// </summary>
        public int ResponseCode { get; set; }
    }
}
