// Stand-in for Microsoft.Xna.Framework.Media.Picture of Windows Phone 8: a picture of the media library, a
// file of this machine.
using System.IO;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Picture
    {
        internal Picture(string path) { FilePath = path; }

        internal string FilePath { get; }
        public string Name => Path.GetFileName(FilePath);

        public Stream GetImage() => File.OpenRead(FilePath);
    }
}
