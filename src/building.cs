/*
 * Building maps a building's id, name, mesh, input group id and bounds from JSON. BoundingBox
 * stores the min and max corners as plain double arrays.
 */
using Finch.Geometry;
using Newtonsoft.Json;

namespace Finch
{
    public class Building
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("boundingBox")]
        public BoundingBox BoundingBox { get; set; }

        [JsonProperty("mesh")]
        public Mesh Mesh { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("inputGroupId")]
        public string InputGroupId { get; set; }

    }

    /// <summary>
    /// Min and Max are unchecked arrays, and nothing here enforces their length or that Min lies
    /// below Max.
    /// </summary>
    public class BoundingBox
    {
        [JsonProperty("min")]
        public double[] Min { get; set; }

        [JsonProperty("max")]
        public double[] Max { get; set; }
    }
}
