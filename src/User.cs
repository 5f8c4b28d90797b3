using System.Collections.Generic;

namespace Finch
{
    /// <summary>
    /// The signed-in user as the add-in holds it in memory. Id and Email come from the sign-in
    /// service; PlanFeatures and IsSuperUser from the user's record (AuthHelper.SetFeatures).
    /// </summary>
    public class User
    {
        public string AccessToken { get; set; }

        public string Id { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Null until the user's record is loaded, and when the user has no plan.
        /// </summary>
        public List<string> PlanFeatures { get; set; }

        public bool IsSuperUser { get; set; }
    }
}
