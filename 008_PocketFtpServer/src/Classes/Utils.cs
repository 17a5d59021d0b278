using System;
using System.Linq;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// Folders and names of a storage as the path part of an http address.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// A folder ("\a\b" or "/a/b") and an escaped name joined as "/a/b/name", each folder name escaped.
        /// </summary>
        public static string CombineHttpUrl(string folder, string name)
        {
            return string.Concat(folder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(x => "/" + Uri.EscapeDataString(x))) + "/" + name;
        }

        public static string GetHttpFileName(string name)
        {
            return Uri.EscapeDataString(name);
        }

        public static string HttpFileName(string name)
        {
            return GetHttpFileName(name);
        }
    }
}
