using System.Collections.Generic;
using System.IO;
using YandexDiskClient.Classes;

namespace YandexDiskClient.EventArgs
{
    /// <summary>
    /// Common base for the result containers: outcome plus error text.
    /// </summary>
    public class DefaultOperationArgs
    {
        #region Public fields
        public OperationResult Result;
        public string Error;
        #endregion

        #region Constructors
        /// <summary>
        /// Defaults to OperationResult.None with empty error text, so Error is non-null until
        /// reassigned.
        /// </summary>
        public DefaultOperationArgs()
        {
            Result = OperationResult.None;
            Error = "";
        }

        /// <summary>
        /// Both values are stored as given; a null error is kept as null.
        /// </summary>
        public DefaultOperationArgs(OperationResult result, string error)
        {
            Result = result;
            Error = error;
        }
        #endregion
    }

    /// <summary>
    /// Контейнер для данных о результате вызова на получения информации о файлах на Диске
    /// </summary>
    public class GetItemsEventArgs : DefaultOperationArgs
    {
        #region #Public properties
        public List<YandexDiskitem> Files { get; set; }
        #endregion
    }

    /// <summary>
    /// Контейнер для данных о результате вызова на загрузки файла с Диска
    /// </summary>
    public class DownloadFileArgs : DefaultOperationArgs
    {
        #region Public fields
        /// <summary>
        /// Downloaded content; Size is a long, so it can exceed 2 GB.
        /// </summary>
        public Stream FileStream;
        public long Size;
        #endregion
    }

    public class ItemOperationEventArgs : DefaultOperationArgs
    {
        public YandexDiskitem File { get; set; }
    }
}
