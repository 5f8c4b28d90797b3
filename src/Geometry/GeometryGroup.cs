/*
 * A geometry that holds an ordered array of child geometries, with an optional name and color,
 * serialized as kind "group". The merging constructor builds a group from the caller's items plus
 * certain named child groups kept from an older group. Equality compares the children in order
 * through each child's own Equals.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Finch.Geometry
{
    public class GeometryGroup : GeometryBase
    {
        /// <summary>
        /// Names of the child groups that the merging constructor keeps from the old group;
        /// matching is exact and case-sensitive.
        /// </summary>
        public static string[] CustomGeometryHiddenLayers = { "centerline", "grid_lines", "story_walls_upload" };

        [JsonProperty("items")]
        public GeometryBase[] items;

        [JsonProperty("name")]
        public string Name;
        
        [JsonProperty("color")]
        public string Color;
        public override string Type
        {
            get { return "group"; }
        }

        public GeometryGroup()
        {
        }

        public GeometryGroup(GeometryBase[] items)
        {
            this.items = items;
        }
        
        /// <summary>
        /// Appends to baseItems itself, so the caller's list also gains the kept groups. Only
        /// direct children of the old group are checked, and a null old group just copies
        /// baseItems.
        /// </summary>
        public GeometryGroup(GeometryGroup oldCustomGeometryGroup, List<GeometryBase> baseItems)
        {
            if (oldCustomGeometryGroup?.items != null)
            {
                foreach (var group in oldCustomGeometryGroup?.items)
                {
                    if (group is GeometryGroup customGeometry)
                    {
                        if (CustomGeometryHiddenLayers.Contains(customGeometry.Name))
                            baseItems.Add(customGeometry);
                    }
                }
            }

            items = baseItems.ToArray();
        }

        public override bool Equals(object obj)
        {
            // Children are compared pairwise in order, so the same items in a different order are
            // unequal.
            return obj is GeometryGroup group &&
                   items.SequenceEqual(group.items);
        }

        public override int GetHashCode()
        {
            // Hashes the items in order, as Equals compares them.
            return items?.Aggregate(Type.GetHashCode(), (hash, item) => System.HashCode.Combine(hash, item)) ?? 0;
        }
    }
}
