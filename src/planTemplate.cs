/*
 * PlanTemplate maps a full plan template with its bounds, walls, windows, transitions, plan
 * objects and their templates, programs, space types and sub-containers. Keys with no matching
 * property land in AdditionalData and are written back on serialisation. WallTemplate keeps its
 * whole payload that way, so a template can be read and sent back without losing fields not
 * modelled here. ContinentRegion is a shared lookup from short region codes to display names, and
 * Program and SubContainer are element types of the template's lists.
 */
using Finch.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Finch
{

    public class PlanTemplate
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("continent")]
        public string Continent { get; set; }

        /// <summary>
        /// Parsed as the Finch.Geometry Polygon type.
        /// </summary>
        [JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        [JsonProperty("transitions")]
        public List<Transition> Transitions { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("ownerId")]
        public string OwnerId { get; set; }

        [JsonProperty("planType")]
        public string PlanType { get; set; }

        [JsonProperty("visibility")]
        public string Visibility { get; set; }

        [JsonProperty("measurementSystem")]
        public string MeasurementSystem { get; set; }

        [JsonProperty("wallGuides")]
        public WallGuides WallGuides { get; set; }

        /// <summary>
        /// Entries are PlanObjectInstance records, and their templates come separately in
        /// PlanObjectTemplates.
        /// </summary>
        [JsonProperty("planObjects")]
        public List<PlanObjectInstance> PlanObjects { get; set; }

        /// <summary>
        /// Typed as FurnitureObject, though the key names plan object templates.
        /// </summary>
        [JsonProperty("planObjectTemplates")]
        public List<FurnitureObject> PlanObjectTemplates { get; set; }

        [JsonProperty("programs")]
        public List<Program> Programs { get; set; }

        [JsonProperty("spaceTypes")]
        public List<SpaceType> SpaceTypes { get; set; }

        [JsonProperty("subContainers")]
        public List<SubContainer> SubContainers { get; set; }

        [JsonProperty("walls")]
        public List<WallTemplate> Walls { get; set; }

        [JsonProperty("windows")]
        public List<WindowUpload> Windows { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        /// <summary>
        /// Newtonsoft puts every key not bound to a property above into this dictionary and writes
        /// those keys back out as top-level keys.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }

        /// <summary>
        /// Static and shared by every caller, and not serialised, since Newtonsoft skips static
        /// members. Indexing with an unlisted code throws KeyNotFoundException, while TryGetValue
        /// does not. Values mix continents, countries and one city, so "UK" gives "United Kingdom"
        /// and "EU" gives "Europe".
        /// </summary>
        public static Dictionary<string, string> ContinentRegion = new Dictionary<string, string>()
        {
            { "AF", "Africa" },
            { "NA", "North America" },
            { "OC", "Oceania" },
            { "AN", "Antarctica" },
            { "AS", "Asia" },
            { "EU", "Europe" },
            { "SA", "South America" },
            { "UK", "United Kingdom" },
            { "FR", "France" },
            { "DK", "Denmark" },
            { "SE", "Sweden" },
            { "AU", "Australia" },
            { "NO", "Norway" },
            { "FI", "Finland" },
            { "DE", "Germany" },
            { "CN", "China" },
            { "SK", "South Korea" },
            { "IC", "Iceland" },
            { "US", "United States" },
            { "CA", "Canada" },
            { "CH", "Switzerland" },
            { "IL", "Israel" },
            { "LD", "London" }
        };
    }

    /// <summary>
    /// Keeps a wall only as extension data: every key of the wall object is held as a raw JToken
    /// and written back unchanged, with no typed access.
    /// </summary>
    public class WallTemplate
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    /// <summary>
    /// A program's id, display name and colour, with four area exclusion flags that are false when
    /// absent. Distinct from Project.Program, which has two of these flags.
    /// </summary>
    public class Program
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }

        /// <summary>
        /// Each flag is read independently, and nothing here enforces any combination.
        /// </summary>
        [JsonProperty("niaExclude")]
        public bool NiaExclude { get; set; }

        [JsonProperty("gfaExclude")]
        public bool GfaExclude { get; set; }

        [JsonProperty("giaExclude")]
        public bool GiaExclude { get; set; }

        [JsonProperty("ufaExclude")]
        public bool UfaExclude { get; set; }
    }

    /// <summary>
    /// A nested container with its own bounds, reference point, transform, space type id and tag
    /// ids, and the plan type it holds.
    /// </summary>
    public class SubContainer
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("containedPlanType")]
        public string ContainedPlanType { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        /// <summary>
        /// ReferencePoint and Transform are raw double arrays whose lengths are not checked here.
        /// </summary>
        [JsonProperty("referencePoint")]
        public double[] ReferencePoint { get; set; }

        [JsonProperty("spaceTypeId")]
        public string SpaceTypeId { get; set; }

        [JsonProperty("transform")]
        public double[] Transform { get; set; }

        /// <summary>
        /// Holds tag id strings, not Tag objects.
        /// </summary>
        [JsonProperty("tagIds")]
        public List<string> TagIds { get; set; }
    }
}
