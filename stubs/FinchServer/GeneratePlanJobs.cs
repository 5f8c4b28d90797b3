// Stand-in for the design server's plan generation jobs. A job computes its results at start from
// the request (bounds, templateIds) and the plan templates the stand-in holds (seed and uploads)
// through GeneratePlanEngine; its progress advances over the next reads of the job (a third per
// read), and the results found so far are listed as it goes.
using System.Globalization;
using System.Text.Json.Nodes;

namespace FinchServer;

static class GeneratePlanJobs
{
    const int ReadsToComplete = 3;

    class Job
    {
        public JsonObject Body;
        public List<JsonObject> Results;
        public Dictionary<string, byte[]> Images = new();
        public int Reads;
    }

    static readonly Dictionary<string, Job> jobs = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/jobs", (HttpContext context, JsonObject request) => Api.WithCaller(context, caller =>
        {
            var parameters = request?["params"];
            if ((string)request?["type"] != "generateUnitPlan" || parameters?["bounds"] == null)
                return Results.BadRequest("a generateUnitPlan request with params.bounds is required");
            var templateIds = parameters["templateIds"]?.AsArray().Select(t => (string)t).ToHashSet() ?? new();
            var id = Guid.NewGuid().ToString();
            var now = DateTime.UtcNow.ToString("o");
            var job = new Job
            {
                Body = new JsonObject
                {
                    ["id"] = id, ["type"] = "generateUnitPlan", ["status"] = "processing", ["progress"] = "0",
                    ["createdAt"] = now, ["updatedAt"] = now, ["params"] = parameters.DeepClone(),
                },
                Results = new(),
            };
            lock (Store.Lock)
            {
                foreach (var template in Libraries.PlanTemplates.Where(t => templateIds.Count == 0 || templateIds.Contains((string)t["id"])))
                {
                    var fit = GeneratePlanEngine.Place(template, parameters["bounds"]);
                    if (fit == null) continue;
                    var (placed, score) = fit.Value;
                    placed.Remove("ownerId");
                    var resultId = Guid.NewGuid().ToString();
                    job.Results.Add(new JsonObject
                    {
                        ["id"] = resultId, ["jobId"] = id,
                        ["bedroomCount"] = GeneratePlanEngine.CountRooms(placed, "bedroom"),
                        ["bathroomCount"] = GeneratePlanEngine.CountRooms(placed, "bathroom"),
                        ["planTemplate"] = placed,
                        ["scores"] = new JsonObject { ["combinedScore"] = new JsonObject { ["planScore"] = score } },
                    });
                    job.Images[resultId] = GeneratePlanEngine.Image(placed);
                }
                job.Results = job.Results.OrderByDescending(Score).ToList();
                jobs[id] = job;
                return Api.Json(job.Body.DeepClone());
            }
        }));

        app.MapGet("/v1/jobs/{id}", (HttpContext context, string id) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                if (!jobs.TryGetValue(id, out var job)) return Results.NotFound();
                job.Reads = Math.Min(ReadsToComplete, job.Reads + 1);
                var done = job.Reads == ReadsToComplete;
                var found = Found(job);
                job.Body["progress"] = ((double)job.Reads / ReadsToComplete).ToString("0.##", CultureInfo.InvariantCulture);
                job.Body["status"] = done ? "completed" : "processing";
                job.Body["updatedAt"] = DateTime.UtcNow.ToString("o");
                job.Body["progressDetails"] = new JsonObject
                {
                    ["type"] = "generateUnitPlan",
                    ["status"] = (string)job.Body["status"],
                    ["jobResultsCount"] = found.Count,
                    ["filterStats"] = new JsonObject
                    {
                        ["bedrooms"] = Counts(found.Select(r => ((int)r["bedroomCount"]).ToString())),
                        ["bathrooms"] = Counts(found.Select(r => ((int)r["bathroomCount"]).ToString())),
                        ["continents"] = Counts(found.Select(r => (string)r["planTemplate"]["continent"]).Where(c => c != null)),
                        ["tags"] = Counts(found.SelectMany(Tags)),
                        ["programNames"] = Counts(found.SelectMany(Programs)),
                    },
                };
                return Api.Json(job.Body.DeepClone());
            }
        }));

        // The results found so far that pass the filter (comma lists; empty means any), best first.
        app.MapGet("/v1/jobs/{id}/results", (HttpContext context, string id, int? limit, double? score, string continents,
            string bedroomCounts, string bathroomCounts, string tags, string programs) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
            {
                if (!jobs.TryGetValue(id, out var job)) return Results.NotFound();
                var results = Found(job).Where(r =>
                    Score(r) >= (score ?? 0)
                    && Passes(continents, new[] { (string)r["planTemplate"]["continent"] })
                    && Passes(bedroomCounts, new[] { ((int)r["bedroomCount"]).ToString() })
                    && Passes(bathroomCounts, new[] { ((int)r["bathroomCount"]).ToString() })
                    && Passes(tags, Tags(r))
                    && Passes(programs, Programs(r)));
                if (limit > 0) results = results.Take(limit.Value);
                return Api.Json(new JsonArray(results.Select(r => (JsonNode)new JsonObject
                {
                    ["id"] = (string)r["id"],
                    ["bedroomCount"] = ((int)r["bedroomCount"]).ToString(),
                    ["bathroomCount"] = ((int)r["bathroomCount"]).ToString(),
                    ["combinedScore"] = Score(r).ToString(CultureInfo.InvariantCulture),
                    ["continent"] = (string)r["planTemplate"]["continent"],
                    ["tags"] = new JsonArray(Tags(r).Select(t => (JsonNode)t).ToArray()),
                }).ToArray()));
            }
        }));

        app.MapGet("/v1/jobs/{id}/results/{resultId}", (HttpContext context, string id, string resultId) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
                return jobs.TryGetValue(id, out var job) && job.Results.FirstOrDefault(r => (string)r["id"] == resultId) is { } result
                    ? Api.Json(result.DeepClone()) : Results.NotFound();
        }));

        app.MapGet("/v1/jobs/{id}/results/{resultId}/image", (HttpContext context, string id, string resultId) => Api.WithCaller(context, caller =>
        {
            lock (Store.Lock)
                return jobs.TryGetValue(id, out var job) && job.Images.TryGetValue(resultId, out var png)
                    ? Results.Bytes(png, "image/png") : Results.NotFound();
        }));
    }

    /// <summary>The share of the results the job's progress has reached.</summary>
    static List<JsonObject> Found(Job job) =>
        job.Results.Take((int)Math.Ceiling(job.Results.Count * (double)job.Reads / ReadsToComplete)).ToList();

    static double Score(JsonObject result) => (double)result["scores"]["combinedScore"]["planScore"];

    static IEnumerable<string> Tags(JsonObject result) =>
        result["planTemplate"]["tags"]?.AsArray().Select(t => (string)t) ?? [];

    static IEnumerable<string> Programs(JsonObject result) =>
        result["planTemplate"]["programs"]?.AsArray().Select(p => (string)p["displayName"]) ?? [];

    static bool Passes(string filter, IEnumerable<string> values) =>
        string.IsNullOrEmpty(filter) || filter.Split(',').Intersect(values).Any();

    static JsonObject Counts(IEnumerable<string> values) =>
        new(values.GroupBy(v => v).Select(g => KeyValuePair.Create(g.Key, (JsonNode)g.Count())));
}
