/*
 * Combines service version details with its feature flags, each read from its own nested JSON
 * object.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class SystemService
    {
        [JsonProperty("service")]
        public Service Service { get; set; }
        [JsonProperty("featureFlags")]
        public FeatureFlags FeatureFlags { get; set; }
    }
}
