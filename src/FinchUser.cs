/*
 * Mirrors a user record from JSON: email, id, role, optional memberships and an optional
 * subscription, which may in turn hold an optional plan with a list of feature strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{
    public class FinchUser
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("memberships")]
        public List<Membership>? Memberships { get; set; }
        [JsonProperty("role")]
        public string Role { get; set; }
        /// <summary>
        /// Defaults to null, so code reading plan features must check Subscription, Plan and
        /// Features in turn, as any of them may be null.
        /// </summary>
        [JsonProperty("subscription")]
        public Subscription? Subscription { get; set; } = null;
    }

    public class Subscription
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("plan")]
        public Plan? Plan { get; set; } = null;
    }

    public class Plan
    {
        [JsonProperty("features")]
        public List<string>? Features { get; set; } = null;
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
