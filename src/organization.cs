/*
 * Organization maps an organization's id, name, viewer permission and feature list from JSON. It
 * also exposes the feature key for plan objects as a static field, which Newtonsoft skips because
 * it ignores static members.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Finch
{
    public class Organization
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Null when the key is absent, so a lookup of featureFlagPlanObjects must allow for that.
        /// </summary>
        [JsonProperty("features")]
        public List<string> Features { get; set; }

        [JsonProperty("viewerPermission")]
        public string ViewerPermission { get; set; }

        /// <summary>
        /// Org has access to Create/Edit plan objects
        /// </summary>
        public static readonly string featureFlagPlanObjects = "enablePlanObjects";
    }
}
