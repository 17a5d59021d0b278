// Stand-in for Windows.Storage.CreationCollisionOption of Windows Phone 8.
namespace Windows.Storage
{
    public enum CreationCollisionOption { OpenIfExists }
}
