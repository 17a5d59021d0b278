/*
 * Wraps one token string as a data contract whose only serialized member is Token.
 */
using System.Runtime.Serialization;

namespace YandexDiskClient.Classes
{
    [DataContract]
    public class YandexDiskUserToken
    {
        [DataMember]
        public string Token { get; set; }

        /// <summary>
        /// Leaves Token empty rather than null.
        /// </summary>
        public YandexDiskUserToken()
        {
            Token = "";
        }
        public YandexDiskUserToken(string token)
        {
            Token = token;
        }
    }
}
