/*
 * Checks HttpCacheManager, which keeps for each URL one key and one cached body in the isolated
 * store under httpCache and the given name. One test adds, replaces and looks up entries. The
 * other writes a data.db by hand with HttpCacheItem.SaveToDB and checks that loading drops an
 * entry older than thirty days along with its body file.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using HTTPCacher;
using Xunit;

namespace PocketFtpServer.Tests
{
    public class HttpCacheTests
    {
        [Fact]
        public void KeepsReplacesAndReturnsABodyForAnUrl()
        {
            // A unique name for each run, so the cache folders of different tests never meet.
            var cache = new HttpCacheManager("t" + Guid.NewGuid().ToString("N"));
            cache.AddOrReplaceCacheItem("https://host/a", "k1", "<xml>1</xml>");
            // The lookup ignores case: the upper-case URL finds the entry stored in lower case.
            Assert.Equal("k1", cache.GetKeyForURL("HTTPS://HOST/A"));
            Assert.Equal("<xml>1</xml>", cache.GetCachedItem("https://host/a", "k1"));

            cache.AddOrReplaceCacheItem("https://host/a", "k2", "<xml>2</xml>");
            Assert.Equal("k2", cache.GetKeyForURL("https://host/a"));
            Assert.Equal("<xml>2</xml>", cache.GetCachedItem("https://host/a", "k2"));
            // Replacing an entry drops the old key, and its body can no longer be read.
            Assert.Null(cache.GetCachedItem("https://host/a", "k1"));
            Assert.Null(cache.GetKeyForURL("https://host/b"));
        }

        [Fact]
        public void DropsEntriesOlderThanThirtyDays()
        {
            string store = "t" + Guid.NewGuid().ToString("N");
            // The first manager creates the store's folders, so data.db and files can be written
            // into them.
            new HttpCacheManager(store);
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var w = new BinaryWriter(iso.OpenFile(Path.Combine("httpCache", store, "data.db"), FileMode.Create)))
                {
                    w.Write(1);
                    w.Write(2);
                    foreach (var (key, days) in new[] { ("old", 31), ("kept", 29) })
                    {
                        // 31 and 29 days old lie on either side of the thirty-day limit.
                        new HttpCacheItem { Path = "u/" + key, Key = key, GUID = key, CreateDate = DateTime.Now.AddDays(-days) }.SaveToDB(w);
                        using (var body = new StreamWriter(iso.OpenFile(Path.Combine("httpCache", store, "files", key), FileMode.Create)))
                            body.Write(key);
                    }
                }
            }

            // Loading reads the hand-written data.db; the old entry is dropped and its body file
            // deleted.
            var cache = new HttpCacheManager(store);
            Assert.Null(cache.GetKeyForURL("u/old"));
            Assert.Equal("kept", cache.GetCachedItem("u/kept", "kept"));
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.False(iso.FileExists(Path.Combine("httpCache", store, "files", "old")));
        }
    }
}
