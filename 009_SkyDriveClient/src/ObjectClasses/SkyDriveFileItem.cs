/*
 * Holds the fields of one stored file or folder entry, from identifiers and size to links and
 * timestamps.
 */
using System;
using System.Collections.Generic;

namespace SkyDriveClient.ObjectClasses
{
    public class SkyDriveFileItem
    {
        public string thumbnail { get; set; }

        public string id { get; set; }

        public Dictionary<string, string> from { get; set; }

        public string name { get; set; }

        public string description { get; set; }

        public string parent_id { get; set; }

        public long size { get; set; }

        public string upload_location { get; set; }

        public int comments_count { get; set; }

        public bool comments_enabled { get; set; }

        public bool is_embeddable { get; set; }

        public string source { get; set; }

        public string link { get; set; }

        public string type { get; set; }

        public Dictionary<string, string> shared_with { get; set; }

        public DateTime created_time { get; set; }

        public DateTime updated_time { get; set; }

        public string path { get; set; }

        public SkyDriveFileItem()
        {
            // Both dictionaries start empty rather than null, so a new item can be read or filled
            // without a null check; the public setters can still replace them with null.
            from = new Dictionary<string, string>();
            shared_with = new Dictionary<string, string>();
        }
    }
}
