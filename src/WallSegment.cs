using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// A wall of a story or unit, as a straight segment with its wall type.
    /// </summary>
    public class WallSegment
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("segment")]
        public Segment Segment { get; set; }

        [JsonProperty("geometry")]
        public GeometryType Geometry { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }

        /// <summary>
        /// Same converter as Divider.StoryId, so the id matches Story.Id.
        /// </summary>
        [JsonProperty("storyId")]
        [JsonConverter(typeof(RemoveLetters))]
        public string StoryId { get; set; }
    }

    /// <summary>
    /// A straight segment: its start and end points, [x,y,z] in mm.
    /// </summary>
    public class Segment
    {
        [JsonProperty("points")]
        public List<double[]> Points { get; set; }
    }

    /// <summary>
    /// The wall kind ("simple", ...) and its width in mm.
    /// </summary>
    public class GeometryType
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; }
    }
}
