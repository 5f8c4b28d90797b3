/*
 * PlanTemplateUpload is the outgoing shape of a plan template. It shares most keys with
 * PlanTemplate but uses TransitionUpload and SpaceTypeUpload, and has no id, ownerId or
 * extension-data member. So when JSON is read into it, any key not listed here is dropped.
 * WindowUpload, TransitionUpload and SpaceTypeUpload give typed fields for those elements, while
 * sub-containers, walls, plan objects and their templates reuse the types PlanTemplate uses.
 */
using System.Collections.Generic;
using Finch.Geometry;
using Newtonsoft.Json;

namespace Finch
{
    public class PlanTemplateUpload
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("planType")]
        public string PlanType { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("visibility")]
        public string Visibility { get; set; }

        [JsonProperty("measurementSystem")]
        public string MeasurementSystem { get; set; }

        [JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        /// <summary>
        /// Entries are TransitionUpload, whose fields are fully typed.
        /// </summary>
        [JsonProperty("transitions")]
        public List<TransitionUpload> Transitions { get; set; }

        [JsonProperty("subContainers")]
        public List<SubContainer> SubContainers { get; set; }

        /// <summary>
        /// Entries are SpaceTypeUpload, which gives typed flags and a default colour in place of
        /// SpaceType's extension data.
        /// </summary>
        [JsonProperty("spaceTypes")]
        public List<SpaceTypeUpload> SpaceTypes { get; set; }

        [JsonProperty("wallGuides")]
        public WallGuides WallGuides { get; set; }

        [JsonProperty("walls")]
        public List<WallTemplate> Walls { get; set; }

        [JsonProperty("planObjectTemplates")]
        public List<FurnitureObject> PlanObjectTemplates { get; set; }

        [JsonProperty("planObjects")]
        public List<PlanObjectInstance> PlanObjects { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        [JsonProperty("programs")]
        public List<Program> Programs { get; set; }

        [JsonProperty("windows")]
        public List<WindowUpload> Windows { get; set; }

        [JsonProperty("continent")]
        public string Continent { get; set; }
    }

    /// <summary>
    /// A window placed by definition id, with raw location and direction arrays. Scale is 0 when
    /// the key is absent, and 0 is what gets written if it is never set.
    /// </summary>
    public class WindowUpload
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("definitionId")]
        public string DefinitionId { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("location")]
        public double[] Location { get; set; }

        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }
    }

    /// <summary>
    /// Same fields as WindowUpload plus IsFlipped, which is false when absent.
    /// </summary>
    public class TransitionUpload
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("definitionId")]
        public string DefinitionId { get; set; }

        [JsonProperty("isFlipped")]
        public bool IsFlipped { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("location")]
        public double[] Location { get; set; }

        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }
    }

    public class SpaceTypeUpload
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("class")]
        public string Class { get; set; }

        [JsonProperty("slabCut")]
        public bool SlabCut { get; set; }

        /// <summary>
        /// Starts with a fixed default colour, so a space type built in code has one without
        /// setting it. A "color" key in JSON overrides it, and an explicit null clears it.
        /// </summary>
        [JsonProperty("color")]
        public string Color { get; set; } = "#DDFFCC";

        [JsonProperty("gfaExclude")]
        public bool GfaExclude { get; set; }

        [JsonProperty("niaExclude")]
        public bool NiaExclude { get; set; }

        /// <summary>
        /// The bool flags here are all false unless set.
        /// </summary>
        [JsonProperty("verticalTransportation")]
        public bool VerticalTransportation { get; set; }

        /// <summary>
        /// Its JSON key is PascalCase "CustomPropertyValues", unlike the camelCase keys around it.
        /// It starts empty, so it serialises as {} rather than null. Values are plain objects,
        /// written according to their runtime type.
        /// </summary>
        [JsonProperty("CustomPropertyValues")]
        public Dictionary<string, object> CustomPropertyValues { get; set; } = new Dictionary<string, object>();
    }
}
