// Stand-in for Microsoft.Xna.Framework.Media.PhoneExtensions.MediaLibraryExtensions.SaveSong (Windows Phone
// 8): copies (CopyToLibrary) or moves a sound file into the music library (see ../MediaLibrary.cs) and tells
// the device. The file is named by a phone path (c:\..., d:\...) or by a path in the app's isolated storage.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Media.PhoneExtensions
{
    public enum SaveSongOperation { CopyToLibrary, MoveToLibrary }

    public sealed class SongMetadata
    {
    }

    public static class MediaLibraryExtensions
    {
        public static Song SaveSong(this MediaLibrary library, Uri filename, SongMetadata songMetadata, SaveSongOperation operation)
        {
            string path = filename.OriginalString;
            string source = path.Length >= 2 && path[1] == ':'
                ? Windows.Storage.StorageFile.Local(path)
                : Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, path.Replace('\\', '/'));
            if (!File.Exists(source))
                throw new FileNotFoundException("No such song file: " + path);
            string folder = Windows.Storage.StorageFile.Local(MediaLibrary.MusicFolder);
            Directory.CreateDirectory(folder);
            string name = Path.GetFileName(source);
            if (operation == SaveSongOperation.MoveToLibrary)
                File.Move(source, Path.Combine(folder, name), true);
            else
                File.Copy(source, Path.Combine(folder, name), true);
            WindowsPhone.PhoneState.Notify("media library: saved song " + name);
            return new Song(Path.GetFileNameWithoutExtension(name));
        }
    }
}
