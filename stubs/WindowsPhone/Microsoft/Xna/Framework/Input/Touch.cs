// Stand-in for the namespace Microsoft.Xna.Framework.Input.Touch, which the code names only in a using
// directive (C1TimeSelector): none of its types is used, so it holds an internal marker that makes it exist.
namespace Microsoft.Xna.Framework.Input.Touch { internal static class UsingOnlyNamespace { } }
