/*
 * Caches HTTP response bodies per store in the application's isolated storage: the index file
 * data.db maps each URL to a key and a GUID, and each body sits in a file named by its GUID under
 * the store's files folder. Construction creates the folders and purges entries older than 30
 * days. Writers load the whole index, change the list and rewrite it through SaveCache. Read and
 * write errors are swallowed, so lookups return null rather than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;


namespace HTTPCacher
{
    public class HttpCacheManager
    {
        /// <summary>
        /// Names the subfolder of httpCache that holds this store, so managers with different names
        /// keep separate indexes and bodies.
        /// </summary>
        string _storeName = "";


        string cacheFolder = "httpCache";
        //data.db is a binary file with info - each data item is HttpCacheItem
        string dbCacheFolder; //here data.db is
        string dbFileName = "data.db";
        string filesCacheFolder; //body of message
        public HttpCacheManager(string storeName)
        {
            _storeName = storeName;

            // For a store named "api", the index lives at httpCache/api/data.db and the bodies at
            // httpCache/api/files/<GUID>.
            dbCacheFolder = Path.Combine(cacheFolder, _storeName);
            filesCacheFolder = Path.Combine(cacheFolder, _storeName, "files");


            prepareStore();

            clearOldCache();
        }

        /// <summary>
        /// Deletes the body file and index entry of every item whose age exceeds 30 days. For
        /// example, an item created 31 days ago is removed and one created exactly 30 days ago
        /// stays. The index is rewritten only when at least one entry was removed.
        /// </summary>
        private void clearOldCache()
        {
            List<HttpCacheItem> result = GetCacheList();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (HttpCacheItem it in result.Where(x => ((DateTime.Now - x.CreateDate).TotalDays > 30)))
                {
                    if (store.FileExists(Path.Combine(filesCacheFolder, it.GUID)))
                    {
                        store.DeleteFile(Path.Combine(filesCacheFolder, it.GUID));
                    }
                }
            }

            if (result.RemoveAll(x => ((DateTime.Now - x.CreateDate).TotalDays > 30)) > 0)
            {
                SaveCache(result);
            }
        }

        private  void prepareStore()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.DirectoryExists(cacheFolder))
                    store.CreateDirectory(cacheFolder);

                if (!store.DirectoryExists(dbCacheFolder))
                    store.CreateDirectory(dbCacheFolder);

                if (!store.DirectoryExists(filesCacheFolder))
                    store.CreateDirectory(filesCacheFolder);
            }
        }


        public string GetCachedItem(string url, string key)
        {
            string result = null;
            try
            {
                // The url argument is not used; the entry is found by key alone, taking the first
                // index entry with that key.
                HttpCacheItem item = GetCacheList().Where(x => x.Key == key).FirstOrDefault();


                if (item != null)
                {
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (StreamReader sr = new StreamReader(store.OpenFile(Path.Combine(filesCacheFolder, item.GUID), FileMode.Open)))
                    {
                        result = sr.ReadToEnd();
                    }

                }

            }
            catch
            {
                // A missing body file or an unreadable index yields null, the same as a cache
                // miss.
                result = null;
            }
            return result;
        }

        /// <summary>
        /// The cached body stored for this URL as a stream, or null when there is none.
        /// </summary>
        public Stream GetResponse(string url)
        {
            string key = GetKeyForURL(url);
            string body = key == null ? null : GetCachedItem(url, key);
            // The stored text is encoded as UTF-8 into a new in-memory stream that the caller
            // owns.
            return body == null ? null : new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// Empties this store: every body and the index.
        /// </summary>
        public void ClearResponses()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (HttpCacheItem it in GetCacheList())
                {
                    if (store.FileExists(Path.Combine(filesCacheFolder, it.GUID)))
                        store.DeleteFile(Path.Combine(filesCacheFolder, it.GUID));
                }
            }
            // Writing an empty list leaves a valid index with a count of zero rather than deleting
            // data.db.
            SaveCache(new List<HttpCacheItem>());
        }

        public string GetKeyForURL(string URL)
        {
            string result = null;
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {

                    if (store.FileExists(Path.Combine(dbCacheFolder, dbFileName)))
                    {
                        using (BinaryReader br = new BinaryReader(store.OpenFile(Path.Combine(dbCacheFolder, dbFileName), FileMode.Open)))
                        {
                            int version = br.ReadInt32();
                            int count = br.ReadInt32();
                            for (int i = 0; i < count; ++i)
                            {
                                HttpCacheItem it = new HttpCacheItem(br);
                                // URLs match case-insensitively by comparing upper-cased forms,
                                // and the scan stops at the first matching record without reading
                                // the rest.
                                if (it.Path.ToUpper() == URL.ToUpper())
                                {
                                    result = it.Key;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return result;
        }


        private void SaveCache(List<HttpCacheItem> result)
        {
            // Recreates the folders in case they were removed after construction, so opening
            // data.db does not fail.
            prepareStore();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create truncates any existing index, so the list passed in becomes the
                // entire index.
                using (BinaryWriter bw = new BinaryWriter(store.OpenFile(Path.Combine(dbCacheFolder, dbFileName), FileMode.Create)))
                {
                    bw.Write(Version);
                    bw.Write(result.Count);
                    foreach (HttpCacheItem it in result)
                    {
                        it.SaveToDB(bw);
                    }
                }
            }
        }

        /// <summary>
        /// Format version of the data.db header, separate from the version each HttpCacheItem
        /// writes for its own record.
        /// </summary>
        int Version = 1;
        public void AddOrReplaceCacheItem(string URL, string Key, string Body)
        {
            prepareStore();
            List<HttpCacheItem> result = GetCacheList();
            // An existing entry for the URL keeps its GUID and CreateDate, so its body file is
            // overwritten and its 30-day age is not reset.
            var newItem = result.Where(x => x.Path.ToUpper() == URL.ToUpper()).FirstOrDefault();
            if (newItem == null)
            {
                newItem = new HttpCacheItem();
                newItem.GUID = Guid.NewGuid().ToString();
                newItem.Path = URL;
                newItem.Key = Key;
                result.Add(newItem);
            }
            else newItem.Key = Key;

            // A failed body write is ignored and the index is still saved.
            try
            {

                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (StreamWriter sw = new StreamWriter(store.OpenFile(Path.Combine(filesCacheFolder, newItem.GUID), FileMode.Create)))
                {
                    sw.Write(Body);
                }
            }
            catch
            {
            }
            SaveCache(result);

        }


        /// <summary>
        /// Reads the whole index into a list; a missing file or a read failure yields the entries
        /// read so far, possibly none.
        /// </summary>
        private List<HttpCacheItem> GetCacheList()
        {
            List<HttpCacheItem> result = new List<HttpCacheItem>();

            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {

                    if (store.FileExists(Path.Combine(dbCacheFolder, dbFileName)))
                    {
                        using (BinaryReader br = new BinaryReader(store.OpenFile(Path.Combine(dbCacheFolder, dbFileName), FileMode.Open)))
                        {
                            int version = br.ReadInt32();
                            int count = br.ReadInt32();
                            for (int i = 0; i < count; ++i)
                            {
                                // A record that throws while parsing is left out of the list
                                // instead of ending the read.
                                try
                                {
                                    result.Add(new HttpCacheItem(br));
                                }
                                catch
                                {
                                }
                            }

                        }
                    }
                }
            }
            catch
            {

            }
            return result;
        }
    }
}
