using System.Text;

namespace WPTcpConnections
{
    /// <summary>
    /// What a file action hands back to its caller besides its result: the text a file action read
    /// (GetTextFile fills StringBuilderData line by line for the text editor).
    /// </summary>
    public class DataPacket
    {
        public StringBuilder StringBuilderData { get; set; }

        public DataPacket()
        {
            StringBuilderData = new StringBuilder();
        }
    }
}
