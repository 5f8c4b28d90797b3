/*
 * Wraps one plan score as a double, 0 when the key is absent.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class Scoring
    {
        [JsonProperty("planScore")]
        public double PlanScore { get; set; }
    }
}
