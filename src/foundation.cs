/*
 * Foundation lists the meshes for one building id, typed as GeometryBase rather than a single
 * geometry kind.
 */
using System.Collections.Generic;
using Finch.Geometry;
using Newtonsoft.Json;

namespace Finch
{
    public class Foundation
    {
        [JsonProperty("buildingId")]
        public string BuildingId { get; set; }

        [JsonProperty("meshes")]
        public List<GeometryBase> Meshes { get; set; }
    }
}
