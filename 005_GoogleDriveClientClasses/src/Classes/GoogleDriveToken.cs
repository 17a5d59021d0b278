/*
 * Holds an OAuth access token and a refresh token with their expiry times, and marks all four
 * members for data-contract serialization.
 */
using System;
using System.Runtime.Serialization;

namespace GoogleDriveClient.Classes
{
    [DataContract]
    public class GoogleDriveToken
    {
        [DataMember]
        public string OauthToken { get; set; }
        [DataMember]
        public DateTime ExpiresIn { get; set; }
        [DataMember]
        public string RefreshToken { get; set; }
        [DataMember]
        public DateTime RefreshExpiredIn { get; set; }
        public GoogleDriveToken()
        {
            this.OauthToken = "";
            this.RefreshToken = "";
            // ExpiresIn is a DateTime, a point in time rather than a duration, and both expiries
            // start at MinValue.
            this.ExpiresIn = DateTime.MinValue;
            this.RefreshExpiredIn = DateTime.MinValue;
        }
    }
}
