/*
 * Membership links a user id to an organization id with a role, all kept as strings as read from
 * JSON.
 */
using Newtonsoft.Json;

namespace Finch
{
    public class Membership
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }
    }
}
