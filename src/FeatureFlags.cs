/*
 * Maps the service's feature switches from JSON; UseNewUserPool is false when the key is absent.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class FeatureFlags
    {
        [JsonProperty("useNewUserPool")]
        public bool UseNewUserPool { get; set; }
    }
}
