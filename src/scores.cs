/*
 * Scores groups five Scoring results, each holding one plan score. Keys are bound exactly as
 * written, e.g. "co2Efficency" and "dayLightEfficiency", so a change to a key on the wire needs
 * its attribute changed, not the property.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class Scores
    {
        [JsonProperty("combinedScore")]
        public Scoring CombinedScore { get; set; }

        [JsonProperty("adaptivityScore")]
        public Scoring AdaptivityScore { get; set; }

        [JsonProperty("co2Efficency")]
        public Scoring Co2Efficency { get; set; }

        [JsonProperty("spaceEfficiency")]
        public Scoring SpaceEfficiency { get; set; }

        [JsonProperty("dayLightEfficiency")]
        public Scoring DaylightEfficiency { get; set; }
    }
}
