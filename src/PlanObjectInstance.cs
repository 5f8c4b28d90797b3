/*
 * Records one placed plan object: its location, direction and mirrored state, its object type and
 * type strings, and the template, story and unit ids it carries, each bound to its camelCase JSON
 * key.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class PlanObjectInstance
    {
        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        /// <summary>
        /// False when the key is absent.
        /// </summary>
        [JsonProperty("isFlipped")]
        public bool IsFlipped { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("location")]
        public double[] Location { get; set; }

        /// <summary>
        /// ObjectType and Type read separate keys, objectType and type, and neither is derived from
        /// the other.
        /// </summary>
        [JsonProperty("objectType")]
        public string ObjectType { get; set; }

        [JsonProperty("planObjectTemplateId")]
        public string PlanObjectTemplateId { get; set; }

        [JsonProperty("storyId")]
        public string StoryId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }
    }
}
