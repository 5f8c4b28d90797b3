/*
 * Maps the JSON body of an Amazon Cognito token endpoint response onto properties, so the
 * snake_case keys fill PascalCase properties.
 */
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// https://docs.aws.amazon.com/cognito/latest/developerguide/token-endpoint.html
    /// </summary>
    class CognitoAccessToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Under OAuth 2.0 this is the access token's lifetime in seconds.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }
    }
}
