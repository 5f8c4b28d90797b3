using System;
using System.Collections.Generic;
using Finch.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch
{
    /// <summary>
    /// One entry of a variant's manifest: the data path and the URL its body is read from.
    /// </summary>
    public class VariantDataInfo
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// A variant data body; Value holds the class its readers cast it to, chosen by Type.
    /// </summary>
    public class VariantData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("value")]
        public object Value { get; set; }

        /// <summary>
        /// The class each data type is read into. Wall widths map to null: their Value stays null,
        /// so the import skips them (they are read through WallDefaultWidth instead).
        /// </summary>
        public static readonly Dictionary<string, Type> ValueTypes = new Dictionary<string, Type>
        {
            { "array<story>", typeof(List<Story>) },
            { "array<wall_segment>", typeof(List<WallSegment>) },
            { "array<transition_instance>", typeof(List<Transition>) },
            { "array<space>", typeof(List<Space>) },
            { "array<divider>", typeof(List<Divider>) },
            { "array<building>", typeof(List<Building>) },
            { "array<unit>", typeof(List<Unit>) },
            { "array<plan_template>", typeof(List<PlanTemplate>) },
            { "array<plan_object_instance>", typeof(List<PlanObjectInstance>) },
            { "array<window_instance>", typeof(List<WindowInstance>) },
            { "story_containers", typeof(StoryContainerGroups) },
            { "context", typeof(GeometryGroup) },
            { "array<input_group>", typeof(List<InputGroup>) },
            { "array<mesh>", typeof(List<GeometryBase>) },
            { "wall_width", null },
        };

        /// <summary>
        /// Reads a body; a type not in ValueTypes keeps its raw JSON value.
        /// </summary>
        public static VariantData FromJson(string json)
        {
            var jo = JObject.Parse(json);
            var data = new VariantData { Type = (string)jo["type"], Version = (string)jo["version"] };
            var value = jo["value"];
            if (!ValueTypes.TryGetValue(data.Type ?? "", out var valueType))
                data.Value = value;
            else if (valueType != null && value != null && value.Type != JTokenType.Null)
                data.Value = value.ToObject(valueType, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new GeometryBaseConverter() } }));
            return data;
        }
    }

    /// <summary>
    /// A default wall width input, read as Value.Site.Default (mm).
    /// </summary>
    public class WallDefaultWidth
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("value")]
        public WallWidthValue Value { get; set; }
    }

    public class WallWidthValue
    {
        [JsonProperty("site")]
        public WallWidthSite Site { get; set; }
    }

    public class WallWidthSite
    {
        [JsonProperty("default")]
        public double Default { get; set; }
    }
}
