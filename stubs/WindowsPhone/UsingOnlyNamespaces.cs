// Stand-in for namespaces of Silverlight for Windows Phone that the code names only in using directives (the
// SkyDrive client): none of their types is used here, so each holds an internal marker that makes it exist.
namespace System.Windows.Documents { internal static class UsingOnlyNamespace { } }
namespace System.Windows.Ink { internal static class UsingOnlyNamespace { } }
namespace System.Windows.Media.Animation { internal static class UsingOnlyNamespace { } }
namespace System.Net.Browser { internal static class UsingOnlyNamespace { } }
namespace Microsoft.Phone.BackgroundTransfer { internal static class UsingOnlyNamespace { } }
