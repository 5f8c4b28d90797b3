/*
 * Internal wrapper for a single code string under the "code" key.
 */
using Newtonsoft.Json;

namespace Finch
{
    internal class SSOCode
    {
        [JsonProperty("code")]
        public string Code { get; set; }
    }
}
