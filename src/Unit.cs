/*
 * Maps a JSON unit record: its outline and bounds polygons, global transform, tags, program,
 * story, label position, plan template and attachment links, and wall guides. Json.NET fills each
 * property from the key in its attribute, so ProgramID binds to the key programId.
 */
using System.Collections.Generic;
using Finch.Geometry;
using Newtonsoft.Json;

namespace Finch
{
    public class Unit
    {
        [JsonProperty("id")]
        public string Id { get; set; }
       
        [JsonProperty("polygon")]
        public Polygon Polygon { get; set; }

        [JsonProperty("boundsPolygon")]
        public Polygon BoundsPolygon { get; set; }

        [JsonProperty("globalTransform")]
        public double[] GlobalTransform { get; set; }

        [JsonProperty("tagIds")]
        public List<string> TagIds { get; set; }

        [JsonProperty("programId")]
        public string ProgramID { get; set; }

        [JsonProperty("storyId")]
        [JsonConverter(typeof(RemoveLetters))]
        public string StoryId { get; set; }
        
        [JsonProperty("labelPosition")]
        public double[] LabelPosition { get; set; }

        [JsonProperty("planTemplateId")]
        public string PlanTemplateId { get; set; }

        [JsonProperty("planAttachmentId")]
        public string PlanAttachmentId { get; set; }

        [JsonProperty("wallGuides")]
        public WallGuides WallGuides { get; set; }
    }
}
