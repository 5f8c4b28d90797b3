/*
 * Floor ties a level label and a building id to a mesh. Level is kept as a string, not a number.
 */
using Newtonsoft.Json;
using Finch.Geometry;

namespace Finch
{
    public class Floor
    {
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("buildingId")]
        public string BuildingId { get; set; }

        [JsonProperty("mesh")]
        public Mesh Mesh { get; set; }
    }
}
