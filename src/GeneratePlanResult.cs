/*
 * Holds one generated plan read from JSON: bedroom and bathroom counts, the ids of the job and of
 * this result, the plan template and its scores.
 */
namespace Finch
{
    public class GeneratePlanResult
    {
        [Newtonsoft.Json.JsonProperty("bathroomCount")]
        public int BathroomCount { get; set; }

        [Newtonsoft.Json.JsonProperty("bedroomCount")]
        public int BedroomCount { get; set; }

        [Newtonsoft.Json.JsonProperty("jobId")]
        public string JobId { get; set; }

        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("planTemplate")]
        public PlanTemplate PlanTemplate { get; set; }

        [Newtonsoft.Json.JsonProperty("scores")]
        public Scores Scores { get; set; }

    }
}
