namespace CopyClient.Classes
{
    /// <summary>
    /// Represents all possible results of any operation in the application.
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// Done is first, so it equals zero and default(OperationResult) is Done rather than None.
        /// </summary>
        Done, Error, Canceled,
        AnotherOperationInProcess, Timeout,
        NotLogged, RequestTokenFailed, AccessDenied, RequestAccessTokenDenied,
        NotExists, Exists,
        /// <summary>
        /// Nothing happened.
        /// </summary>
        None
    }
}
