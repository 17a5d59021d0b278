// Namespaces of the app that the first commit's files name only in using directives, while the types they
// stand for come with later jobs (or are used by code of later jobs): each holds an internal marker that
// makes it exist.
namespace PocketFtpServer.Amazon { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Controls { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.DataBinding { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Excel { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.FSManagers { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.FtpClients { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.MediaViewer { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.PictureRotate { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Properties { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.Actions { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.CloudFileSystem { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.Connections { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.Popups { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.UIClasses { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.Upload { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.WindowsVideo { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServerCore.Server.Models { internal static class UsingOnlyNamespace { } }
namespace WPTcpConnections.FileSystemProviders.TcpConnections { internal static class UsingOnlyNamespace { } }
namespace WPTcpConnections.FileSystemProviders.FtpWindows { internal static class UsingOnlyNamespace { } }
namespace Windows.System { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Helper { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Converter { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.ViewModel { internal static class UsingOnlyNamespace { } }
namespace PocketFtpServer.Classes.Providers { internal static class UsingOnlyNamespace { } }
namespace Tcp { internal static class UsingOnlyNamespace { } }
namespace TrialMode { internal static class UsingOnlyNamespace { } }
namespace async { internal static class UsingOnlyNamespace { } }
namespace TcpConnections { internal static class UsingOnlyNamespace { } }
