/*
 * Story maps one story's geometry, ids, height values and placement data from JSON. Id is derived
 * on each read from the raw "id" value through RemoveLetters.StripLetters. FindStoryHeight
 * measures height from the exterior mesh's vertex z values, apart from the Height and HeightOffset
 * fields.
 */
using Finch.Geometry;
using Newtonsoft.Json;
using System.Linq;

namespace Finch
{
    public class Story
    {
        [JsonProperty("polygon")]
        public GeometryBase Polygon { get; set; }

        [JsonProperty("exteriorPolygon")]
        public Polygon ExteriorPolygon { get; set; }

        [JsonProperty("centerPolygon")]
        public GeometryBase CenterPolygon { get; set; }

        [JsonProperty("exteriorMesh")]
        public GeometryBase ExteriorMesh { get; set; }

        /// <summary>
        /// Holds the raw "id" string, and the Id property below returns it after StripLetters.
        /// </summary>
        [JsonProperty("id")]
        public string SubId { get; set; }

        /// <summary>
        /// Has no setter, so deserialisation never fills it, and it is recomputed on each access.
        /// </summary>
        public string Id => RemoveLetters.StripLetters(SubId);

        [JsonProperty("buildingId")]
        public string BuildingId { get; set; }

        [JsonProperty("heightOffset")]
        public double HeightOffset { get; set; }

        [JsonProperty("height")]
        public double Height { get; set; }

        [JsonProperty("labelPosition")]
        public double[] LabelPosition { get; set; }

        [JsonProperty("planTemplateId")]
        public string PlanTemplateId { get; set; }

        [JsonProperty("globalTransform")]
        public double[] GlobalTransform { get; set; }

        [JsonProperty("planContainerId")]
        public string PlanContainerId { get; set; }

        /// <summary>
        /// Returns the spread between the lowest and highest vertex z value. Example: z values 3.0,
        /// 3.0 and 6.2 give 3.2. Returns 0 when ExteriorMesh is null, is not a Mesh, or has no
        /// vertices, and each vertex needs at least three components.
        /// </summary>
        public double FindStoryHeight()
        {
            if (ExteriorMesh == null)
            {
                return 0.0;
            }

            // The as cast yields null for other GeometryBase kinds, which then reach the final
            // return of 0.
            Mesh mesh = ExteriorMesh as Mesh;

            if (mesh != null)
            {
                if (mesh.vertices == null || mesh.vertices.Length == 0)
                {
                    return 0.0;
                }
                double lower = mesh.vertices.Min(p => p[2]);
                double upper = mesh.vertices.Max(p => p[2]);
                return upper - lower;
            }
            return 0.0;
        }
    }
}
