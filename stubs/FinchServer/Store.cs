// Stand-in for the design server's database: everything is held in memory, loaded from the seed
// file at start and changed by what clients send. Other route files may read Seed for keys of
// their own (unknown keys are kept as they are).
using System.Text.Json.Nodes;

namespace FinchServer;

static class Store
{
    public static readonly object Lock = new();

    /// <summary>The whole parsed seed file.</summary>
    public static JsonObject Seed { get; private set; }

    public static JsonArray Users => (JsonArray)Seed["users"];
    public static JsonArray Organizations => (JsonArray)Seed["organizations"];
    public static JsonArray Projects => (JsonArray)Seed["projects"];

    /// <summary>
    /// Billing: plan features per user id. Empty (unpaid) until a test sets them through /test/features.
    /// </summary>
    public static readonly Dictionary<string, List<string>> UserFeatures = new();

    /// <summary>What the analytics sink received, in order.</summary>
    public static readonly List<JsonNode> Analytics = new();

    public static void Load(string path)
    {
        Seed = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        foreach (var key in new[] { "users", "organizations", "projects" })
            Seed[key] ??= new JsonArray();
    }

    public static JsonObject FindUser(string id) => Find(Users, id);
    public static JsonObject FindOrganization(string id) => Find(Organizations, id);
    public static JsonObject FindProject(string id) => Find(Projects, id);

    static JsonObject Find(JsonArray list, string id) =>
        list.OfType<JsonObject>().FirstOrDefault(o => (string)o["id"] == id);

    /// <summary>The user's role in the organization ("admin", "member", ...), or null.</summary>
    public static string MemberRole(JsonObject organization, string userId) =>
        organization["members"]?.AsArray().OfType<JsonObject>()
            .FirstOrDefault(m => (string)m["userId"] == userId)?["role"]?.GetValue<string>();

    /// <summary>
    /// Whether the caller acts as a member of the organization (null when there is none): a super
    /// user always, anyone else when among its members.
    /// </summary>
    public static bool IsMember(Caller caller, JsonObject organization) =>
        caller.SuperUser || organization != null && MemberRole(organization, caller.UserId) != null;

    /// <summary>
    /// A project is seen by its owner, by the members of its owning organization, and by a super
    /// user who assumes that role.
    /// </summary>
    public static bool CanSee(Caller caller, JsonObject project)
    {
        if (caller.SuperUser) return true;
        var ownerId = (string)project["ownerId"];
        return (string)project["ownerType"] == "organization"
            ? IsMember(caller, FindOrganization(ownerId))
            : ownerId == caller.UserId;
    }

    public static JsonArray Features(string userId)
    {
        lock (Lock)
            return new JsonArray(UserFeatures.TryGetValue(userId, out var list) ? list.Select(f => (JsonNode)f).ToArray() : []);
    }
}
