// Stand-in for Windows.Storage.NameCollisionOption of Windows Phone 8.
namespace Windows.Storage
{
    public enum NameCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists }
}
