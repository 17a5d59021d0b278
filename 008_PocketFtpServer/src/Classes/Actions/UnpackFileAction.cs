/*
 * Unpacks a zip, tar, gz, rar or 7z file from the current storage provider into a new folder named
 * after the archive. Each entry's name and copy progress appear in a box with an Abort button.
 * Execute shows the box, runs unpackArchive on a separate task and reports through a completion
 * source whether it returned or threw. unpackArchive picks a SharpCompress reader by extension,
 * keeps every entry path inside the new folder and copies data in 64 KiB blocks, checking the
 * shared cancellation source after each block. A cancelled unpack reports true, with IsCanceled
 * set.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using SharpCompress.Archives;
using SharpCompress.Archives.GZip;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.Utils;

namespace PocketFtpServer.Classes.Actions
{
    public class UnpackFileAction : IFileAction
    {
        bool _isCanceled = false;
        /// <summary>
        /// Cancelled by the box's Dismissed handler and by Abort, and polled by the copy loop; it
        /// is never reset.
        /// </summary>
        CancellationTokenSource _cancelUnpack = new CancellationTokenSource();

        ProgressBar _pgBar = null;
        MyCustomMessageBox _messageBox = null;
        Task unpackTask = null; //marks the decompression running

        public Dispatcher Dispatcher
        {
            get { return App.RootFrame.Dispatcher;}
        }

        public bool IsCanceled()
        {
            return _isCanceled;
        }

        public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            TaskCompletionSource<bool> success = new TaskCompletionSource<bool>();
            // Unlike the name and progress updates, which are posted to the dispatcher, the box is
            // built and shown right here, so Execute must be called on the UI thread.
            this.createDecompressUI();
            this._messageBox.Show(false);
            // unpackArchive logs its errors and passes them on, so a failed unpack reaches the
            // false branch.
            unpackTask = new Task( () =>
            {
				try
				{
					// A cancelled unpack returns normally and is reported as true; callers tell it
					// apart by IsCanceled.
					this.unpackArchive(file);
                    success.SetResult(true);
				}
				catch
				{
                    success.SetResult(false);
				}

                _isFinished = true;


           }, _cancelUnpack.Token);
            unpackTask.Start();

            return success.Task;
        }

        private void unpackArchive(FileItem file)
        {
            //Get file parameters

            String currPath = file.Name;

            // One 64 KiB buffer is reused for every entry.
            byte[] buffer = new byte[65536];

            try
            {
                // The archive is opened by name through StaticDB.Provider, the same provider that
                // receives the unpacked files.
                using (Stream fs = Provider.OpenFile(currPath, FileMode.Open, FileAccess.Read))
                {
                    //Generate archive new folder
                    string fileName = Path.GetFileNameWithoutExtension(currPath);
                    string folderName = fileName;
                    int j = 1;
                    // Picks the first free folder name: for 'backup.zip' it tries 'backup', then
                    // 'backup (1)', 'backup (2)' and so on.
                    while (this.Provider.DirectoryExists(folderName))
                    {
                        folderName = fileName + " (" + j.ToString() + ")";
                        j++;
                    }

                    fileName = folderName;
                    this.Provider.CreateFolder(fileName, "");

                    using(var archive = this.getProperUnpacker(fs, file.Name))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            if (!entry.IsDirectory)
                            {
                                this.uncompressShowName(entry.Key);
                                // Keys may use '/' separators or start with one; for '/docs/a.txt'
                                // this step and the loop below leave 'docs\a.txt'.
                                string entryName = entry.Key.Replace('/', '\\');
                                while (entryName.StartsWith("\\"))
                                {
                                    entryName = entryName.Remove(0, 1);
                                }
                                entryName = normalizeEntryPath(entryName);
                                // Entries whose cleaned path is empty or would leave the target
                                // folder are skipped without error.
                                if (entryName == null)
                                {
                                    continue;
                                }
                                // Works on '/' separators and turns them back: 'docs\a.txt' inside
                                // 'backup' gives 'backup\docs', while a top-level 'a.txt' gives
                                // 'backup\', the folder created above.
                                string entryDir = fileName + "\\" + Path.GetDirectoryName(entryName.Replace('\\', '/')).Replace('/', '\\');
                                if(entryDir.Length>0 && !this.Provider.DirectoryExists(entryDir))
                                {
                                    this.Provider.CreateFolder(entryDir, "");
                                }
                                using (var outputStream = this.Provider.OpenFile(fileName + "\\" + entryName, FileMode.Create, FileAccess.Write))
                                {
                                    using (Stream entryStream = entry.OpenEntryStream())
                                    {
                                        while (true)
                                        {
                                            int dataSize = entryStream.Read(buffer, 0, buffer.Length);
                                            if (dataSize == 0) break;
                                            outputStream.Write(buffer, 0, dataSize);
                                            // Percent of the current entry: 32768 bytes written of
                                            // a 131072-byte entry gives 25.
                                            this.uncompressShowProgress((((double)outputStream.Position / entry.Size)) * 100);
                                            // Checked after each block, so a cancel stops within
                                            // one block and leaves the partly written file in
                                            // place.
                                            if (_cancelUnpack.IsCancellationRequested)
                                            {
                                                _isCanceled = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // Leaves the entry loop too; entries already unpacked stay in the
                                // folder.
                                if (_cancelUnpack.IsCancellationRequested) break;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors are logged and passed on, after the box is closed below.
                Debugger.Log(0, "", ex.ToString());
                throw;
            }
            finally
            {
                // The box is closed here after success and after an error, before the exception
                // reaches Execute, but not after a cancel or when it is already closed.
                if (!_cancelUnpack.IsCancellationRequested && !_messageBox.IsDismissed)
                {
                    App.RootFrame.Dispatcher.BeginInvoke(() =>
                    {
                        _messageBox.Dismiss();
                    });
                }
            }
        }

        private void createDecompressUI()
        {
            _pgBar = new ProgressBar();
            _pgBar.Margin = new Thickness(0, 15, 0, 0);
            _messageBox = new MyCustomMessageBox()
                {
                    Content = _pgBar,
                    LeftButtonContent = AppResources.txt_Abort,
                    IsFullScreen = false,
                    Title = AppResources.txt_Decompressing,
                    Message = "",
                    DataContext = this
                };

            // Abort, the box's only button, and a close without a button both cancel the unpack.
            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        _cancelUnpack.Cancel();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.None:
                        _cancelUnpack.Cancel();
                        break;
                    default:
                        break;
                }
            };

        }

        /// <summary>
        /// Not called; the OK button here cancels, like Abort.
        /// </summary>
        private void createGetPassword()
        {

            TextBox txtPassword = new TextBox();
            _messageBox = new MyCustomMessageBox()
            {
                Content = _pgBar,
                LeftButtonContent = AppResources.txt_ok,
                RightButtonContent = AppResources.txt_cancel,
                IsFullScreen = false,
                Title = AppResources.txt_Password,
                Message = "",
                DataContext = this
            };

            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        _cancelUnpack.Cancel();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.None:
                        _cancelUnpack.Cancel();
                        break;
                    default:
                        break;
                }
            };

        }
        bool _isFinished = false;
        public bool IsFinished()
        {
            return _isFinished;
        }




        /// <summary>
        /// Rebuilds the path from its backslash-separated parts. Empty and '.' parts are dropped
        /// and '..' removes the previous part. A part containing ':', a '..' with nothing before it
        /// or an empty result gives null. So 'a\.\b\..\c.txt' becomes 'a\c.txt' and '..\x.txt'
        /// becomes null.
        /// </summary>
        private static string normalizeEntryPath(string entryName)
        {
            List<string> parts = new List<string>();
            foreach (string part in entryName.Split('\\'))
            {
                if (part.Length == 0 || part == ".") continue;
                if (part.Contains(":")) return null;
                if (part == "..")
                {
                    if (parts.Count == 0) return null;
                    parts.RemoveAt(parts.Count - 1);
                }
                else
                {
                    parts.Add(part);
                }
            }
            return parts.Count == 0 ? null : string.Join("\\", parts.ToArray());
        }

        private IArchive getProperUnpacker(Stream fs, string fileName)
        {
            // Lower-cased, so 'A.ZIP' matches; only the last extension counts, so 'data.tar.gz' is
            // opened as gzip.
            string ext = Path.GetExtension(fileName).ToLower();
            if (ext == ".zip")
            {
                return ZipArchive.Open(fs);
            }
            else if (ext == ".tar")
            {
                return TarArchive.Open(fs);
            }
            else if (ext == ".gz")
            {
                return GZipArchive.Open(fs);
            }
            else if (ext == ".rar")
            {
                return RarArchive.Open(fs);
            }
            else if (ext == ".7z")
            {
                return SevenZipArchive.Open(fs);
            }
            else
            {
                // Thrown inside unpackArchive's try, so it is logged, the unpack fails and the
                // empty folder created before stays.
                throw new Exception(AppResources.txt_UnsupportedArchiveType);
            }
        }

        private void uncompressShowProgress(double percent)
        {
            App.RootFrame.Dispatcher.BeginInvoke(() =>
            {
				// Any exception from setting the value is caught and ignored on the UI thread.
				try
				{
					_pgBar.Value = percent;
				}
				catch
				{
				}
            });
        }

        private void uncompressShowName(string name)
        {
            App.RootFrame.Dispatcher.BeginInvoke(() =>
            {
                // Shows the entry's raw key and resets the bar to zero for each new entry.
                _messageBox.Message = name;
                _pgBar.Value = 0;
            });

        }


        /// <summary>
        /// Only the single-file overload is supported; the list and stream forms throw.
        /// </summary>
        public Task<bool> Execute(System.Collections.Generic.List<FileItem> files)
        {
            throw new NotImplementedException();
        }

        public WPTcpConnections.FileSystemProviders.BaseFileSystemProvider Provider
        {
            get { return StaticDB.Provider; }
        }


        public Task<bool> Execute(System.IO.Stream fileStream, string fileName, long streamLength)
        {
            throw new NotImplementedException();
        }


        public void Abort()
        {
            // Cancels the same source as the box's Abort button; the copy loop sees it after its
            // current block, and the box stays open.
            _cancelUnpack.Cancel();
        }
    }
}
