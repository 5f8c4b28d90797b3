/*
 * Holds the JSON state of a plan generation job: creation and update times, progress and status as
 * raw strings, and the parameters it was started with. It also holds progress details with a
 * result count and filter statistics.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Finch
{
    public class GeneratePlanJob
    {
        /// <summary>
        /// Timestamps are kept as strings. Nothing here parses them, so callers must convert them
        /// before comparing.
        /// </summary>
        [JsonProperty("createdAt")]
        public string CreatedAt { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Progress is a string rather than a number, so callers must parse it before doing any
        /// arithmetic.
        /// </summary>
        [JsonProperty("progress")]
        public string Progress { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        [JsonProperty("params")]
        public GeneratePlanParams Params { get; set; }

        [JsonProperty("progressDetails")]
        public ProgressDetails ProgressDetails { get; set; }

    }

    public class ProgressDetails
    {
        [JsonProperty("filterStats")]
        public FilterStats FilterStats { get; set; }

        /// <summary>
        /// Number of results recorded for the job when these details were produced.
        /// </summary>
        [JsonProperty("jobResultsCount")]
        public int JobResultsCount { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Each dictionary maps a bucket key to an int. The JSON object keys for bathrooms and bedrooms
    /// are converted to int, and a key that is not a whole number makes deserialization fail.
    /// </summary>
    public class FilterStats
    {
        [JsonProperty("bathrooms")]
        public Dictionary<int, int> Bathrooms { get; set; }

        [JsonProperty("bedrooms")]
        public Dictionary<int, int> Bedrooms { get; set; }

        [JsonProperty("continents")]
        public Dictionary<string, int> Continents { get; set; }

        [JsonProperty("tags")]
        public Dictionary<string, int> Tags { get; set; }

        [JsonProperty("programNames")]
        public Dictionary<string, int> ProgramNames { get; set; }
    }
}
