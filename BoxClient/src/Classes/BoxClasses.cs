/*
 * Data shapes for the client: DataContract classes that DataContractJsonSerializer fills from the
 * API's JSON by matching field names, plus the token holder and the result objects the async calls
 * return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace BoxClient.Classes
{
    /// <summary>
    /// OAuth 2 tokens of a Box account. ExpiresIn is the UTC time the access token runs out.
    /// </summary>
    public class BoxToken
    {
        public string OauthToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// An end time, not a duration. RequestTokenAsync sets it 20 s early, and CallAsync
        /// compares it with UtcNow.
        /// </summary>
        public DateTime ExpiresIn { get; set; }
    }

    [DataContract]
    public class BoxSharedLink
    {
        [DataMember] public string url;
        [DataMember] public string access;
    }

    /// <summary>
    /// A file or folder as Box Content API 2.0 describes it.
    /// </summary>
    [DataContract]
    public class BoxItem
    {
        /// <summary>"folder" or "file".</summary>
        [DataMember] public string type;
        [DataMember] public string id;
        [DataMember] public string name;
        [DataMember] public long size;
        [DataMember] public string created_at;
        [DataMember] public string modified_at;
        [DataMember] public BoxSharedLink shared_link;

        /// <summary>
        /// Any other type, null included, counts as a file.
        /// </summary>
        public bool IsFolder { get { return type == "folder"; } }
    }

    [DataContract]
    public class BoxCollection
    {
        [DataMember] public int total_count;
        [DataMember] public List<BoxItem> entries;
    }

    public class DefaultOperationArgs
    {
        public OperationResult Result;
        public string Error;
        /// <summary>
        /// The default starts at None with an empty Error. The client's calls start at Error and
        /// set Done only on success.
        /// </summary>
        public DefaultOperationArgs() { Result = OperationResult.None; Error = ""; }
        public DefaultOperationArgs(OperationResult result, string error) { Result = result; Error = error; }
    }

    public class GetFilesArgs : DefaultOperationArgs
    {
        public List<BoxItem> Files;
    }

    public class DownloadFileArgs : DefaultOperationArgs
    {
        public Stream FileStream { get; set; }
        public long FileSize { get; set; }
    }
}
