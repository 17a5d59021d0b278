// Stand-in for namespaces of Windows Phone 8 that the app's main page names only in using directives (their
// types are used by code of later jobs): each holds an internal marker that makes it exist.
namespace Microsoft.Phone.Store { internal static class UsingOnlyNamespace { } }
namespace Microsoft.Phone.Marketplace { internal static class UsingOnlyNamespace { } }
namespace Microsoft.Phone.Scheduler { internal static class UsingOnlyNamespace { } }
namespace Windows.Phone.System.UserProfile { internal static class UsingOnlyNamespace { } }
namespace Windows.Storage.FileProperties { internal static class UsingOnlyNamespace { } }
