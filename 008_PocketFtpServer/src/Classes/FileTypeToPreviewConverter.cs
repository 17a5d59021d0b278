/*
 * Turns a FileItem bound in the UI into a thumbnail source for display. Items from the
 * phone-memory, SD card and isolated-storage providers go through a disk cache. A cached JPEG path
 * is returned when one exists; otherwise a BitmapImage decodes the original file and, once it
 * opens, writes a 115-pixel-wide JPEG to the path built by getCachePath. Other providers either
 * supply a thumbnail URI directly or have their thumbnail stream read on a background task and
 * pushed into an empty BitmapImage on the UI dispatcher. StaticDB.StopAll is checked before each
 * stage, so setting it stops new loads and abandons pending ones.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using System.Xml.Linq;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes
{
    public class FileTypeToPreviewConverter : IValueConverter
    {
        /// <summary>
        /// Returns one of three things: a cache file path string, a BitmapImage that may still be
        /// loading, or null when the item has no thumbnail or StopAll is set.
        /// </summary>
        public object Convert(object value, Type targetType,
                              object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a FileItem; any other type leaves file null, and the next line then
            // throws.
            FileItem file = value as FileItem;
            if (file.fsItem.HasThumbnail && !StaticDB.StopAll)
            {
                if (file.fsItem.IsDirectThumbnail && !StaticDB.StopAll)
                {
                    // Only these three local providers have a cache path; getCachePath returns an
                    // empty string for any other provider.
                    if (file.fsItem.Owner.TypeID == AllProviders.WindowsProvider || file.fsItem.Owner.TypeID == AllProviders.SDCardProvider || file.fsItem.Owner.TypeID == AllProviders.IsoStorage)
                    {
                        if (StaticDB.StopAll)
                        {
                            return null;
                        }

                        #region Cache

                        string cachePath = getCachePath(file.fsItem);
                        string pathOnly = null;
                        // Paths of 260 characters or more leave pathOnly null, which skips the
                        // cache write in ImageOpened. The cache lookup below still runs for them.
                        if (cachePath.Length < 260)
                        {
                            try
                            {
                                pathOnly = Path.GetDirectoryName(cachePath);
                            }
                            catch { }
                        }
                        // A cache hit returns the file path as a string instead of a BitmapImage,
                        // so nothing is decoded from the original file.
                        if (File.Exists(cachePath))
                        {
                            return cachePath;
                        }

                        #endregion

                        BitmapImage img = new BitmapImage();
                        img.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                        // Decoding at width 115 means the opened bitmap, and so the JPEG saved
                        // from it, is 115 pixels wide rather than full size.
                        img.DecodePixelWidth = 115;
                        // Runs once the image has decoded and writes it as a JPEG at quality 70.
                        // Any failure is swallowed, which only means no cache file exists, and the
                        // next conversion decodes the original again.
                        img.ImageOpened += (o, e) =>
                        {
                            try
                            {
                                if (pathOnly != null)
                                {
                                    var bitmap = new WriteableBitmap(o as BitmapImage);
                                    if (!Directory.Exists(pathOnly))
                                    {
                                        Directory.CreateDirectory(pathOnly);
                                    }
                                    using (var cacheStream = File.Open(cachePath, FileMode.Create))
                                    {
                                        bitmap.SaveJpeg(cacheStream, bitmap.PixelWidth, bitmap.PixelHeight, 0, 70);
                                    }
                                    bitmap = null;
                                    GC.Collect();

                                }
                            }
                            catch { }


                        };
                        // The source is set after the handler is attached, so the ImageOpened
                        // event cannot fire before the cache writer is listening.
                        img.UriSource = new Uri(file.fsItem.OSFullPath, UriKind.Absolute);
                        return img;
                    }
                    else //3rd
                    {
                        // Other direct-thumbnail providers expose a ready URI in Thumbnail, which
                        // may be relative or absolute.
                        return new BitmapImage(new Uri(file.fsItem.Thumbnail, UriKind.RelativeOrAbsolute));
                    }
                }
                else if (file.fsItem.Owner.TypeID == AllProviders.PhotoStorage)
                {
                    Func<Task> loadThumbnail = null;
                    BitmapImage bmp = new BitmapImage();
                    // The bitmap is returned empty and filled later from the provider's thumbnail
                    // stream.
                    bmp.CreateOptions = BitmapCreateOptions.DelayCreation;
                    if (!StaticDB.StopAll)
                    {
                        loadThumbnail = async () =>
                        {
                            if (StaticDB.StopAll)
                            {
                                return;
                            }
                            // The thumbnail stream is opened on a background task, and SetSource
                            // is then marshalled to the dispatcher because the BitmapImage belongs
                            // to the UI thread.
                            var res = await file.fsItem.Owner.OpenThumbnail(file.fsItem);
                            if (res != null && res.Length > 0)
                            {
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    if (StaticDB.StopAll)
                                    {
                                        return;
                                    }

                                    try
                                    {
                                        if (res.Length > 0)
                                        {
                                            bmp.SetSource(res);
                                        }
                                    }
                                    catch { }
                                });
                            }
                            else if (res != null && res.Length == 0)
                            {
                                try { res.Close(); }
                                catch { }
                            }
                        };
                        Task.Run(loadThumbnail);
                    }
                    return bmp;
                }
                else //3rd
                {
                    // For other providers the thumbnail is copied into a MemoryStream on the
                    // background task. The provider stream can then be closed there, and only
                    // memory is handed to the UI thread.
                    Func<Task> loadThumbnail = null;
                    BitmapImage bmp = new BitmapImage();
                    if (!StaticDB.StopAll)
                    {
                        loadThumbnail = async () =>
                        {
                            if (StaticDB.StopAll)
                            {
                                return;
                            }
                            System.IO.Stream res = await file.fsItem.Owner.OpenThumbnail(file.fsItem);
                            if (res != null && res.Length > 0)
                            {
                                var ms = new MemoryStream();
                                res.CopyTo(ms);
                                res.Close();
                                ms.Seek(0, SeekOrigin.Begin);
                                // StopAll is checked again after the copy, and once more on the
                                // dispatcher, so a stop during the download discards the bytes.
                                if (StaticDB.StopAll)
                                {
                                    return;
                                }
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    if (StaticDB.StopAll)
                                    {
                                        return;
                                    }
                                    try
                                    {
                                        if (ms.Length > 0)
                                        {
                                            // The MemoryStream is closed only after SetSource has
                                            // consumed it.
                                            bmp.SetSource(ms);
                                            ms.Close();
                                            ms = null;
                                        }
                                    }
                                    catch { }
                                });
                            }
                            else if (res != null && res.Length == 0)
                            {
                                try { res.Close(); }
                                catch { }
                            }
                        };
                        // This is fire-and-forget: Task.Run unwraps the async lambda, and the
                        // converter returns before the thumbnail arrives.
                        Task.Run(loadThumbnail);
                    }
                    return bmp;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps an item to a mirror path under LocalFolder\httpCache\img, using a subfolder per
        /// provider (ph, sd, iso). Phone items drop their first StaticDB.PhoneMemoryPathLen
        /// characters. SD items drop their first three, so "X:\Pics\a.jpg" becomes
        /// LocalFolder\httpCache\img\sd\Pics\a.jpg.
        /// </summary>
        internal static string getCachePath(WPTcpConnections.FileSystemProviders.FileSystemItem item)
        {
            string path = "";
            string storagepath = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
            if (item.Owner.TypeID == AllProviders.WindowsProvider)
            {
                path = item.FullPath.Remove(0, StaticDB.PhoneMemoryPathLen);
                path = storagepath + "\\httpCache\\img\\ph\\" + path;
            }
            else if (item.Owner.TypeID == AllProviders.SDCardProvider)
            {
                path = item.FullPath.Remove(0, 3);
                path = storagepath + "\\httpCache\\img\\sd\\" + path;
            }
            else if (item.Owner.TypeID == AllProviders.IsoStorage)
            {
                // OSFullPath must begin with the local folder path and be at least that long, or
                // Remove throws.
                path = item.OSFullPath.Remove(0, storagepath.Length);
                path = storagepath + "\\httpCache\\img\\iso\\" + path;
            }
            return path;
        }

        /// <summary>
        /// The converter is one-way, so any attempt to convert back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
                                  object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
