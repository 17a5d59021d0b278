namespace DropboxClient.Classes
{
    /// <summary>
    /// The signed-in account: its Dropbox account id and the OAuth 2 bearer token. API v2 bearer tokens
    /// carry no secret, so OauthTokenSecret stays empty.
    /// </summary>
    public class DropboxToken
    {
        public string UserId { get; set; }
        public string OauthToken { get; set; }
        public string OauthTokenSecret { get; set; }

        public DropboxToken()
        {
            UserId = "";
            OauthToken = "";
            OauthTokenSecret = "";
        }
    }
}
