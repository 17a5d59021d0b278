/*
 * Maps the access_token, refresh_token, scope, token_type and expires_in members onto properties
 * through DataMember names; expires_in stays a string, the same form as the expires argument that
 * LiveUserToken parses.
 */
using System.Runtime.Serialization;
namespace SkyDriveClient.ObjectClasses
{
    [DataContract]
    public class WindowsLiveAuthorizationCode
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "scope")]
        public string Scope { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        [DataMember(Name = "expires_in")]
        public string ExpiresIn { get; set; }
    }
}
