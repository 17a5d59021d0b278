// Stand-in for Microsoft.Xna.Framework.Media.PhoneExtensions.MediaLibraryExtensions of Windows Phone 8: a
// picture known by the token the phone hands the app when a person shares it from the photos hub (the
// device's "sharepicture" command adds one with AddPictureToken).
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Microsoft.Xna.Framework.Media.PhoneExtensions
{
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
    }
}
