// Stand-in for Microsoft.Xna.Framework.Media.Song (Windows Phone 8): a song of the music library.
namespace Microsoft.Xna.Framework.Media
{
    public sealed class Song
    {
        internal Song(string name) { Name = name; }

        public string Name { get; }
    }
}
