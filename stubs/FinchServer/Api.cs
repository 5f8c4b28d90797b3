// Stand-in for the design server's API: the sign-in callback and the poll that hands the code to
// the add-in, the user record, organizations, paginated projects, a project with its variants,
// the latest plug-in version, the analytics sink, and test-only routes (billing features).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace FinchServer;

static class Api
{
    /// <summary>Codes that came back to the callback, by the state of their login.</summary>
    static readonly ConcurrentDictionary<string, string> codesByState = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/auth/callback", (string code, string state) =>
        {
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state))
                return Results.BadRequest("code and state are required");
            codesByState[state] = code;
            return Results.Content("<html><body>Signed in. You can close this window and return to Revit.</body></html>", "text/html");
        });

        // The add-in polls with the state of its login; the code is handed out once.
        app.MapGet("/v1/auth/poll", (string state) =>
            Json(new JsonObject { ["code"] = state != null && codesByState.TryRemove(state, out var code) ? code : null }));

        app.MapGet("/v1/users/me", (HttpContext context) => WithCaller(context, caller =>
        {
            var features = Store.Features(caller.UserId);
            var memberships = new JsonArray(Store.Organizations.OfType<JsonObject>()
                .Select(o => (org: o, role: Store.MemberRole(o, caller.UserId)))
                .Where(m => m.role != null)
                .Select(m => (JsonNode)new JsonObject
                {
                    ["organizationId"] = (string)m.org["id"],
                    ["userId"] = caller.UserId,
                    ["role"] = m.role,
                }).ToArray());
            return Json(new JsonObject
            {
                ["id"] = caller.UserId,
                ["email"] = (string)caller.User["email"],
                ["role"] = (string)caller.User["role"],
                ["memberships"] = memberships,
                // No plan unless billing (a test) gave the user features.
                ["subscription"] = features.Count == 0 ? null : new JsonObject { ["plan"] = new JsonObject { ["features"] = features } },
            });
        }));

        app.MapGet("/v1/organizations", (HttpContext context) => WithCaller(context, caller =>
        {
            lock (Store.Lock)
                return Json(new JsonArray(Store.Organizations.OfType<JsonObject>()
                    .Select(o => (org: o, role: caller.SuperUser ? "admin" : Store.MemberRole(o, caller.UserId)))
                    .Where(m => m.role != null)
                    .Select(m => (JsonNode)new JsonObject
                    {
                        ["id"] = (string)m.org["id"],
                        ["name"] = (string)m.org["name"],
                        ["viewerPermission"] = m.role,
                    }).ToArray()));
        }));

        // All projects the caller sees (their own and their organizations'), one page at a time.
        app.MapGet("/v1/projects", (HttpContext context, int? limit, int? offset) => WithCaller(context, caller =>
            Page(p => Store.CanSee(caller, p), limit, offset)));

        app.MapGet("/v1/organizations/{orgId}/projects", (HttpContext context, string orgId, int? limit, int? offset) => WithCaller(context, caller =>
        {
            var org = Store.FindOrganization(orgId);
            if (org == null || !Store.IsMember(caller, org))
                return Results.NotFound();
            return Page(p => (string)p["ownerType"] == "organization" && (string)p["ownerId"] == orgId, limit, offset);
        }));

        app.MapGet("/v1/projects/{id}", (HttpContext context, string id) => WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                var project = Store.FindProject(id);
                return project != null && Store.CanSee(caller, project) ? Json(project.DeepClone()) : Results.NotFound();
            }
        }));

        // A variant added to a project (as the web app does): the project changes.
        app.MapPost("/v1/projects/{id}/variants", async (HttpContext context, string id, JsonObject body) => await WithCaller(context, async caller =>
        {
            JsonObject variant;
            lock (Store.Lock)
            {
                var project = Store.FindProject(id);
                if (project == null || !Store.CanSee(caller, project)) return Results.NotFound();
                variant = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = (string)body?["name"] ?? "Variant", ["archived"] = false };
                ((JsonArray)(project["variants"] ??= new JsonArray())).Add(variant);
                variant = (JsonObject)variant.DeepClone();
            }
            await Realtime.ResourceChanged("project", id);
            return Json(variant);
        }));

        app.MapGet("/v1/plugin/version", (string version) =>
        {
            var latest = (string)Store.Seed["latestVersion"];
            var minimum = (string)Store.Seed["minimumVersion"];
            var force = Version.TryParse(version, out var current) && Version.TryParse(minimum, out var min) && current < min;
            return Json(new JsonObject
            {
                ["latestVersion"] = latest,
                ["forceUpdate"] = force,
                ["featureFlags"] = Store.Seed["featureFlags"]?.DeepClone() ?? new JsonObject(),
            });
        });

        // The analytics sink: records each track/identify call as received.
        app.MapPost("/v1/analytics/{kind}", (string kind, JsonObject body) =>
        {
            if (kind != "track" && kind != "identify" || body == null) return Results.BadRequest();
            body["kind"] = kind;
            body["receivedAt"] = DateTime.UtcNow;
            lock (Store.Lock) Store.Analytics.Add(body);
            return Results.Ok();
        });

        // Test-only: what the analytics sink holds, and billing features.
        app.MapGet("/test/analytics", () => { lock (Store.Lock) return Json(new JsonArray(Store.Analytics.Select(a => a.DeepClone()).ToArray())); });

        // { "userId": "...", "features": [...] }
        app.MapPost("/test/features", (JsonObject body) =>
        {
            var features = body?["features"]?.AsArray().Select(f => (string)f).ToList() ?? new List<string>();
            if ((string)body?["userId"] is not { } userId) return Results.BadRequest("userId is required");
            lock (Store.Lock) Store.UserFeatures[userId] = features;
            return Results.Ok();
        });
    }

    /// <summary>
    /// Runs the handler for a signed-in caller: 401 without a valid token, 403 when the caller
    /// asks for super-user mode without the role.
    /// </summary>
    public static IResult WithCaller(HttpContext context, Func<Caller, IResult> handler) =>
        Refusal(context, out var caller) ?? handler(caller);

    public static async Task<IResult> WithCaller(HttpContext context, Func<Caller, Task<IResult>> handler) =>
        Refusal(context, out var caller) ?? await handler(caller);

    static IResult Refusal(HttpContext context, out Caller caller)
    {
        caller = SignIn.GetCaller(context);
        if (caller == null) return Results.Unauthorized();
        if (caller.AsksSuperUser && !caller.SuperUser)
            return Results.StatusCode(403);
        return null;
    }

    public static IResult Json(JsonNode node) => Results.Text(node?.ToJsonString() ?? "null", "application/json");

    /// <summary>The projects that pass the filter, ordered by id, sliced by limit and offset.</summary>
    static IResult Page(Func<JsonObject, bool> filter, int? limit, int? offset)
    {
        lock (Store.Lock)
            return Json(new JsonArray(Store.Projects.OfType<JsonObject>().Where(filter)
                .OrderBy(p => (string)p["id"], StringComparer.Ordinal)
                .Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 100, 1, 1000))
                .Select(p => p.DeepClone()).ToArray()));
    }
}
