/*
 * Holds a string key and value, set through properties or the two-argument constructor.
 */
namespace PocketFtpServer.Classes
{
    public class InfoItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public InfoItem() { }
        public InfoItem(string key, string value) 
        {
            Key = key;
            Value = value;
        }
    }
}
