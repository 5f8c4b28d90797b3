/*
 * Describes a furniture template for JSON: a name, a 2D shape, bounds, accessibility bounds and
 * tags, with a type fixed to plan_object_template. Equality and hashing both rest on Id alone.
 */
using Finch.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Finch
{
    public class FurnitureObject
    {
        /// <summary>
        /// Skipped when null, so an object built with the name-only constructor is serialized
        /// without an id key.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("shape2d")]
        public List<GeometryBase> Shape2d { get; set; }

        [JsonProperty("objectType")]
        public string ObjectType { get; set; }

        [JsonProperty("accessibilityBounds")]
        public Polygon AccessibilityBounds { get; set; }

        [JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        /// <summary>
        /// Get-only, so Newtonsoft.Json writes this constant and has nothing to set when reading.
        /// </summary>
        [JsonProperty("type")]
        public string Type => "plan_object_template";

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        public FurnitureObject() { }

        public FurnitureObject(string name)
        {
            Name = name;
            // The named constructors fix the object type to furniture. The parameterless one
            // leaves it, like every other property, to the JSON.
            ObjectType = "furniture";
        }

        public FurnitureObject(string name, string id) : this(name)
        {
            Id = id;
        }

        /// <summary>
        /// Names and shapes are ignored. Two objects whose Id is null both compare equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj != null && obj is FurnitureObject && Id == ((FurnitureObject)obj).Id;
        }

        /// <summary>
        /// Returns Name, which is null for an object built with the parameterless constructor until
        /// JSON fills it.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Hashes Id alone, as Equals compares.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Id);

    }
}
