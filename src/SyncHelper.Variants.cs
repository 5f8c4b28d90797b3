/*
 * Calls the server's v1 HTTP API for variant data, variant actions, plan-object and plan-template
 * libraries, and plan generation jobs. Every request goes through SendRawAsync, which gets a fresh
 * access token, builds the message with CreateRequestMessage and sends it on the shared
 * httpClient. SendAsync adds EnsureSuccess, so most calls throw an HttpRequestException on a
 * non-success status; UploadPlanTemplate reads the status itself and returns false instead. Bodies
 * are mostly parsed through Read with the GeometryBaseConverter, and each variant action is posted
 * to the variant's actions endpoint, which answers with an action id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch
{
    /// <summary>
    /// The server client's variant data, variant actions, libraries and plan generation jobs.
    /// </summary>
    public static partial class SyncHelper
    {
        /// <summary>
        /// When set, raw responses are recorded: the manifest under "manifest", each data body
        /// under its URL.
        /// </summary>
        public static ConcurrentDictionary<string, string> DebugJsonCapture { get; set; }

        /// <summary>
        /// Built on each use, so a later change to ApiHost applies to every following call.
        /// </summary>
        private static string ApiV1 => $"https://{ApiHost}/v1";

        #region Variant data

        public static async Task<List<VariantDataInfo>> FetchManifestData(string variantId)
        {
            var json = await SendAsync(HttpMethod.Get, $"{ApiV1}/variants/{Uri.EscapeDataString(variantId)}/manifest");
            // TryAdd keeps the first manifest recorded; later fetches do not replace it.
            DebugJsonCapture?.TryAdd("manifest", json);
            return JsonConvert.DeserializeObject<List<VariantDataInfo>>(json);
        }

        public static async Task<VariantData> FetchVariantDataFromUrl(string url)
        {
            var json = await SendAsync(HttpMethod.Get, url);
            // Keyed by the URL, so a URL fetched twice keeps only its first body.
            DebugJsonCapture?.TryAdd(url, json);
            return VariantData.FromJson(json);
        }

        public static async Task<WallDefaultWidth> FetchWallDefaultWidthFromUrl(string url)
        {
            // Parsed without the GeometryBaseConverter and never recorded in DebugJsonCapture.
            return JsonConvert.DeserializeObject<WallDefaultWidth>(await SendAsync(HttpMethod.Get, url));
        }

        #endregion

        #region Variant actions (each returns the action id the realtime channel reports on)

        public static Task<string> UploadVariantData(string variantId, string dataPath, VariantData variantData)
        {
            // The action is built from the data path and the variant data, and is sent like every
            // other action.
            return PostAction(variantId, new FinchAction(dataPath, variantData));
        }

        public static Task<string> UploadLevelHeight(string variantId, StoryHeightPayLoad payload)
        {
            return PostAction(variantId, new FinchAction { Type = "updateStoryHeights", Payload = payload });
        }

        public static Task<string> RemoveStoryPlans(string variantId, RemoveStoryPlansPayload payload)
        {
            return PostAction(variantId, new FinchAction { Type = "removeStoryPlans", Payload = payload });
        }

        public static Task<string> UploadWallGuideSegments(string variantId, WallGuideSegmentPayload payload)
        {
            return PostAction(variantId, new FinchAction { Type = "addWallGuideSegments", Payload = payload });
        }

        public static Task<string> UpdatePlanTemplates(string variantId, List<PlanTemplate> planTemplates)
        {
            // The list is wrapped in an object, giving a payload of the form {"planTemplates":
            // [...]}.
            return PostAction(variantId, new FinchAction { Type = "updatePlanTemplates", Payload = new Dictionary<string, object> { { "planTemplates", planTemplates } } });
        }

        private static async Task<string> PostAction(string variantId, FinchAction action)
        {
            // Nulls are left out of the action body.
            var body = JsonConvert.SerializeObject(action, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            var json = await SendAsync(HttpMethod.Post, $"{ApiV1}/variants/{Uri.EscapeDataString(variantId)}/actions", body);
            // Casting the token to string yields null when the response has no "actionId" key.
            return (string)JObject.Parse(json)["actionId"];
        }

        #endregion

        #region Libraries

        public static async Task<List<FurnitureObject>> FetchPlanObjectTemplate(string projectId)
        {
            // Read applies the GeometryBaseConverter, so the templates' geometry is turned into
            // its concrete types.
            return Read<List<FurnitureObject>>(await SendAsync(HttpMethod.Get, $"{ApiV1}/projects/{Uri.EscapeDataString(projectId)}/plan-object-templates"));
        }

        /// <summary>
        /// Creates an empty plan-object template in the organization's library (the personal one
        /// when orgId is null) and returns it with its new id.
        /// </summary>
        public static async Task<FurnitureObject> CreateFurnitureObject(string name, string orgId)
        {
            // OrgQuery gives an empty string for a null or empty orgId, so the request goes to the
            // personal library.
            var json = await SendAsync(HttpMethod.Post, $"{ApiV1}/plan-object-templates{OrgQuery(orgId)}", JsonConvert.SerializeObject(new FurnitureObject(name)));
            return Read<FurnitureObject>(json);
        }

        public static async Task UploadFurnitureObject(FurnitureObject furnitureObject)
        {
            await SendAsync(HttpMethod.Put, $"{ApiV1}/plan-object-templates/{Uri.EscapeDataString(furnitureObject.Id)}", JsonConvert.SerializeObject(furnitureObject));
        }

        /// <summary>
        /// The display names of the organization's programs.
        /// </summary>
        public static async Task<List<string>> FetchOrgPrograms(string orgId)
        {
            var programs = Read<List<Program>>(await SendAsync(HttpMethod.Get, $"{ApiV1}/organizations/{Uri.EscapeDataString(orgId)}/programs"));
            return programs.Select(p => p.DisplayName).ToList();
        }

        /// <summary>
        /// The space types of the organization's (or, with no orgId, the personal) plan-template
        /// library, keyed by class; the first of a class wins.
        /// </summary>
        public static async Task<Dictionary<string, SpaceTypeUpload>> FetchPlanTemplateSpaceTypes(string orgId)
        {
            var spaceTypes = Read<List<SpaceTypeUpload>>(await SendAsync(HttpMethod.Get, $"{ApiV1}/plan-templates/space-types{OrgQuery(orgId)}"));
            // Types with no class are dropped; of two types classed "kitchen", only the first
            // returned is kept.
            return spaceTypes.Where(s => s.Class != null).GroupBy(s => s.Class).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>
        /// Sends a PlanTemplateUpload JSON to the organization's library (the personal one when
        /// orgId is null); false when the server refuses it.
        /// </summary>
        public static async Task<bool> UploadPlanTemplate(string planTemplateJson, string orgId)
        {
            // SendRawAsync skips EnsureSuccess here, so a refused upload returns false, while a
            // failure to send still throws.
            var response = await SendRawAsync(HttpMethod.Post, $"{ApiV1}/plan-templates{OrgQuery(orgId)}", planTemplateJson);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// The id is escaped: "a b" gives "?orgId=a%20b".
        /// </summary>
        private static string OrgQuery(string orgId) => string.IsNullOrEmpty(orgId) ? "" : $"?orgId={Uri.EscapeDataString(orgId)}";

        #endregion

        #region Plan generation jobs

        public static async Task<GeneratePlanJob> StartGeneratePlanJob(GeneratePlan generatePlan)
        {
            return Read<GeneratePlanJob>(await SendAsync(HttpMethod.Post, $"{ApiV1}/jobs", JsonConvert.SerializeObject(generatePlan)));
        }

        public static async Task<GeneratePlanJob> FetchGeneratePlanJob(string jobId)
        {
            return Read<GeneratePlanJob>(await SendAsync(HttpMethod.Get, $"{ApiV1}/jobs/{Uri.EscapeDataString(jobId)}"));
        }

        /// <summary>
        /// The job's results that pass the filter, best first.
        /// </summary>
        public static async Task<List<JobStatus>> FetchGeneratePlanJobResults(string jobId, JobStatusFilter filter)
        {
            // Score is written in invariant form so the decimal separator does not follow the
            // user's culture; continents, tags and programs are URL-escaped, and the bedroom and
            // bathroom counts are inserted as they are.
            var query = $"limit={filter.Limit}&score={filter.ScoreAsInvariantString()}" +
                        $"&continents={Uri.EscapeDataString(filter.ContinentsToArray())}" +
                        $"&bedroomCounts={filter.BedroomCountsToArray()}&bathroomCounts={filter.BathroomCountsToArray()}" +
                        $"&tags={Uri.EscapeDataString(filter.TagsToArray())}&programs={Uri.EscapeDataString(filter.ProgramsToArray())}";
            return Read<List<JobStatus>>(await SendAsync(HttpMethod.Get, $"{ApiV1}/jobs/{Uri.EscapeDataString(jobId)}/results?{query}"));
        }

        public static async Task<GeneratePlanResult> FetchGeneratePlanResult(string jobId, string resultId)
        {
            return Read<GeneratePlanResult>(await SendAsync(HttpMethod.Get, $"{ApiV1}/jobs/{Uri.EscapeDataString(jobId)}/results/{Uri.EscapeDataString(resultId)}"));
        }

        /// <summary>
        /// The result's plan image (PNG bytes).
        /// </summary>
        public static async Task<byte[]> FetchGeneratePlanResultImage(string jobId, string resultId)
        {
            var response = await SendRawAsync(HttpMethod.Get, $"{ApiV1}/jobs/{Uri.EscapeDataString(jobId)}/results/{Uri.EscapeDataString(resultId)}/image");
            // Checked before reading, so an error body is never returned as image bytes.
            await EnsureSuccess(response);
            return await response.Content.ReadAsByteArrayAsync();
        }

        #endregion

        /// <summary>
        /// Used for every response whose types may hold geometry; a plain JsonConvert call would
        /// not resolve those geometry types.
        /// </summary>
        private static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, new GeometryBaseConverter());

        private static async Task<string> SendAsync(HttpMethod method, string url, string jsonBody = null)
        {
            // Throws on any non-success status before the body is read as text.
            var response = await SendRawAsync(method, url, jsonBody);
            await EnsureSuccess(response);
            return await response.Content.ReadAsStringAsync();
        }

        private static async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string url, string jsonBody = null)
        {
            // A token is fetched for each request, so every call waits on GetAccessToken first.
            var request = CreateRequestMessage(method, url, await GetAccessToken());
            // Without a body, such as on a GET, no content or content type is attached.
            if (jsonBody != null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return await httpClient.SendAsync(request);
        }

        private static async Task EnsureSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{response.RequestMessage.Method} {response.RequestMessage.RequestUri} failed: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        }
    }
}
