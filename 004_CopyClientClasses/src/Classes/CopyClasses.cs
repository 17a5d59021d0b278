using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace CopyClient.Classes
{
    /// <summary>
    /// OAuth 1.0a access token and secret of a Copy account.
    /// </summary>
    public class CopyToken
    {
        public string OauthToken { get; set; }
        public string OauthTokenSecret { get; set; }
    }

    /// <summary>
    /// One file or folder as the Copy REST API describes it (meta calls).
    /// </summary>
    [DataContract]
    public class CopyItem
    {
        [DataMember] public string id;
        [DataMember] public string path;
        [DataMember] public string name;
        /// <summary>"dir" for a folder, "file" for a file.</summary>
        [DataMember] public string type;
        [DataMember] public long size;
        [DataMember] public long modified_time;
        /// <summary>The thumbnail's address, or null when the item has none.</summary>
        [DataMember] public string thumb;
        [DataMember] public List<CopyItem> children;
    }

    public class DefaultOperationArgs
    {
        public OperationResult Result;
        public string Error;
        public DefaultOperationArgs() { Result = OperationResult.None; Error = ""; }
        public DefaultOperationArgs(OperationResult result, string error) { Result = result; Error = error; }
    }

    public class GetFilesArgs : DefaultOperationArgs
    {
        public List<CopyItem> Files;
    }

    public class DownloadFileArgs : DefaultOperationArgs
    {
        public Stream FileStream { get; set; }
        public long FileSize { get; set; }
    }
}
