/*
 * Service holds version and environment strings as read from JSON.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class Service
    {
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("environment")]
        public string Environment { get; set; }
    }
}
