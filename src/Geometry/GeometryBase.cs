/*
 * Abstract root of every geometry kind, serialized with its kind under "type".
 */
using Newtonsoft.Json;

namespace Finch.Geometry
{
    public abstract class GeometryBase
    {
        [JsonProperty("type")]
        public abstract string Type { get; }
    }
}
