/*
 * JobUpdated and JobStatus map job event and job result JSON, and keep counts and scores as
 * strings. JobStatusFilter gathers query criteria in lists and turns each list into a comma-joined
 * string, and its score into a culture-independent string. The constructor starts every list
 * empty, so the joining methods work on a new filter. A list later set to null makes its joining
 * method throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// Every field is a nullable string, so a missing key leaves null rather than failing.
    /// </summary>
    public class JobUpdated
    {
        [JsonProperty("eventType")]
        public string? EventType { get; set; }

        [JsonProperty("jobId")]
        public string? JobId { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("progress")]
        public string? Progress { get; set; }
    }

    /// <summary>
    /// Counts and scores stay strings here, and no numeric parsing is done.
    /// </summary>
    public class JobStatus
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("bathroomCount")]
        public string BathroomCount { get; set; }

        [JsonProperty("bedroomCount")]
        public string BedroomCount { get; set; }

        [JsonProperty("combinedScore")]
        public string CombinedScore { get; set; }

        [JsonProperty("complianceScore")]
        public string ComplianceScore { get; set; }

        [JsonProperty("continent")]
        public string Continent { get; set; }

        [JsonProperty("tags")]
        public string[] Tags { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes, so its property names are not mapped to camelCase keys.
    /// </summary>
    public class JobStatusFilter
    {
        public int Limit { get; set; }

        public List<string> Continents { get; set; }

        public List<int> BedroomCounts { get; set; }

        public List<int> BathroomCounts { get; set; }

        public List<string> Tags { get; set; }

        public List<string> Programs { get; set; }

        public double Score { get; set; }

        /// <summary>
        /// Starts each list empty so the joining methods can read Count at once. Limit and Score
        /// start at 0.
        /// </summary>
        public JobStatusFilter()
        {
            this.Continents = new List<string>();
            this.BedroomCounts = new List<int>();
            this.BathroomCounts = new List<int>();
            this.Tags = new List<string>();
            this.Programs = new List<string>();
        }

        /// <summary>
        /// Uses the invariant culture, so 0.5 becomes "0.5" even where the current culture would
        /// write "0,5".
        /// </summary>
        internal string ScoreAsInvariantString()
        {
            return this.Score.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins with commas and no spaces: {1, 2} gives "1,2", and an empty list gives "". Throws
        /// if BathroomCounts was set to null.
        /// </summary>
        internal string BathroomCountsToArray()
        {
            if (this.BathroomCounts.Count == 0)
            {
                return "";
            }

            return string.Join(",", this.BathroomCounts);
        }

        /// <summary>
        /// Same joining as the bathroom counts: {2, 3} gives "2,3".
        /// </summary>
        internal string BedroomCountsToArray()
        {
            if (this.BedroomCounts.Count == 0)
            {
                return "";
            }

            return string.Join(",", this.BedroomCounts);
        }

        /// <summary>
        /// Joins the strings as given, without escaping, so a value holding a comma reads back as
        /// two values. Example: {"EU", "NA"} gives "EU,NA".
        /// </summary>
        internal string ContinentsToArray()
        {
            if (this.Continents.Count == 0)
            {
                return "";
            }

            return string.Join(",", this.Continents);
        }

        /// <summary>
        /// Same comma joining, with "" for an empty list.
        /// </summary>
        internal string TagsToArray()
        {
            if (this.Tags.Count == 0)
            {
                return "";
            }

            return string.Join(",", this.Tags);
        }

        /// <summary>
        /// Same comma joining, with "" for an empty list.
        /// </summary>
        internal string ProgramsToArray()
        {
            if (this.Programs.Count == 0)
            {
                return "";
            }

            return string.Join(",", this.Programs);
        }
    }
}
