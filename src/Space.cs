using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// A room of a story; DisplayName is filled from the project's space types on import.
    /// </summary>
    public class Space
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }

        [JsonProperty("spaceTypeId")]
        public string SpaceTypeId { get; set; }

        [JsonProperty("labelPosition")]
        public double[] LabelPosition { get; set; }

        [JsonIgnore]
        public string DisplayName { get; set; }
    }
}
