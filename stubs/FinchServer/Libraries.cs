// Stand-in for the design server's libraries: plan-object (furniture) templates, organization
// programs, space types and plan templates. Each item is owned by an organization or a user
// (ownerId; "public" for the seed's shared plan templates). Seeded from seed-variants.json,
// then added to and changed by what clients upload.
using System.Text.Json.Nodes;

namespace FinchServer;

static class Libraries
{
    public static readonly List<JsonObject> PlanTemplates = new();
    static readonly List<JsonObject> planObjectTemplates = new();

    public static void Map(WebApplication app)
    {
        var seed = VariantStore.Seed;
        PlanTemplates.AddRange(seed["planTemplates"]?.AsArray().Select(t => (JsonObject)t.DeepClone()) ?? []);
        planObjectTemplates.AddRange(seed["planObjectTemplates"]?.AsArray().Select(t => (JsonObject)t.DeepClone()) ?? []);

        // A project's plan-object templates: those of its owner (organization or user).
        app.MapGet("/v1/projects/{id}/plan-object-templates", (HttpContext context, string id) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                var project = Store.FindProject(id);
                if (project == null || !Store.CanSee(caller, project)) return Results.NotFound();
                return Api.Json(new JsonArray(planObjectTemplates.Where(t => (string)t["ownerId"] == (string)project["ownerId"])
                    .Select(t => t.DeepClone()).ToArray()));
            }
        }));

        app.MapPost("/v1/plan-object-templates", (HttpContext context, string orgId, JsonObject body) => Api.WithCaller(context, caller =>
        {
            if (body == null || string.IsNullOrEmpty((string)body["name"])) return Results.BadRequest("name is required");
            lock (Store.Lock)
            {
                if (!CanWrite(caller, orgId)) return Results.StatusCode(403);
                return Api.Json(Add(planObjectTemplates, body, orgId ?? caller.UserId).DeepClone());
            }
        }));

        app.MapPut("/v1/plan-object-templates/{id}", (HttpContext context, string id, JsonObject body) => Api.WithCaller(context, caller =>
        {
            if (body == null) return Results.BadRequest();
            lock (Store.Lock)
            {
                var index = planObjectTemplates.FindIndex(t => (string)t["id"] == id);
                if (index < 0 || !CanWrite(caller, (string)planObjectTemplates[index]["ownerId"])) return Results.NotFound();
                var updated = (JsonObject)body.DeepClone();
                updated["id"] = id;
                updated["ownerId"] = planObjectTemplates[index]["ownerId"].DeepClone();
                planObjectTemplates[index] = updated;
                return Api.Json(updated.DeepClone());
            }
        }));

        // The organization's programs: its seeded ones and those of the plan templates it owns.
        app.MapGet("/v1/organizations/{orgId}/programs", (HttpContext context, string orgId) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                if (!CanWrite(caller, orgId)) return Results.NotFound();
                var programs = (seed["programs"]?[orgId]?.AsArray() ?? [])
                    .Concat(PlanTemplates.Where(t => (string)t["ownerId"] == orgId).SelectMany(t => t["programs"]?.AsArray() ?? []));
                return Api.Json(Distinct(programs));
            }
        }));

        // Space types of a library (the organization's, or the caller's own): the seeded ones and
        // those of the plan templates in it.
        app.MapGet("/v1/plan-templates/space-types", (HttpContext context, string orgId) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                if (!CanWrite(caller, orgId)) return Results.NotFound();
                var owner = orgId ?? caller.UserId;
                var spaceTypes = (seed["spaceTypes"]?.AsArray() ?? [])
                    .Concat(PlanTemplates.Where(t => (string)t["ownerId"] == owner).SelectMany(t => t["spaceTypes"]?.AsArray() ?? []));
                return Api.Json(Distinct(spaceTypes));
            }
        }));

        // A plan template (the PlanTemplateUpload JSON) added to a library.
        app.MapPost("/v1/plan-templates", (HttpContext context, string orgId, JsonObject body) => Api.WithCaller(context, caller =>
        {
            if (body?["bounds"]?["polylines"] is not JsonArray || string.IsNullOrEmpty((string)body["name"]))
                return Results.BadRequest("name and bounds are required");
            lock (Store.Lock)
            {
                if (!CanWrite(caller, orgId)) return Results.StatusCode(403);
                return Api.Json(new JsonObject { ["id"] = (string)Add(PlanTemplates, body, orgId ?? caller.UserId)["id"] });
            }
        }));
    }

    /// <summary>
    /// A caller uses an organization's library when a member of it, and always their own.
    /// </summary>
    static bool CanWrite(Caller caller, string ownerId) =>
        ownerId == null || ownerId == caller.UserId || Store.IsMember(caller, Store.FindOrganization(ownerId));

    /// <summary>A copy of the body added to the library under a new id and the given owner.</summary>
    static JsonObject Add(List<JsonObject> library, JsonObject body, string ownerId)
    {
        var created = (JsonObject)body.DeepClone();
        created["id"] = Guid.NewGuid().ToString();
        created["ownerId"] = ownerId;
        library.Add(created);
        return created;
    }

    static JsonArray Distinct(IEnumerable<JsonNode> items) =>
        new(items.GroupBy(i => (string)i["id"]).Select(g => g.First().DeepClone()).ToArray());
}
