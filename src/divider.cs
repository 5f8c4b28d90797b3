/*
 * Divider carries a segment with its type, scope and unit id, plus a story id that goes through a
 * custom converter.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class Divider
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("segment")]
        public Segment Segment { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }

        /// <summary>
        /// The RemoveLetters converter takes over this value's JSON handling, so StoryId need not
        /// equal the raw "storyId" string.
        /// </summary>
        [JsonProperty("storyId")]
        [JsonConverter(typeof(RemoveLetters))]
        public string StoryId { get; set; }
    }
}
