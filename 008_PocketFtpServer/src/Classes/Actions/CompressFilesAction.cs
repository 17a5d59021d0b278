/*
 * Packs the selected file items into a zip archive in the provider's current folder, and can then
 * delete the originals. Execute first awaits askForCompress, a name dialog run on the UI thread.
 * It then swaps _messageBox for a progress box built by generateUi and expands selected folders
 * into their files on a worker task. doCompress then streams each file into the archive.
 * Cancellation flows through the one _cancelCompress source, which the Abort button, Abort and the
 * enumeration all share, and every UI change is posted through Dispatcher because the work runs
 * off the UI thread.
 */
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.MultiStorage;

namespace PocketFtpServer.Classes.Actions
{
    public class CompressFilesAction : IFileAction, IProgress<int>
    {
        /// <summary>
        /// Set once a cancel request has been seen at a checkpoint; Execute's result and the delete
        /// step both read it.
        /// </summary>
        bool _isCanceled = false;
        /// <summary>
        /// Created once per instance and never replaced, so after one cancel every later check on
        /// this instance sees a cancelled token.
        /// </summary>
        CancellationTokenSource _cancelCompress = new CancellationTokenSource();
        ProgressBar _pgBar;
        /// <summary>
        /// Holds the name dialog while askForCompress runs, then the progress box that generateUi
        /// creates.
        /// </summary>
        MyCustomMessageBox _messageBox;
        Task compress;
        bool _isFinished = false;
        /// <summary>
        /// The list passed to Execute; both the dialog's check and the packing step filter its
        /// selected items.
        /// </summary>
        List<FileItem> _allFiles;

        #region IFileAction Members
        public bool IsCanceled()
        {
            return _isCanceled;
        }
        /// <summary>
        /// Only the list overload is supported by this action.
        /// </summary>
        public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            throw new NotSupportedException();
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        /// <summary>
        /// The returned task comes from taskCompletionSource, not from the worker task, and is set
        /// at the end of the worker body. It is true when packing ends without cancellation, and
        /// false when the dialog is refused, cancelled or an error is caught.
        /// </summary>
        public Task<bool> Execute(List<FileItem> files)
        {
            var taskCompletionSource = new System.Threading.Tasks.TaskCompletionSource<bool>();
            _isFinished = false;
            _allFiles = files;
            compress = new Task(async () =>
            {
                var result = await askForCompress();
                if (result.Item1)
                {
                    // The progress box replaces the name dialog in _messageBox, so it is built
                    // here, after askForCompress has returned and that dialog is gone.
                    Dispatcher.BeginInvoke(() =>
                    {
                        generateUi();
                        _messageBox.Show(false);
                    });
                    string sNew = result.Item3;
                    // Skips any selected item whose name equals the archive name, compared
                    // case-insensitively, so the archive is never packed into itself; "Docs.ZIP"
                    // is excluded for the name "docs.zip".
                    var sFiles = _allFiles.Where(x => x.IsSelected && x.Name.ToLower() != result.Item3.ToLower()).ToList();
                    List<FileSystemItem> filesToPack = new List<FileSystemItem>();
                    try
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            _messageBox.Title = Resources.AppResources.txt_EnumeratingFiles;
                            _messageBox.Message = Resources.AppResources.txt_PleaseWait;
                            _pgBar.Value = 0;
                        });
                        foreach (var file in sFiles)
                        {
                            if (file.IsFolder)
                            {
                                // A folder contributes every item the provider enumerates under
                                // it, in the provider's order; the token lets the enumeration stop
                                // early.
                                foreach (var subFile in await Provider.EnumerateAllItems(file.fsItem, _cancelCompress))
                                {
                                    filesToPack.Add(subFile);
                                }

                            }
                            else
                            {
                                filesToPack.Add(file.fsItem);
                            }
                            // Cancellation is checked once per selected item; the thrown exception
                            // is caught below, which dismisses the box and yields false.
                            if (_cancelCompress.IsCancellationRequested)
                            {
                                _isCanceled = true;
                                throw new Exception("Cancel");
                            }
                        }
                        
                        // doCompress runs synchronously on this worker; a read or write error
                        // inside it comes out of it after the archive is closed, and reaches the
                        // catch below, so nothing is deleted.
                        doCompress(sNew, filesToPack);
                        // Originals are deleted only when the user ticked the checkbox and no
                        // cancel was observed during packing.
                        if (!_isCanceled && result.Item2)
                            await DeleteFileAction.DeleteAllFiles(sFiles);

                        taskCompletionSource.SetResult(!_isCanceled);
                    }
                    catch
                    {
                        Dispatcher.BeginInvoke(() => _messageBox.Dismiss());
                        taskCompletionSource.SetResult(false);
                    }
                }
                else
                {
                    taskCompletionSource.SetResult(false);
                }
                _isFinished = true;
            }, _cancelCompress.Token);
            compress.Start();

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Writes the archive synchronously on the calling worker, blocking on each read stream.
        /// Errors are held in error until the zip is closed and are then rethrown to Execute.
        /// </summary>
        void doCompress(string sNew, List<FileSystemItem> files)
        {
            var buffer = new byte[65536];
            Exception error = null;
            var provider = this.Provider;
            string archivePath = sNew;
            // When the current provider cannot create files, the archive goes to the root of the
            // first physical storage under just its file name; "docs.zip" becomes "\docs.zip"
            // there.
            if (!Provider.CanCreateFiles)
            {
                provider = (Provider as MultiStorageProvider).GetFirstPhysicalStorage();
                archivePath = "\\" + System.IO.Path.GetFileName(sNew);
            }
            using (var targetStream = provider.OpenFile(archivePath, FileMode.Create, FileAccess.Write))
            {
                var zipStream = new ZipOutputStream(targetStream);
                // Deflate level 3 on SharpZipLib's 0 to 9 scale.
                zipStream.SetLevel(3);
 
                try
                {
                    foreach (var item in files)
                    {
                        // Only file entries are written; folder items from the enumeration add no
                        // entry, so an empty folder leaves nothing in the archive.
                        if (item.Type == FileSystemItemType.fsiFile)
                        {
                            Dispatcher.BeginInvoke(()=>
                            {
                                _messageBox.Title = Resources.AppResources.txt_Opening;
                                _messageBox.Message = item.Name;
                                _pgBar.Value = 0;
                            });
                            // Result blocks this worker thread until the read stream opens; a null
                            // stream is an error, as the file cannot be packed.
                            using (var sourceFile = Provider.OpenRead(item).Result)
                            {
                                if (sourceFile == null) throw new IOException(item.Name);
                                Dispatcher.BeginInvoke(() =>
                                    {
                                        _messageBox.Title = Resources.AppResources.txt_Compressing;
                                    });
                                // The entry name joins the item's path relative to the enumeration
                                // root with its file name, which keeps the folder layout inside
                                // the zip.
                                var entry = new ZipEntry(
                                    item.EnumRelativePath+ Path.GetFileName(item.Name));
                                // Entries carry the packing time, not the source file's time.
                                entry.DateTime = DateTime.Now;
                                entry.Size = item.FileSize;

                                zipStream.PutNextEntry(entry);
                                do
                                {
                                    // Reads in 64 KiB chunks from the shared buffer until a read
                                    // returns 0 or a cancel is requested.
                                    var length = sourceFile.Read(buffer, 0, buffer.Length);
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        try
                                        {
                                            // This runs later on the UI thread, possibly after the
                                            // using block has disposed the stream, so any
                                            // exception here is swallowed. As a worked case,
                                            // 131072 bytes read of a 262144-byte file shows 50.
                                            _pgBar.Value = (double)sourceFile.Position / item.FileSize * 100;
                                        }
                                        catch { }
                                    });
                                    if (length == 0)
                                        break;
                                    zipStream.Write(buffer, 0, length);
                                    if (_cancelCompress.IsCancellationRequested)
                                        _isCanceled = true;
                                }
                                while (!_cancelCompress.IsCancellationRequested);

                                // The entry is closed even after a cancel, so the partial entry is
                                // finalized before the loop breaks.
                                zipStream.CloseEntry();

                                if (_cancelCompress.IsCancellationRequested)
                                {
                                    _isCanceled = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // Makes Close also close targetStream, so the zip trailer is written and the file
                // is flushed before the using block ends.
                zipStream.IsStreamOwner = true;
                zipStream.Close();
            }
            Dispatcher.BeginInvoke(() =>
            {
                // On cancel the box is not dismissed here; a cancel from the Abort button has
                // already closed it.
                if (!_isCanceled)
                    _messageBox.Dismiss();
            });
            if (error != null)
                throw error;
        }
        /// <summary>
        /// Builds the progress box; its Abort (left) button or a dismissal with no button result
        /// both cancel the shared token, while other results leave the work running.
        /// </summary>
        void generateUi()
        {
            _pgBar = new ProgressBar();
            _pgBar.Margin = new Thickness(0, 15, 0, 0);
            _messageBox = new MyCustomMessageBox()
            {
                Content = _pgBar,
                LeftButtonContent = Resources.AppResources.txt_Abort,
                IsFullScreen = false,
                Title = Resources.AppResources.txt_Prepearing,
                Message = "",
                DataContext = this
            };
            _messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        _cancelCompress.Cancel();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.None:
                        _cancelCompress.Cancel();
                        break;
                    default:
                        break;
                }
            };
        }
        /// <summary>
        /// Shows the archive-name dialog on the UI thread. Its task resolves, once the dialog is
        /// dismissed, to (accepted, delete originals, trimmed name), or (false, false, null) when
        /// it is not accepted.
        /// </summary>
        Task<Tuple<bool,bool, string>> askForCompress()
        {
            System.Threading.Tasks.TaskCompletionSource<Tuple<bool, bool, string>> taskCompletionSource = new System.Threading.Tasks.TaskCompletionSource<Tuple<bool, bool, string>>();
            App.RootFrame.Dispatcher.BeginInvoke(() =>
            {
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(18, GridUnitType.Pixel) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(18, GridUnitType.Pixel) });
                // A third auto-height row holds the notice shown when the archive must be written
                // to physical storage instead.
                if (!Provider.CanCreateFiles)
                {
                    grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0, GridUnitType.Auto) });
                }
                var txt = new TextBox();
                Grid.SetRow(txt, 0);
                {
                    // The default name is the current folder's last segment plus ".zip"; a
                    // trailing slash is removed first, so "/Music/" gives "Music.zip".
                    var str = Provider.CurrentFolder;
                    if (str.EndsWith("/") || str.EndsWith("\\"))
                    {
                        str = str.Remove(str.Length - 1, 1);
                    }
                    txt.Text = Path.GetFileName(str) + ".zip";
                }
                txt.Margin = new Thickness(-5, 0, 0, 0);
                grid.Children.Add(txt);

                var cb = new CheckBox();
                Grid.SetRow(cb, 1);
                cb.Content = Resources.AppResources.txt_DeleteFilesAfterCompressing;
                grid.Children.Add(cb);
                if (!Provider.CanCreateFiles)
                {
                    var tb = new TextBlock();
                    tb.FontSize = 20;
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.Margin = new Thickness(5, 0, 5, 0);
                    tb.Text = Resources.AppResources.txt_arc_NoDirectFileCreate;
                    Grid.SetRow(tb, 2);
                    grid.Children.Add(tb);
                }
                _messageBox = new MyCustomMessageBox()
                {
                    Content = grid,
                    LeftButtonContent = Resources.AppResources.txt_ok,
                    RightButtonContent = Resources.AppResources.txt_cancel,
                    IsFullScreen = false,
                    Caption = Resources.AppResources.txt_ZipFileName,
                    Title = Resources.AppResources.txt_mm_AddToZip,
                    DataContext = this
                };
                _messageBox.OnShown += (s1, e1) =>
                {
                    // Puts the caret at the end of the name so the user can type straight away.
                    txt.Select(txt.Text.Length, 0);
                    txt.Focus();
                };
                // Validation runs in Dismissing so an invalid OK can be refused by setting Cancel,
                // which keeps the dialog open with an error message.
                _messageBox.Dismissing += (s1, e1) =>
                {
                    if (e1.Result == CustomMessageBoxResult.LeftButton)
                    {
                        string newName = txt.Text.Trim();


                        // Counts selected items other than the archive itself; zero means nothing
                        // would be packed, so OK is refused.
                        var count = _allFiles.Where(x => x.IsSelected && x.Name.ToLower() != newName.ToLower()).Count();
                        if (newName.Contains("..") || 
                            count ==0 ||
                            newName == "" ||
                            newName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                        {
                            e1.Cancel = true;
                            txt.Focus();
                            _messageBox.Message = Resources.AppResources.txt_InvalidFileName;
                        }
                        else
                        {
                            _messageBox.Message = "";
                        }
                    }
                };

                // Dismissed only fires after validation has passed, so an OK result here always
                // carries an accepted name.
                _messageBox.Dismissed += (s1, e1) =>
                {
                    if (e1.Result == CustomMessageBoxResult.LeftButton)
                    {
                        string newName = txt.Text.Trim();
                        taskCompletionSource.SetResult(
                            new Tuple<bool, bool, string>(true, cb.IsChecked.Value, newName));
                    }
                    else
                    {
                        taskCompletionSource.SetResult(new Tuple<bool, bool, string>(false, false, null));
                    }
                };
                _messageBox.Show(true);
            });
            return taskCompletionSource.Task;
            
        }
        #endregion
        /// <summary>
        /// Every UI update goes through the root frame's dispatcher, whatever thread calls it.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get
            {
                return App.RootFrame.Dispatcher;
            }
        }
        /// <summary>
        /// Read from StaticDB on each access, so it reflects the provider current at that moment.
        /// </summary>
        public BaseFileSystemProvider Provider
        {
            get
            {
                return StaticDB.Provider;
            }
        }

        #region IFileAction Members


        public Task<bool> Execute(System.IO.Stream fileStream, string fileName, long streamLength)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IFileAction Members

        /// <summary>
        /// Cancels the shared token; the work stops at its next checkpoint, not at once.
        /// </summary>
        public void Abort()
        {
            if (_cancelCompress != null)
                _cancelCompress.Cancel();
        }

        #endregion

        #region IProgress<int> Members

        /// <summary>
        /// Posts the value to the progress bar on the UI thread, so generateUi must have created
        /// _pgBar before any report arrives.
        /// </summary>
        public void Report(int value)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _pgBar.Value = value;
            });
        }

        #endregion
    }
}
