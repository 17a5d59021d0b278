// Stand-in for the namespace Windows.Storage.AccessCache, which the code names only in a using directive.
namespace Windows.Storage.AccessCache { internal static class UsingOnlyNamespace { } }
