// Stand-in for Microsoft.Xna.Framework.Media.PhoneExtensions.PictureExtensions of Windows Phone 8.
namespace Microsoft.Xna.Framework.Media.PhoneExtensions
{
    public static class PictureExtensions
    {
        public static string GetPath(this Picture picture) => picture.FilePath;
    }
}
