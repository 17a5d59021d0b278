/*
 * Holds an operation's result code and error text, and derived argument classes add their own data
 * to it.
 */
namespace GoogleDriveClient.Classes
{
    public class DefaultOperationArgs
    {
        public OperationResult Result;
        public string Error;

        public DefaultOperationArgs()
        {
            // The default is None with an empty, non-null error string.
            this.Result = OperationResult.None;
            this.Error = "";
        }
        public DefaultOperationArgs(OperationResult result, string error)
        {
            this.Result = result;
            this.Error = error;
        }
    }
}
