/*
 * Declares the contract for file operations on a file-system provider: work starts through one of
 * three asynchronous Execute overloads (a single file, a list of files, or a named stream),
 * progress is queried through IsCanceled and IsFinished, and Abort stops it.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes.Actions
{
    public interface IFileAction
    {
        Dispatcher Dispatcher { get; }

        BaseFileSystemProvider Provider { get; }
        bool IsCanceled();
        bool IsFinished();

        Task<bool> Execute(FileItem file, DataPacket tokenItem = null);
        Task<bool> Execute(List<FileItem> files);
        Task<bool> Execute(Stream fileStream, string fileName, long streamLength);
        void Abort();
    }
}
