/*
 * Runs plan-generation jobs against the shared test server and checks which plan templates come
 * back. Each test signs in, builds a GeneratePlan request with bounds (and, in the first test,
 * template ids) and hands it to Complete, which starts the job, polls it and asserts that it
 * completed. The job's result list is then fetched, and each listed result is fetched in full to
 * inspect its placed template, wall guides and plan objects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finch.Geometry;
using Newtonsoft.Json;
using Xunit;

namespace Finch.Tests
{
    /// <summary>
    /// xUnit runs the tests of the collection named "server" one at a time, and each test class in
    /// it receives the ServerFixture that the collection provides.
    /// </summary>
    [Collection("server")]
    public class GeneratePlanJobTests
    {
        private readonly ServerFixture server;

        public GeneratePlanJobTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task OnlyTheTemplateThatFitsTheBoundsComesBackPlacedInThem()
        {
            await server.SignInAsync("ada@example.com");
            // 5 m x 6 m: the seeded 6 x 5 studio fits turned a quarter, the 10 x 6 two-room does not.
            var request = new GeneratePlan { OrgId = "org-harbour" };
            // The ring spans 105000 - 100000 = 5000 mm in x and 56000 - 50000 = 6000 mm in y, and
            // its last point repeats the first to close it.
            request.Params.Bounds = new Polygon
            {
                Polylines = new[] { new Polyline { points = new[]
                {
                    new double[] { 100000, 50000, 0 }, new double[] { 105000, 50000, 0 }, new double[] { 105000, 56000, 0 },
                    new double[] { 100000, 56000, 0 }, new double[] { 100000, 50000, 0 }
                } } }
            };
            request.Params.TemplateIds = new[] { "lib-studio", "lib-two-room" };

            var job = await Complete(request);
            // Exactly one result is expected, because only the studio fits these bounds.
            Assert.Equal(1, job.ProgressDetails.JobResultsCount);

            var listed = Assert.Single(await SyncHelper.FetchGeneratePlanJobResults(job.Id, new JobStatusFilter()));
            var result = await SyncHelper.FetchGeneratePlanResult(job.Id, listed.Id);

            Assert.Equal("lib-studio", result.PlanTemplate.Id);
            Assert.Equal(3, result.PlanTemplate.WallGuides.Guides.Count);
            var bed = Assert.Single(result.PlanTemplate.PlanObjects).Location;
            // The bed's location must fall inside the requested bounds, which shows that the
            // template was moved into them and not left at its own origin.
            Assert.InRange(bed[0], 100000, 105000);
            Assert.InRange(bed[1], 50000, 56000);
        }

        /// <summary>
        /// A template uploaded as the Upload Plan pane does (to the personal library) reaches the
        /// server's templates: a job for its own bounds returns it with its wall guides.
        /// </summary>
        [Fact]
        public async Task AnUploadedPlanTemplateIsGeneratedForItsBounds()
        {
            await server.SignInAsync("ada@example.com");
            var name = "Unit " + Guid.NewGuid().ToString("N");
            var json = PlanTemplateTests.Upload(name).Json;
            Assert.True(await SyncHelper.UploadPlanTemplate(json, null));

            var request = new GeneratePlan { OrgId = "org-harbour" };
            // The request's bounds are read back from the uploaded JSON with
            // GeometryBaseConverter, so the job is asked to fit exactly the template's own
            // outline.
            request.Params.Bounds = JsonConvert.DeserializeObject<PlanTemplate>(json, new GeometryBaseConverter()).Bounds;
            var job = await Complete(request);
            var results = await Task.WhenAll((await SyncHelper.FetchGeneratePlanJobResults(job.Id, new JobStatusFilter()))
                .Select(r => SyncHelper.FetchGeneratePlanResult(job.Id, r.Id)));

            // The template is matched by its unique name, because other templates may also fit
            // these bounds and come back as results.
            Assert.Equal(3, Assert.Single(results, r => r.PlanTemplate.Name == name).PlanTemplate.WallGuides.Guides.Count);
        }

        private static async Task<GeneratePlanJob> Complete(GeneratePlan request)
        {
            var job = await SyncHelper.StartGeneratePlanJob(request);
            // The job is polled at most ten times, with no delay between fetches. If it is still
            // unfinished after that, the status assertion below fails.
            for (var i = 0; i < 10 && !GeneratePlanPayload.IsFinished(job); i++)
            {
                job = await SyncHelper.FetchGeneratePlanJob(job.Id);
            }
            Assert.Equal("completed", job.Status);
            return job;
        }
    }
}
