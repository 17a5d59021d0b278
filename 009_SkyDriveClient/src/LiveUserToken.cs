/*
 * Holds an access token, its refresh token and code, and a local expiry time, with all four marked
 * for data-contract serialization.
 */
using System;
using System.Runtime.Serialization;
namespace SkyDriveClient
{
    [DataContract]
    public class LiveUserToken
    {
        [DataMember]
        public string Token { get; set;}
        [DataMember]
        public DateTime ExpiresIn { get;set; }
        [DataMember]
        public String Code { get; set; }

        [DataMember]
        public string RefreshToken { get; set; }

        public LiveUserToken()
        { 
        
        }

        public LiveUserToken(string token, string expires, string code, string refresh_token)
        {
            Token = token;

            // int.Parse throws when expires is null or not an integer.
            int expiryTime = int.Parse(expires);

            Code = code;
            // The expiry is set 20 seconds early: expires "3600" read at 12:00:00 gives 12:59:40.
            ExpiresIn = DateTime.Now.AddSeconds(expiryTime - 20);
            RefreshToken = refresh_token;
        }
    }
}
