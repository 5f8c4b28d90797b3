// Stand-in for the design server's variant data and variant actions. Each variant's data bodies
// ({ type, version, value } per path such as "outputs/stories") are held in memory, loaded from
// seed-variants.json (which also seeds the libraries) and changed by the actions clients post.
// An action is applied to the variant's data after its id is returned; its progress goes out on
// the realtime channel (variantActionProcessingStarted, then ...Succeeded or ...Failed) with the
// sender's client instance id.
using System.Text.Json.Nodes;

namespace FinchServer;

static class VariantStore
{
    /// <summary>Data bodies per variant id, then per data path.</summary>
    static readonly Dictionary<string, Dictionary<string, JsonNode>> variants = new();

    /// <summary>The variant data seed file; the libraries read their own keys of it.</summary>
    public static JsonObject Seed { get; private set; }

    /// <summary>
    /// The inputs an UploadVariantData action replaces: its data path, the payload key holding
    /// the value and the data type stored with it.
    /// </summary>
    static readonly Dictionary<string, (string path, string payloadKey, string type)> inputActions = new()
    {
        ["updateBuildingMass"] = ("inputs/building_mass", "buildingMass", "array<mesh>"),
        ["updateContext"] = ("inputs/context", "context", "context"),
        ["updateSiteBorder"] = ("inputs/site_border", "siteBorder", "site_border"),
        ["updateExternalAnalyses"] = ("inputs/external_analyses", "externalAnalyses", "external_analyses"),
        ["updateTerrain"] = ("inputs/terrain_existing", "terrain", "terrain"),
        ["updateInputGroups"] = ("inputs/groups", "groups", "array<input_group>"),
    };

    public static void Load(string path)
    {
        Seed = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        foreach (var (variantId, data) in Seed["variants"]?.AsObject() ?? new JsonObject())
            variants[variantId] = data.AsObject().ToDictionary(kv => kv.Key, kv => kv.Value.DeepClone());
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/variants/{id}/manifest", (HttpContext context, string id) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                if (!CanSee(caller, id, out var data)) return Results.NotFound();
                var baseUrl = $"https://{context.Request.Host}/v1/variants/{Uri.EscapeDataString(id)}/data/";
                return Api.Json(new JsonArray(data.Keys.OrderBy(p => p)
                    .Select(p => (JsonNode)new JsonObject { ["path"] = p, ["url"] = baseUrl + p }).ToArray()));
            }
        }));

        app.MapGet("/v1/variants/{id}/data/{**path}", (HttpContext context, string id, string path) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
                return CanSee(caller, id, out var data) && data.TryGetValue(path, out var body) ? Api.Json(body) : Results.NotFound();
        }));

        app.MapPost("/v1/variants/{id}/actions", (HttpContext context, string id, JsonObject action) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
                if (!CanSee(caller, id, out _)) return Results.NotFound();
            if (action?["type"] == null) return Results.BadRequest("type is required");
            var actionId = Guid.NewGuid().ToString();
            var clientInstanceId = SignIn.ClientInstanceId(context);
            _ = Task.Run(() => Process(id, actionId, clientInstanceId, action));
            return Api.Json(new JsonObject { ["actionId"] = actionId });
        }));
    }

    /// <summary>
    /// A variant is seen by whoever sees the project listing it.
    /// </summary>
    static bool CanSee(Caller caller, string variantId, out Dictionary<string, JsonNode> data)
    {
        var project = Store.Projects.OfType<JsonObject>().FirstOrDefault(p =>
            p["variants"]?.AsArray().Any(v => (string)v["id"] == variantId) == true);
        if (project == null || !Store.CanSee(caller, project)) { data = null; return false; }
        if (!variants.TryGetValue(variantId, out data))
            variants[variantId] = data = new Dictionary<string, JsonNode>();
        return true;
    }

    static async Task Process(string variantId, string actionId, string clientInstanceId, JsonObject action)
    {
        // The client registers for the action id once the post returns; the short pause keeps
        // the first message from arriving before it has.
        await Task.Delay(300);
        await Realtime.Broadcast(new { eventType = "variantActionProcessingStarted", variantId, actionId, clientInstanceId });
        try
        {
            lock (Store.Lock)
                Apply(variants[variantId], (string)action["type"], action["payload"]);
        }
        catch (Exception e)
        {
            await Realtime.Broadcast(new { eventType = "variantActionProcessingFailed", variantId, actionId, clientInstanceId, message = e.Message });
            return;
        }
        await Task.Delay(300);
        await Realtime.Broadcast(new { eventType = "variantActionProcessingSucceeded", variantId, actionId, clientInstanceId });
    }

    static void Apply(Dictionary<string, JsonNode> data, string type, JsonNode payload)
    {
        if (payload == null) throw new InvalidOperationException("payload is required");
        if (inputActions.TryGetValue(type, out var input))
        {
            var value = payload[input.payloadKey] ?? throw new InvalidOperationException($"payload.{input.payloadKey} is required");
            data[input.path] = Body(input.type, value.DeepClone());
            if (type == "updateBuildingMass") MassOutputs(data, value.AsArray());
            return;
        }
        switch (type)
        {
            case "updateStoryHeights":
                {
                    // The building's stories bottom to top take the heights "0", "1", ... in
                    // order; each offset is the one below plus its height.
                    var buildingId = (string)payload["buildingId"];
                    var heights = payload["levelHeights"].AsObject();
                    var stories = List(data, "outputs/stories").OfType<JsonObject>()
                        .Where(s => (string)s["buildingId"] == buildingId).OrderBy(s => (double)s["heightOffset"]).ToList();
                    if (stories.Count == 0) throw new InvalidOperationException($"no stories in building {buildingId}");
                    var offset = (double)stories[0]["heightOffset"];
                    for (int i = 0; i < stories.Count; i++)
                    {
                        stories[i]["heightOffset"] = offset;
                        if (heights[i.ToString()] is { } height) stories[i]["height"] = (double)height;
                        offset += (double)stories[i]["height"];
                    }
                    break;
                }
            case "removeStoryPlans":
                {
                    // The stories lose their plan: the plan template link, their units and what
                    // the units held, and their story walls.
                    var storyIds = payload["storyIds"].AsArray().Select(s => (string)s).ToHashSet();
                    foreach (var story in List(data, "outputs/stories").OfType<JsonObject>().Where(s => storyIds.Contains((string)s["id"])))
                        story["planTemplateId"] = null;
                    var units = List(data, "outputs/units");
                    var unitIds = units.OfType<JsonObject>().Where(u => storyIds.Contains((string)u["storyId"])).Select(u => (string)u["id"]).ToHashSet();
                    foreach (var path in data.Keys.Where(p => p.StartsWith("outputs/")))
                    {
                        var list = data[path]["value"] as JsonArray;
                        foreach (var item in list?.OfType<JsonObject>().Where(i => unitIds.Contains((string)i["id"]) || unitIds.Contains((string)i["unitId"])
                            || (string)i["scope"] == "story" && storyIds.Contains((string)i["storyId"])).ToList() ?? new())
                            list.Remove(item);
                    }
                    break;
                }
            case "addWallGuideSegments":
                {
                    // Each segment becomes a story wall of each given story.
                    var walls = List(data, "outputs/wall_segments", "array<wall_segment>");
                    foreach (var storyId in payload["storyIds"].AsArray().Select(s => (string)s))
                        foreach (var segment in payload["wallGuideSegments"].AsArray())
                            walls.Add(new JsonObject
                            {
                                ["type"] = "wall",
                                ["scope"] = "story",
                                ["storyId"] = storyId,
                                ["segment"] = new JsonObject { ["points"] = new JsonArray(segment["lineSegment"]["start"].DeepClone(), segment["lineSegment"]["end"].DeepClone()) },
                                ["geometry"] = segment["geometry"].DeepClone(),
                            });
                    break;
                }
            case "updatePlanTemplates":
                {
                    // Templates replace those of the same id; new ids are added.
                    var templates = List(data, "inputs/plan_templates", "array<plan_template>");
                    foreach (var template in payload["planTemplates"].AsArray())
                    {
                        var old = templates.FirstOrDefault(t => (string)t["id"] == (string)template["id"]);
                        if (old != null) templates[templates.IndexOf(old)] = template.DeepClone();
                        else templates.Add(template.DeepClone());
                    }
                    break;
                }
            default:
                throw new InvalidOperationException($"unknown action type {type}");
        }
    }

    /// <summary>
    /// What the server computes from the uploaded masses: per mesh an input group at a point inside
    /// it, a building of that group and stories of about 3000 mm that fill the mesh's height.
    /// </summary>
    static void MassOutputs(Dictionary<string, JsonNode> data, JsonArray meshes)
    {
        JsonArray groups = new(), buildings = new(), stories = new();
        for (int m = 0; m < meshes.Count; m++)
        {
            var v = meshes[m]["vertices"].AsArray().Select(p => p.AsArray().Select(c => (double)c).ToArray()).ToArray();
            var faces = meshes[m]["faces"].AsArray().Select(f => f.AsArray().Select(i => (int)i).ToArray());
            string groupId = $"g{m + 1}", buildingId = $"{m + 1}";
            groups.Add(new JsonObject { ["id"] = groupId, ["location"] = new JsonArray(PointInside(v, faces).Select(c => (JsonNode)c).ToArray()), ["direction"] = new JsonArray(1, 0, 0) });
            buildings.Add(new JsonObject { ["id"] = buildingId, ["name"] = $"Building {m + 1}", ["inputGroupId"] = groupId });
            double bottom = v.Min(p => p[2]), height = v.Max(p => p[2]) - bottom;
            int count = Math.Max(1, (int)Math.Round(height / 3000));
            for (int k = 0; k < count; k++)
                stories.Add(new JsonObject { ["id"] = $"{buildingId}-{k}", ["buildingId"] = buildingId, ["heightOffset"] = bottom + k * height / count, ["height"] = height / count });
        }
        var groupsInput = inputActions["updateInputGroups"];
        data[groupsInput.path] = Body(groupsInput.type, groups);
        data["outputs/buildings"] = Body("array<building>", buildings);
        data["outputs/stories"] = Body("array<story>", stories);
    }

    /// <summary>
    /// A point inside a closed mesh: a line along x through the middle of one of its triangles
    /// enters the mesh at its first crossing and leaves it at the second; halfway between.
    /// </summary>
    static double[] PointInside(double[][] v, IEnumerable<int[]> faces)
    {
        var triangles = faces.SelectMany(f => Enumerable.Range(1, f.Length - 2).Select(i => new[] { v[f[0]], v[f[i]], v[f[i + 1]] }))
            .Where(t => Area(t) != 0).ToList();
        double[] mid = { 0, triangles[0].Average(p => p[1]), triangles[0].Average(p => p[2]) };
        var xs = new SortedSet<double>();
        foreach (var t in triangles)
        {
            double b = Area(new[] { t[0], mid, t[2] }) / Area(t), c = Area(new[] { t[0], t[1], mid }) / Area(t);
            if (b >= -1e-9 && c >= -1e-9 && b + c <= 1 + 1e-9)
                xs.Add(Math.Round(t[0][0] + b * (t[1][0] - t[0][0]) + c * (t[2][0] - t[0][0]), 6));
        }
        return new[] { (xs.Min + xs.ElementAt(1)) / 2, mid[1], mid[2] };
    }

    /// <summary>Twice the signed area of a triangle seen along x.</summary>
    static double Area(double[][] t) => (t[1][1] - t[0][1]) * (t[2][2] - t[0][2]) - (t[2][1] - t[0][1]) * (t[1][2] - t[0][2]);

    /// <summary>
    /// The list value at a path; created empty with the given type when missing (without a
    /// type, a missing path is an empty list that is not stored).
    /// </summary>
    static JsonArray List(Dictionary<string, JsonNode> data, string path, string type = null)
    {
        if (data.TryGetValue(path, out var body) && body["value"] is JsonArray list) return list;
        list = new JsonArray();
        if (type != null) data[path] = Body(type, list);
        return list;
    }

    /// <summary>A data body: the value with its data type, at version "1".</summary>
    static JsonObject Body(string type, JsonNode value) => new() { ["type"] = type, ["version"] = "1", ["value"] = value };
}
