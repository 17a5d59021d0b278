/*
 * Reports a folder listing to event handlers: the result code, the items, caller state, error text
 * and the folder's name. The second constructor unwraps a SkyDriveFiles object into its data list
 * through the first constructor and then sets Folder, which the first constructor alone leaves
 * null.
 */
using System;
using System.Collections.Generic;
using SkyDriveClient.ObjectClasses;
namespace SkyDriveClient.EventArgClasses
{
    public class GetFilesEventArgs:EventArgs
    {
        public OperationResult Result;
        public List<SkyDriveFileItem> Files;
        public object State;
        public string ErrorString;
        public string Folder;
        public GetFilesEventArgs(OperationResult result, List<SkyDriveFileItem> files, object state, string error)
        {
            Result = result;
            Files = files;
            State = state;
            ErrorString = error;
        }

        /// <summary>
        /// A listing of folder: Files are the listing's items (null when there is none).
        /// </summary>
        public GetFilesEventArgs(OperationResult result, SkyDriveFiles files, object state, string error, string folder)
            : this(result, files == null ? null : files.data, state, error)
        {
            Folder = folder;
        }
    }
}
