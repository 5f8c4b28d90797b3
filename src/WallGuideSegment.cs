using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// A straight segment between two points, [x,y,z] in mm.
    /// </summary>
    public class LineSegment
    {
        [JsonProperty("start")]
        public double[] Start { get; set; }

        [JsonProperty("end")]
        public double[] End { get; set; }

        public LineSegment(double[] start, double[] end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// One wall sent to a story: its segment and wall type.
    /// </summary>
    public class WallGuideSegment
    {
        [JsonProperty("lineSegment")]
        public LineSegment LineSegment { get; set; }

        [JsonProperty("geometry")]
        public GeometryType Geometry { get; set; }
    }

    /// <summary>
    /// The wall guide segments added to the given stories.
    /// </summary>
    public class WallGuideSegmentPayload
    {
        [JsonProperty("wallGuideSegments")]
        public WallGuideSegment[] WallGuideSegments { get; set; }

        [JsonProperty("storyIds")]
        public string[] StoryIds { get; set; }
    }
}
