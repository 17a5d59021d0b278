namespace SkyDriveClient
{
    /// <summary>
    /// Type of current process
    /// </summary>
    public enum CurrentProcessType
    {
        /// <summary>
        /// No active process
        /// </summary>
        Idle,
        /// <summary>
        /// Logging in to SkyDrive
        /// </summary>
        LoggingIn,
        /// <summary>
        /// Uploading file to server
        /// </summary>
        Uploading,
        /// <summary>
        /// Downloading file from server
        /// </summary>
        Downloading,
        /// <summary>
        /// Updating list of files
        /// </summary>
        GettingFiles,
        /// <summary>
        /// Creatig folder on server
        /// </summary>
        CreatingFolder,
        /// <summary>
        /// Renewing the token
        /// </summary>
        RenewToken,
        /// <summary>
        /// Updating properties of the file sharing
        /// </summary>
        UpdatingProperties,
        /// <summary>
        /// Getting a share link
        /// </summary>
        ShareLink,
        /// <summary>
        /// Deleting file from server
        /// </summary>
        DeleteFile,
        /// <summary>
        /// During copy/move group items, this status appeared
        /// </summary>
        FileUniOperation,
        /// <summary>
        /// When move items by path
        /// </summary>
        MovingItems
        
    }

    /// <summary>
    /// Result of getting list of files
    /// </summary>
    public enum GetFilesResultEnum
    {
        /// <summary>
        /// All done
        /// </summary>
        Done,
        /// <summary>
        /// Error while getting list of files
        /// </summary>
        Error,
        /// <summary>
        /// Operation was canceled
        /// </summary>
        Canceled
    }

    /// <summary>
    /// Result of login process
    /// </summary>
    //Represents result of login process in SkyDrive
    public enum LoginResult
    {
        //Login was successful
        Logged,
        //Access denied (probably invalid user/password
        AccessDenied,
        //Canceled operation (RenewAccessToken only)
        Canceled,
        /// <summary>
        /// Sign-in could not start or finish because no network connection was available.
        /// </summary>
        NoNetwork,
        //Result of renew token when token wasn't renewed by some reason
        //For example, if we trying to login again of renew currently expaired token
        CannotRenewToken
    }

    /// <summary>
    /// Result of any operation in SkyDrive
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// Everything is OK
        /// </summary>
        Done,
        /// <summary>
        /// Somethin's wrong
        /// </summary>
        Error,
        /// <summary>
        /// Operation was canceled
        /// </summary>
        Canceled,
        /// <summary>
        /// Try another operation execute at the same time Uploading,Downloading and so on
        /// </summary>
        AnotherOperationInProcess,
        /// <summary>
        /// Access timeout
        /// </summary>
        Timeout,
        /// <summary>
        /// Fail renewing token
        /// </summary>
        CannotRenewToken,
        /// <summary>
        /// Token is expired
        /// </summary>
        TokenExpired,
        /// <summary>
        /// User is not logged in
        /// </summary>
        NotLogged
    }

    /// <summary>
    /// Result of renewing token
    /// </summary>
    public enum RenewTokenResult
    {
        /// <summary>
        /// Token was renewed
        /// </summary>
        Done,
        /// <summary>
        /// Error while renewing the token
        /// </summary>
        Error,
        /// <summary>
        /// Renewing token was canceled
        /// </summary>
        Canceled
    }

    /// <summary>
    /// Themes currently available in app
    /// </summary>
    public enum Themes
    {
        /// <summary>
        /// Members are lowercase, so code that matches a stored or parsed theme name against them
        /// has to use the same casing, or use a case-insensitive parse.
        /// </summary>
        dark,
        /// <summary>
        /// New themes should be added after this one, because values are numbered from zero by
        /// position and a saved number would otherwise point to a different theme.
        /// </summary>
        light
    }

    /// <summary>
    /// Result of updating file sharing properties
    /// </summary>
    //Represents result of updating file properties (sharing properties)
    public enum UpdateResult
    {
        //File properties updated Successfuly
        Done,
        //Fail to update properties
        Error,
        //Request timeout
        Timeout,
        //Operation was canceled
        Canceled
    }

    /// <summary>
    /// Results of uploading file async operation
    /// </summary>
    public enum UploadFileResult
    {
        //Upload was done
        Done,
        //Error
        Error,
        //Timeout (only on upload)
        Timeout,
        //Operation was canceled
        Canceled
    }
}
