/*
 * Builds the JSON request body for a unit plan generation call, which Newtonsoft serializes under
 * the names given in each JsonProperty attribute. GeneratePlan carries the org id and a
 * GeneratePlanParams holding the bounding polygon, adjacent wall segments and filter lists.
 * AdjacentSegment pairs a line segment with an optional space type built from one class string.
 */
using System;
using Finch.Geometry;
using Newtonsoft.Json;
using Point = System.Windows.Point;

namespace Finch
{
    public class GeneratePlan
    {
        [JsonProperty("type")]
        public string Type => "generateUnitPlan";

        [JsonProperty("orgId")]
        public string OrgId { get; set; }

        [JsonProperty("params")]
        public GeneratePlanParams Params { get; set; }

        public GeneratePlan()
        {
            // Params is created up front so callers can set its fields directly without a null
            // check.
            Params = new GeneratePlanParams();
        }


    }

    public class GeneratePlanParams
    {
        [JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        [JsonProperty("adjacentSegments")]
        public AdjacentSegment[] AdjacentSegments { get; set; }

        [JsonProperty("minSegmentLength")]
        public double MinSegmentLength { get; set; }

        [JsonProperty("templateIds")]
        public string[] TemplateIds { get; set; }

        [JsonProperty("visibility")]
        public string Visibility { get; set; }

        [JsonProperty("complianceRules")]
        public string[] ComplianceRules { get; set; }

        public GeneratePlanParams()
        {
            MinSegmentLength = 500;
            // Empty arrays rather than null, so the lists serialize as [] when nothing is set.
            TemplateIds = new string[0];
            Visibility = "public";
            ComplianceRules = new string[0];

        }
    }


    public class AdjacentSegment
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("lineSegment")]
        public LineSegment LineSegment { get; set; }

        [JsonProperty("spaceType")]
        public SpaceType SpaceType { get; set; }

        public AdjacentSegment(double[] startPoint, double[] endPoint, string spaceTypeClass = "")
        {
            LineSegment = new LineSegment(startPoint, endPoint);

            // With the default empty class, SpaceType stays null and no space type is attached to
            // the segment.
            if (spaceTypeClass != "")
            {
                SpaceType = new SpaceType();
                SpaceType.Class = spaceTypeClass;
                // The id and display name both copy the class string, so one value identifies the
                // space type three ways.
                SpaceType.Id = SpaceType.Class;
                SpaceType.DisplayName = SpaceType.Class;
            }

        }
    }
}
