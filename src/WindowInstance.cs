using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// A window placed in a story, optionally in a unit; sizes come from its definition.
    /// </summary>
    public class WindowInstance
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("definitionId")]
        public string DefinitionId { get; set; }

        [JsonProperty("storyId")]
        [JsonConverter(typeof(RemoveLetters))]
        public string StoryId { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }

        [JsonProperty("location")]
        public double[] Location { get; set; }

        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }

        /// <summary>
        /// Sill height in mm; null when the data leaves it out.
        /// </summary>
        [JsonProperty("sillHeight")]
        public double? SillHeight { get; set; }

        [JsonProperty("attachment")]
        public WindowAttachment Attachment { get; set; }

        [JsonProperty("transforms")]
        public WindowTransforms Transforms { get; set; }
    }

    public class WindowAttachment
    {
        /// <summary>
        /// "outerWalls" for a facade window.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class WindowTransforms
    {
        /// <summary>
        /// Row-major 4x4 facade transform; element 10 scales the height.
        /// </summary>
        [JsonProperty("facade")]
        public double[] Facade { get; set; }
    }
}
