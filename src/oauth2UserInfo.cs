/*
 * Internal mapping of an OAuth2 user-info reply: the subject identifier under "sub" and the email.
 */
using Newtonsoft.Json;

namespace Finch
{
    internal class Oauth2UserInfo
    {
        [JsonProperty("sub")]
        public string Sub { get; set; }

        [JsonProperty("email")]
        public string email { get; set; }
    }
}
