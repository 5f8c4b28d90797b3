/*
 * Maps a JSON transition record onto plain properties for Json.NET: its type, definition id, flip
 * flag, story, unit, location, direction and scale.
 */
using System;
using Newtonsoft.Json;

namespace Finch
{
    public class Transition
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("definitionId")]
        public string DefinitionId { get; set; }

        [JsonProperty("isFlipped")]
        public bool IsFlipped { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("storyId")]
        [JsonConverter(typeof(RemoveLetters))]
        public string StoryId { get; set; }

        [JsonProperty("location")]
        public double[] Location { get; set; }

        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }
    }
}
