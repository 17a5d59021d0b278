/*
 * Copies a selection of files and folders from their source providers into the provider held by
 * StaticDB, showing progress in a custom message box. Execute(List) awaits the overwrite question
 * from askOverwrite, then has generateUi build the progress dialog, expands folders into their
 * contents, and creates or uploads each item in turn. All UI work is posted to the root frame
 * dispatcher, while one CancellationTokenSource is shared by Abort, the dialog's abort button and
 * the copy loops. The caller gets the outcome through a TaskCompletionSource rather than through
 * the task that does the work.
 */
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Phone.Shell;
using System.IO;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using PocketFtpServer.Classes.Actions;

namespace PocketFtpServer.Classes.Actions
{
  /// <summary>
  /// заливка файлов на ftp сервер
  /// </summary>
  public class PasteFileAction : IFileAction,IProgress<int>
  {
    bool _isCanceled;
    /// <summary>
    /// Set only at the very end of a run, after the result has already been handed to the caller.
    /// </summary>
    bool _isFinished;
    /// <summary>   
    /// Прогрессбар для отдельного файла
    /// </summary>
    ProgressBar _pgBar;
    /// <summary>
    /// Прогрессбар для всех файлов
    /// </summary>
    ProgressBar _pgBarTotal;
    /// <summary>
    /// Holds the overwrite dialog first and is then replaced by the progress dialog that generateUi
    /// creates.
    /// </summary>
    MyCustomMessageBox _messageBox;
    /// <summary>
    /// One source for every cancel path; a cancelled source is never reset, so an instance serves a
    /// single paste.
    /// </summary>
    CancellationTokenSource _cancelUpload = new CancellationTokenSource();

    /// <summary>
    /// Because its body is an async lambda, this task finishes at the first await, not when the
    /// paste ends.
    /// </summary>
    Task pasteTask;

    /// <summary>
    /// The work runs off the UI thread, so every control change is posted through this dispatcher.
    /// </summary>
    public System.Windows.Threading.Dispatcher Dispatcher
    {
      get { return App.RootFrame.Dispatcher; }
    }
    /// <summary>
    /// The destination, read from StaticDB again on every access.
    /// </summary>
    public BaseFileSystemProvider Provider
    {
      get
      {
        return StaticDB.Provider;
      }
    }
    TextBlock _txtTotal;
    public bool IsCanceled()
    {
      return _isCanceled;
    }
    public bool IsFinished()
    {
      return _isFinished;
    }
    /// <summary>
    /// Upload one file - not supported
    /// </summary>
    /// <param name="file"></param>
    /// <param name="tokenItem"></param>
    /// <returns></returns>
    public Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Reports true when every item was created, uploaded or skipped as already present, and false
    /// on decline, failure or cancel; an empty list ends with true.
    /// </summary>
    public Task<bool> Execute(List<FileItem> files)
    {
      var uploadCompl = new TaskCompletionSource<bool>();
      pasteTask = new Task(async () =>
      {

        // Item1 is true only for the OK button; Item2 carries the overwrite checkbox state.
        var overwriteDialog = await askOverwrite();
        if (!overwriteDialog.Item1)
        {
          uploadCompl.SetResult(false);
          return;
        }
        //отображаем диалог с прогрессбарами
        Dispatcher.BeginInvoke(generateUi);
        try
        {
          //отдельные файлы в списке, возможно необходим доступ к папкам
          double totalFiles = 0;
          var worked = false;
          var allPastingFiles = new List<FileSystemItem>();
          // Queued after generateUi on the same dispatcher, so _messageBox already points at the
          // progress dialog when this runs.
          Dispatcher.BeginInvoke(() =>
          {
            _messageBox.Title = AppResources.txt_EnumeratingFiles;
            _messageBox.Message = AppResources.txt_PleaseWait;
          });

          //Перечисляем все файлы в списке, если в списке есть папки то мы поучаем все файлы в папках
          foreach (FileItem file in files)
          {
            if (file.IsFolder)
            {
              // The folder entry itself is kept so that it gets created on the destination before
              // its contents.
              allPastingFiles.Add(file.fsItem);
              //Если элемент папка - ищем файлы в ней тоже
              allPastingFiles.AddRange(await file.fsItem.Owner.EnumerateAllItems(file.fsItem, _cancelUpload));
            }
            else
            {
              allPastingFiles.Add(file.fsItem);
            }
          }
          //сортируем по типу - начинаем с папок
          allPastingFiles = allPastingFiles.OrderBy(x => x.Type).ToList();
          // Folder entries are counted too, so the counter text shows folders and files together.
          totalFiles = allPastingFiles.Count;

          Dispatcher.BeginInvoke(() =>
          {
            _messageBox.Title = AppResources.txt_CheckingFolders;
            _messageBox.Message = AppResources.txt_PleaseWait;
            _pgBarTotal.Maximum = totalFiles;
          });
          worked = true;
          //загружаем файлы на ftp
          foreach (FileSystemItem innerFile in allPastingFiles)
          {

            //остановка загрузки
            if (_cancelUpload.IsCancellationRequested)
            {
              worked = false;
              break;
            }
            if (innerFile.Type == FileSystemItemType.fsiFolder)
            {
              //если папка то создаем на ftp
              if (innerFile.Name != "..")
              {
                // The folder path is built from the item's enumeration-relative path plus its
                // name.
                Provider.CreateFolder(innerFile.EnumRelativePath + innerFile.Name, "");
              }

              Dispatcher.BeginInvoke(() =>
              {
                _pgBarTotal.Value++;
                _txtTotal.Text = _pgBarTotal.Value.ToString() + "/" + totalFiles.ToString();
              });
              // Folders leave worked unchanged, so a failed CreateFolder call does not affect the
              // result.
              continue;
            }

            Dispatcher.BeginInvoke(() =>
            {
              // The Uploading title is chosen only for providers that can upload streams but not
              // create files.
              _messageBox.Title = Provider.CanCreateFiles == false && Provider.CanUploadFiles == true ? AppResources.txt_Uploading : AppResources.txt_Saving;
              _messageBox.Message = innerFile.Name;
              _pgBar.Value = 0;
              _pgBarTotal.Value++;
              _txtTotal.Text = _pgBarTotal.Value.ToString() + "/" + totalFiles.ToString();
            });
           //проверяем на необходимость перезаписи
            if (overwriteDialog.Item2 == false)
            {
              // An existing target is skipped when overwriting is off; it has already been counted
              // and does not change worked.
              if (Provider.FileExists(innerFile.EnumRelativePath + Path.GetFileName(innerFile.Name)))
              {
                continue;
              }
            }
            // если провайдер умеет созать файл то делаем это
            if (Provider.CanCreateFiles == true)
            {
              try
              {
                using (var stream = await innerFile.Owner.OpenRead(innerFile))
                {
                  if (stream != null)
                  {
                    // The source is copied in 4096-byte chunks.
                    var buffer = new byte[0x1000];


                    try
                    {
                      // FileMode.Create replaces any existing file at the target path.
                      using (var fs = Provider.OpenFile(innerFile.EnumRelativePath + Path.GetFileName(innerFile.Name), FileMode.Create, FileAccess.Write))
                      {
                        do
                        {
                          int read = stream.Read(buffer, 0, buffer.Length);
                          if (read == 0)
                          {
                            break;
                          }
                          fs.Write(buffer, 0, read);
                          // Decimal division keeps the fraction, e.g. Position 2048 of FileSize
                          // 8192 gives 25; zero-size files skip it to avoid dividing by zero.
                          if (innerFile.FileSize > 0) Report((int)Math.Truncate((decimal)stream.Position / innerFile.FileSize * 100));
                          if (_cancelUpload.IsCancellationRequested)
                          {
                            worked = false;
                            // This break leaves only the chunk loop; the outer loop stops at its
                            // cancel check on the next item.
                            break;
                          }
                        } while (true);

                      }
                    }
                    catch
                    {
                      // A failure opening or writing the target ends the whole paste with false.
                      worked = false;
                      break;
                    }
                    // Reached also after a cancel inside the copy loop, which keeps worked false,
                    // also for the last file.
                    worked = !_cancelUpload.IsCancellationRequested;
                  }
                  else
                  {
                    // A source that returns no stream ends the paste with false.
                    worked = false;
                    break;
                  }
                }
              }
              // A file that cannot be opened ends the paste with a false result as well.
              catch { worked = false; break; }
              // если этого не получается то загружаем поток
            }
            else if (Provider.CanUploadFiles == true)
            {

              // This branch is used only when the provider cannot create files itself.
              var stream = await innerFile.Owner.OpenRead(innerFile);
              if (stream != null)
              {
                try
                {
                  // This object is passed as IProgress<int>, so the provider drives the per-file
                  // bar through Report.
                  // A refused or aborted upload ends the paste with a false result.
                  worked = await Provider.UploadFileStream(innerFile.EnumRelativePath + Path.GetFileName(innerFile.Name), stream, innerFile.FileSize, this, _cancelUpload);
                  if (!worked) break;
                }
                catch
                {
                  worked = false;
                  break;
                }
              }
              else
              {
                worked = false;
                break;
              }
            }
            else
            {
              // A provider that can neither create nor upload fails on the first file it reaches.
              worked = false;
              break;
            }

          }
          //вывод результата
          uploadCompl.SetResult(worked);
        }
        catch
        {
          // Exceptions outside the per-file handlers, such as during folder enumeration, give a
          // false result.
          uploadCompl.SetResult(false);
        }
        //завершение и выходим
        Dispatcher.BeginInvoke(() =>
        {
          if (_isCanceled == false)
          {
            // Closes the progress dialog once the result has been set.
            _messageBox.Dismiss();
          }
        });
        _isFinished = true;
      }, _cancelUpload.Token);
      pasteTask.Start();
      return uploadCompl.Task;
    }
    /// <summary>
    /// Upload Stream - not supported
    /// </summary>
    /// <param name="fileStream"></param>
    /// <param name="fileName"></param>
    /// <param name="streamLength"></param>
    /// <returns></returns>
    public Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Sets the per-file bar to a whole-number percentage; called from the copy loop and by
    /// providers during stream uploads.
    /// </summary>
    public void Report(int value)
    {
      Dispatcher.BeginInvoke(() => { _pgBar.Value = value; });
    }


    /// <summary>
    /// Builds the counter text, the total bar and the per-file bar, and shows them in a dialog
    /// whose only button aborts.
    /// </summary>
    void generateUi()
    {
      StackPanel body = new StackPanel();

      _pgBar = new ProgressBar() { Margin = new Thickness(0, 15, 0, 0) };
      _pgBarTotal = new ProgressBar() { Margin = new Thickness(0, 15, 0, 0) };
      _txtTotal = new TextBlock() { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 15, 10, 0) };
      body.Children.Add(_txtTotal);
      body.Children.Add(_pgBarTotal);
      body.Children.Add(_pgBar);

      _messageBox = new MyCustomMessageBox()
      {
        Content = body,
        LeftButtonContent = AppResources.txt_Abort,
        IsFullScreen = false,
        Title = Provider.CanCreateFiles == false && Provider.CanUploadFiles == true ? AppResources.txt_Uploading : AppResources.txt_Saving,
        Message = "",
        DataContext = this
      };
      // Pressing the abort button or dismissing without a button both request cancellation; the
      // loops notice it between chunks or items.
      _messageBox.Dismissed += (s1, e1) =>
      {
        switch (e1.Result)
        {
          case CustomMessageBoxResult.LeftButton:
          case CustomMessageBoxResult.None:
            _cancelUpload.Cancel();
            break;
        }
      };
      _messageBox.Show(false);

    }
    /// <summary>
    /// Completes with (confirmed, overwrite) once the user closes the dialog, which is created on
    /// the UI thread.
    /// </summary>
    Task<Tuple<bool, bool>> askOverwrite()
    {
      var taskCompletionSource = new TaskCompletionSource<Tuple<bool, bool>>();
      App.RootFrame.Dispatcher.BeginInvoke(() =>
      {
        var body = new Grid() { };
        var row = new RowDefinition();
        row.Height = new GridLength(18, GridUnitType.Star);
        body.RowDefinitions.Add(row);

        // Checked by default, so confirming without touching it overwrites existing files.
        var cb = new CheckBox() { IsChecked = true };
        Grid.SetRow(cb, 0);
        cb.Content = AppResources.txt_OverwriteFiles;
        body.Children.Add(cb);
        _messageBox = new MyCustomMessageBox()
        {
          Content = body,
          LeftButtonContent = AppResources.txt_ok,
          RightButtonContent = AppResources.txt_cancel,
          IsFullScreen = false,
          Caption = AppResources.txt_Paste,
          DataContext = this
        };
        _messageBox.Dismissed += (s1, e1) =>
        {
          if (e1.Result == CustomMessageBoxResult.LeftButton)
          {
            // The checkbox is two-state, so IsChecked always holds a value here.
            taskCompletionSource.SetResult(new Tuple<bool, bool>(true, cb.IsChecked.Value));
          }
          else
          {
            // Cancel or any other dismissal counts as declining, and the overwrite flag is
            // irrelevant.
            taskCompletionSource.SetResult(new Tuple<bool, bool>(false, false));
          }
        };
        _messageBox.Show(true);
      });

      return taskCompletionSource.Task;

    }

    /// <summary>
    /// Uses the same token as the abort button, so the paste stops at its next cancel check.
    /// </summary>
    public void Abort()
    {
      _cancelUpload.Cancel();
    }
  }
}
