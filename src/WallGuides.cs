/*
 * Maps JSON wall guide data: an edge graph of integer edge arrays and vertex coordinate arrays,
 * guide geometries keyed by integer, and walls that carry polygon and mesh geometry.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{
    // wall guides holds geometry info
    public class WallGuides{

       
        [JsonProperty("edgeGraph")]
        public EdgeGraph EdgeGraph { get; set; }

        [JsonProperty("guides")]
        public Dictionary<int, WallGuideGeometry> Guides { get; set; }

        public WallGuides()
        {
            // Because the graph starts out empty, EdgeGraph is non-null even when the JSON omits
            // edgeGraph, though its Edges and Vertices arrays stay null.
            EdgeGraph = new EdgeGraph();
        }

    }

    public class WallGuideGeometry
    {

        [JsonProperty("geometry")]
        public GeometryType Type { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }
    }


    public class EdgeGraph
    {
        [JsonProperty("edges")]
        public Int32[][] Edges;

        [JsonProperty("vertices")]
        public double[][] Vertices;

        public override string ToString()
        {
            // Null arrays count as zero, so an unfilled graph prints Edges:0Vertices:0, with no
            // separator between the two parts.
            return "Edges:" + (Edges?.GetLength(0) ?? 0).ToString() + "Vertices:" + (Vertices?.GetLength(0) ?? 0).ToString();
        }
    }

    public class Wall
    {
        [JsonProperty("storyId")]
        public string StoryId { get; set; }

        [JsonProperty("polygon")]
        public Finch.Geometry.GeometryBase MultiPolygon { get; set; }

        [JsonProperty("mesh")]
        public Finch.Geometry.GeometryBase Mesh { get; set; }

    }


}
