// Stand-in for Microsoft.Xna.Framework.FrameworkDispatcher of Windows Phone 8: pumps XNA's events; the
// stand-in XNA types raise none, so there is nothing to pump.
namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        public static void Update() { }
    }
}
