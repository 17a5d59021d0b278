/*
 * Event data for a finished upload: the constructor sets the outcome code, error text, caller
 * state, item ID and file location in one call, and the fields stay public and writable.
 */
using System;


namespace SkyDriveClient.EventArgClasses
{
    public class UploadFileEventArgs : EventArgs
    {
        public OperationResult Result;
        public string Error;
        public object State;
        public string ID;
        public string FileLocation;

        /// <summary>
        /// The arguments go in the order result, error, state, id, location, and location fills
        /// FileLocation.
        /// </summary>
        public UploadFileEventArgs(OperationResult result, string error, object state, string id, string location)
        {
            Result = result;
            Error = error;
            State = state;
            ID = id;
            FileLocation = location;
        }
    }
}
