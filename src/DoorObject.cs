/*
 * Describes door templates read from JSON. A DoorDefinition carries identity, a width, and whether
 * the door may be flipped, rotated or scaled. It also holds two optional lists of DoorGeometry,
 * each pairing an anchoring string with its shapes.
 */
using System.Collections.Generic;
using Finch.Geometry;
using Newtonsoft.Json;

namespace Finch
{
    public class DoorDefinition
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isFlippable")]
        public bool IsFlippable { get; set; }

        [JsonProperty("isRotatable")]
        public bool IsRotatable { get; set; }

        [JsonProperty("isScalable")]
        public bool IsScalable { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; }

        /// <summary>
        /// Nullable: a missing key leaves the list null, so callers must check before iterating it.
        /// </summary>
        [JsonProperty("drawings")]
        public List<DoorGeometry>? Drawings { get; set; }

        [JsonProperty("bounds")]
        public List<DoorGeometry>? Bounds { get; set; }

    }

    public class DoorGeometry
    {
        [JsonProperty("anchoring")]
        public string Anchoring { get; set; }

        [JsonProperty("geometries")]
        public List<GeometryBase> Geometries { get; set; }
    }

}
