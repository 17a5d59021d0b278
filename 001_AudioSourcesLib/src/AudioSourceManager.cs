/*
 * Keeps an in-memory list of audio tracks and saves it to, or loads it from, one binary file in
 * the application's isolated storage. The constructor loads the file at once. SaveTracks writes a
 * track count followed by each track's record, and ReloadTracks reads the same layout back. The
 * record layout is set by AudioTrackItem's read and write methods, so those must stay in step with
 * each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace AudioSourcesLib
{
    public class AudioSourceManager
    {
        /// <summary>
        /// Public and mutable, so callers edit this list directly and must call SaveTracks to
        /// persist their changes.
        /// </summary>
        public List<AudioTrackItem> AllTracks = new List<AudioTrackItem>();
        public string DBFileName = "tracks.dat";

        public AudioSourceManager()
        {
            ReloadTracks();
        }

        public void ReloadTracks()
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // With no saved file yet, the list is left as it is; else it is replaced by the
                // file's tracks.
                if (storage.FileExists(DBFileName))
                {
                    // The list is cleared only after the file is known to exist.
                    AllTracks.Clear();
                    using (var reader = new BinaryReader(storage.OpenFile(DBFileName, FileMode.Open, FileAccess.Read)))
                    {
                        // The leading count sets how many records are read; if the file holds
                        // fewer, reading throws and the list keeps the tracks read so far.
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; ++i)
                        {
                            AllTracks.Add(new AudioTrackItem(reader));
                        }
                    }
                }
            }
        }

        public void SaveTracks()
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create truncates any existing file, so a shorter list leaves no stale
                // records behind.
                using (var writer = new BinaryWriter(storage.OpenFile(DBFileName, FileMode.Create)))
                {
                    writer.Write(AllTracks.Count);
                    foreach (var entry in AllTracks)
                    {
                        entry.SaveToStream(writer);
                    }
                }
            }
        }
    }
}
