// Stand-in for Microsoft.Xna.Framework.Media.PhoneExtensions.MediaLibraryExtensions.SaveSong (Windows Phone
// 8): copies (CopyToLibrary) or moves a sound file into the music library (see ../MediaLibrary.cs) and tells
// the device. The file is named by a phone path (c:\..., d:\...) or by a path in the app's isolated storage.
// GetPictureFromToken: a picture known by the token the phone hands the app when a person shares it from the
// photos hub (the device's "sharepicture" command adds one with AddPictureToken).
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Microsoft.Xna.Framework.Media.PhoneExtensions
{
    public enum SaveSongOperation { CopyToLibrary, MoveToLibrary }

    public sealed class SongMetadata
    {
    }

    public static class MediaLibraryExtensions
    {
        static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();

        public static string AddPictureToken(string path)
        {
            string token = "{" + Guid.NewGuid() + "}";
            Tokens[token] = Path.GetFullPath(path);
            return token;
        }

        public static Picture GetPictureFromToken(this MediaLibrary library, string token)
        {
            string path;
            if (!Tokens.TryGetValue(token, out path))
                throw new InvalidOperationException("No picture for the token " + token);
            return new Picture(path);
        }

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
