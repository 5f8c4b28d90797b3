/*
 * Holds a version-check response read through Newtonsoft.Json: the latest version, a force flag
 * and named boolean feature flags.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{
    public class CheckVersion
    {
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        /// <summary>
        /// With no JsonProperty attribute, Newtonsoft.Json uses the property name itself as the
        /// key.
        /// </summary>
        public bool forceUpdate { get; set; }

        [JsonProperty("featureFlags")]
        public Dictionary<string,bool> FeatureFlags { get; set; }

    }
}
