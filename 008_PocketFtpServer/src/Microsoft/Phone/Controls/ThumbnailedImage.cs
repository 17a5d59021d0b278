using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Providers;
using PocketFtpServer.Resources;
using System;
using System.IO; 
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Source for an image that will lazily ask for thumbnails. It is a FileItem, so a media entry can
    /// stand in the file list.
    /// </summary>
    public class ThumbnailedImage : FileItem
    {
        /// <summary>
        /// Stays null until set; StopLoading does nothing while it is null.
        /// </summary>
        public CancellationTokenSource cancelation;

        /// <summary>
        /// Gets Thumbnail of the image.
        /// </summary>
        public virtual Task<Stream> GetThumbnailImage()
        {
            // The base class has no image source, so a subclass must override this before it is
            // called.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets Actual Image of the image.
        /// </summary>
        public virtual Task<Stream> GetImage()
        {
            // Same as the thumbnail: calling the base version always throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only requests cancellation; any loading already underway decides for itself when to
        /// stop.
        /// </summary>
        public virtual void StopLoading()
        {
            if (cancelation != null)
            {
                cancelation.Cancel();
            }
        }
    }
}
