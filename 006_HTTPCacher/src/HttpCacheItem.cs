/*
 * Holds one cache index record (URL path, key, body-file GUID and creation time) and reads or
 * writes it in a versioned binary layout.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace HTTPCacher
{
    public class HttpCacheItem
    {
        public string Path;
        public string Key;
        public string GUID;

        private int Version = 2;

        //Version 2
        public DateTime CreateDate = DateTime.Now;

        public HttpCacheItem(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            Path = reader.ReadString();
            Key = reader.ReadString();
            GUID = reader.ReadString();
            // Version 1 records carry no date, so CreateDate keeps its initializer value, which is
            // the moment the record was loaded.
            if (version >= 2)
            {
                CreateDate = DateTime.FromBinary(reader.ReadInt64());
            }
        }

        public HttpCacheItem()
        {
        }

        public void SaveToDB(BinaryWriter writer)
        {
            writer.Write(Version);
            writer.Write(Path);
            writer.Write(Key);
            writer.Write(GUID);
            writer.Write(CreateDate.ToBinary());
        }
    }
}
