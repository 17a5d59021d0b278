// Stand-in for Microsoft.Xna.Framework.Media.MediaLibrary of Windows Phone 8: the phone's media library.
namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary : System.IDisposable
    {
        public void Dispose() { }
    }
}
