/*
 * Wraps one geometry with a version string and reads it through a custom converter.
 */
using Newtonsoft.Json;

namespace Finch.Geometry
{
    public class GeometryDoc
    {
        public string version = "1";

        [JsonConverter(typeof(GeometryBaseConverter))]
        public GeometryBase geometry;
    }
}
