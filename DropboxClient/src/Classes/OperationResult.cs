namespace DropboxClient.Classes
{
    /// <summary>
    /// Outcome of a Dropbox call. BadToken: the service refused the access token (expired or revoked),
    /// so a new sign-in is needed.
    /// </summary>
    public enum OperationResult
    {
        None,
        Ok,
        Error,
        Canceled,
        BadToken
    }
}
