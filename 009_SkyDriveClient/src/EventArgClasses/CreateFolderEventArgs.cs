/*
 * Reports the outcome of creating a folder: a result code, the caller's state and an error text,
 * plus a newFolder item that the constructor leaves unset.
 */
using SkyDriveClient.ObjectClasses;
namespace SkyDriveClient.EventArgClasses
{
    public class CreateFolderEventArgs
    {
        public SkyDriveFileItem newFolder{get;set;}
        public OperationResult Result;
        public object State;
        public string ErrorString;
        public CreateFolderEventArgs(OperationResult result, object state, string error)
        {
            Result = result;
            State = state;
            ErrorString = error;
        }
    }
}
