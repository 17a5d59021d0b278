/*
 * Reports a file update's result code, error text and caller state to event handlers, each filled
 * by the constructor.
 */
using System;
namespace SkyDriveClient.EventArgClasses
{
    public class UpdateFileEventArgs:EventArgs
    {
        public OperationResult Result;
        public string Error;
        public object State;
        public UpdateFileEventArgs(OperationResult result, string error, object state)
        {
            Result = result;
            Error = error;
            State = state;
        }
    }
}
