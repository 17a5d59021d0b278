/*
 * Loads image data for the media viewer from the file system provider that owns the picture. Both
 * loaders read the provider's stream into a MemoryStream in 4096-byte chunks, rewind it, dispose
 * the source stream and hand the copy back. They check the inherited cancelation source between
 * chunks. Both methods replace that single source when called, so cancelling it affects only the
 * most recent load. Any exception, including the one raised on cancelation, ends in a null result
 * instead of a faulted task.
 */
using Microsoft.Phone.Controls;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows;
using Windows.Storage;

using PocketFtpServer.Classes;
using WPTcpConnections.FileSystemProviders;

/*********************************************************************
//Класс для работы с изображениями:
в этот класс передается объект PictureFile с расширением jpg,gif,png и BMP
**********************************************************************/
namespace PocketFtpServer.MediaViewer
{
    public class WPMediaFile : ThumbnailedImage
    {
        /// <summary>
        /// Every call below reads through PictureFile.fsItem and its Owner, so this must be set
        /// before either loader runs.
        /// </summary>
        public FileItem PictureFile { get; set; }

        //NEW: ЗАГРУЗКА ИЗОБРАЖЕНИЙ ДЛЯ ПРОСМОТРА
        public override Task<Stream> GetThumbnailImage()
        {
             // The result goes out through this completion source, so callers await
             // completion.Task, not the task started below.
             TaskCompletionSource<Stream> completion = new TaskCompletionSource<Stream>();
            //
            // loading data in this way because the dispatcher
            // might has no pending tasks, so the App might freeze
            // https://code.google.com/p/wp-media-viewer/issues/detail?id=114
            //
            cancelation = new CancellationTokenSource();
            Task taskWork = new Task(async () =>
            {
                try
                {
                    Stream dataStream = await this.PictureFile.fsItem.Owner.OpenThumbnail(this.PictureFile.fsItem);

                    // A provider stream that is already in memory is returned as it is, without a
                    // copy and without a cancelation check.
                    if (dataStream is MemoryStream)
                    {
                        completion.SetResult(dataStream);
                        return;
                    }
                    MemoryStream stream = new MemoryStream();

                    try
                    {

                        // Cancelation throws here and is caught by the outer handler, which gives
                        // the caller null.
                        if (cancelation.IsCancellationRequested) { throw new OperationCanceledException(); }
                        // When the provider returns null, the empty MemoryStream is still
                        // returned, positioned at 0, not null.
                        if (dataStream != null)
                        {
                            byte[] buffer = new byte[4096];
                            int count;
                            while (true)
                            {
                                if (cancelation.IsCancellationRequested) { throw new OperationCanceledException(); }
                                count = dataStream.Read(buffer, 0, buffer.Length);
                                if (count == 0)
                                    break;
                                stream.Write(buffer, 0, count);
                            }
                            if (cancelation.IsCancellationRequested) { throw new OperationCanceledException(); }

                            // Rewinding lets the consumer read from the first byte. Without it,
                            // reads would start at the end and find no data.
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                    }
                    finally
                    {
                        if (dataStream != null) { dataStream.Dispose(); }
                    }

                    completion.SetResult(stream);
                }
                catch (Exception e)
                {
                    // Every failure, cancelation included, gives the caller a null stream.
                    completion.SetResult(null);
                }
                return;
            });
            taskWork.Start();

            return completion.Task;
        }

        //Получаем полноразмерное изображение, по запросу
        public override Task<Stream> GetImage()
        {
            cancelation = new CancellationTokenSource();

            return Task.Run(async () =>
            {
                try
                {
                    // Google Drive and SkyDrive items are read through OpenRead and returned
                    // without a memory copy. Every other provider uses OpenFullImage and the
                    // buffered copy below.
                    if (PictureFile.fsItem.Owner.TypeID != AllProviders.GoogleDrive && PictureFile.fsItem.Owner.TypeID != AllProviders.SkyDrive)
                    {
                        MemoryStream stream = new MemoryStream();
                        Stream dataStream = await this.PictureFile.fsItem.Owner.OpenFullImage(this.PictureFile.fsItem);
                        try
                        {
                            if (cancelation.IsCancellationRequested) { throw new OperationCanceledException(); }
                            if (dataStream != null)
                            {
                                byte[] buffer = new byte[4096];
                                int count;
                                while (true)
                                {
                                    if (cancelation.IsCancellationRequested) { throw new OperationCanceledException(); }
                                    count = dataStream.Read(buffer, 0, buffer.Length);
                                    if (count == 0)
                                        break;
                                    stream.Write(buffer, 0, count);
                                }
                                if (cancelation.IsCancellationRequested) { throw new OperationCanceledException(); }
                                stream.Seek(0, SeekOrigin.Begin);
                            }
                        }
                        finally
                        {
                            if (dataStream != null)
                                dataStream.Dispose();
                        }
                        // A null dataStream yields an empty stream here, while a cancelation or
                        // error falls through to the null below.
                        return stream;
                    }
                    else
                    {
                        return await this.PictureFile.fsItem.Owner.OpenRead(this.PictureFile.fsItem);
                    }
                }
                catch (Exception e)
                {
                }
                return null;
            });
        }

        /// <summary>
        /// This always returns DateTime.MinValue, whatever the file is.
        /// </summary>
        public DateTime DateTaken { get { return DateTime.MinValue; } }
    }
}
