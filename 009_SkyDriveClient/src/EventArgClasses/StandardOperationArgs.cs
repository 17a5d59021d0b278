/*
 * Gives operations a common trio of result code, error text and caller state; ShareLinkArgs adds
 * the link produced by a share request.
 */
namespace SkyDriveClient.EventArgClasses
{
    public class StandardOperationArgs
    {
        public OperationResult Result;
        public string Error;
        public object State;
        public StandardOperationArgs(OperationResult result, string error, object state)
        {
            Result = result;
            Error = error;
            State = state;
        }
    }
    public class ShareLinkArgs : StandardOperationArgs
    {
        /// <summary>
        /// Filled from the constructor's link argument, which comes before state in that
        /// constructor's parameter order.
        /// </summary>
        public string Link;
        public ShareLinkArgs(OperationResult result, string error, string link, object state) : base(result, error, state)
        {
            Link = link;
        }
    }
}
