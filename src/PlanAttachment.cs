/*
 * Maps a JSON object that names a plan template to an id and a numeric transform array.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class PlanAttachment
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("planTemplateId")]
        public string PlanTemplateId { get; set; }

        [JsonProperty("transform")]
        public double[] Transform { get; set; }
    }
}
