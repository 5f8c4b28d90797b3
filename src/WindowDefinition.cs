using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// A window definition of the embedded windowDefinitions.json, keyed there by its id; sizes in mm.
    /// </summary>
    public class WindowDefinition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; }

        [JsonProperty("height")]
        public double Height { get; set; }
    }
}
