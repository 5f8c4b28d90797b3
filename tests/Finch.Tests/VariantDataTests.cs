/*
 * Integration tests that run against the server shared through the "server" collection fixture.
 * They sign in, then read and write variant data through SyncHelper and check the typed values
 * that come back. Download turns a data path into a URL through the variant's manifest and fetches
 * it. The mass test creates its own variant and opens a websocket before uploading. It then waits
 * in ReadUntil for each action's success event before reading the outputs derived from that
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Finch.Geometry;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Finch.Tests
{
    [Collection("server")]
    public class VariantDataTests
    {
        /// <summary>
        /// Seeded variant read by the first test and by default in Download; the failing-upload
        /// test writes to it too.
        /// </summary>
        private const string VariantId = "v-001-a";
        private readonly ServerFixture server;

        public VariantDataTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Single throws when the manifest lists the path zero or several times, so a missing path
        /// fails the test here rather than at the fetch.
        /// </summary>
        private static async Task<VariantData> Download(string path, string variantId = VariantId)
        {
            var manifest = await SyncHelper.FetchManifestData(variantId);
            return await SyncHelper.FetchVariantDataFromUrl(manifest.Single(i => i.Path == path).Url);
        }

        [Fact]
        public async Task SeededStoriesAndContextComeBackTyped()
        {
            await server.SignInAsync("ada@example.com");

            var stories = Assert.IsType<List<Story>>((await Download("outputs/stories")).Value);
            Assert.Equal(new[] { "1-0", "1-1" }, stories.Select(s => s.Id));
            var polygon = Assert.IsType<Polygon>(stories[0].Polygon);
            // Points are x, y, z triples, so the second point of the first story's outline lies
            // 20000 along x.
            Assert.Equal(new double[] { 20000, 0, 0 }, polygon.Polylines[0].points[1]);
            // The z of each story's centre polygon is its elevation: 0 for the first story and
            // 3000 for the second.
            Assert.Equal(new[] { 0.0, 3000.0 }, stories.Select(s => Assert.IsType<Polygon>(s.CenterPolygon).Polylines[0].points[0][2]));
            Assert.Equal(3000, stories[1].FindStoryHeight());

            // The context holds exactly one group, named centerline, with a single polyline in it.
            var context = Assert.IsType<GeometryGroup>((await Download("inputs/context")).Value);
            var centerline = Assert.IsType<GeometryGroup>(Assert.Single(context.items));
            Assert.Equal("centerline", centerline.Name);
            Assert.IsType<Polyline>(Assert.Single(centerline.items));
        }

        /// <summary>
        /// A box mass uploaded to a new variant, then what the mass job's follow-up reads: an input
        /// group inside the mass, the building of that group, and its stories taking the heights of
        /// the mass floors.
        /// </summary>
        [Fact]
        public async Task UploadedBuildingMassIsReportedDoneAndDownloadsAgainWithItsGroup()
        {
            await server.SignInAsync("ada@example.com");
            // The bearer token is needed directly because the variant creation and the websocket
            // below go through SyncHelper.
            var token = (await AuthHelper.GetAuthenticatedUserAsync()).AccessToken;
            string variantId;
            using (var client = new System.Net.WebClient())
            {
                client.Headers["Authorization"] = "Bearer " + token;
                client.Headers["Content-Type"] = "application/json";
                // Posting a name to the project's variants creates a new, empty variant; its id is
                // read from the "id" field of the JSON reply.
                variantId = (string)JObject.Parse(client.UploadString(ServerFixture.BaseUrl + "/v1/projects/p-003/variants", "{\"name\":\"Mass\"}"))["id"];
            }
            // A box of 9000 x 7000 x 6000 mm; vertex 4x + 2y + z.
            var mesh = new Mesh
            {
                vertices = (from x in new[] { 0.0, 9000 } from y in new[] { 0.0, 7000 } from z in new[] { 0.0, 6000 } select new[] { x, y, z }).ToArray(),
                faces = new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } }
            };

            // The socket connects before the upload so that processing events for the upload's
            // action are delivered on it.
            using (var socket = new ClientWebSocket())
            {
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                await socket.ConnectAsync(new Uri("wss://localhost:" + ServerFixture.Port + "/realtime"), CancellationToken.None);

                var actionId = await SyncHelper.UploadVariantData(variantId, "inputs/building_mass",
                    new VariantData { Type = "array<mesh>", Value = new List<Mesh> { mesh } });

                Assert.False(string.IsNullOrEmpty(actionId));
                // Both the action id and the event type must match; other messages, including
                // other events for the same action, are read and skipped.
                var done = await ReadUntil(socket, m => (string)m["actionId"] == actionId && (string)m["eventType"] == "variantActionProcessingSucceeded");
                // The success event names the client instance that started the action, which must
                // be this SyncHelper's.
                Assert.Equal(SyncHelper.ClientInstanceId, (string)done["clientInstanceId"]);

                var group = Assert.Single(Assert.IsType<List<InputGroup>>((await Download("inputs/groups", variantId)).Value));
                // The group's location must lie strictly inside the 9000 x 7000 x 6000 box, at
                // least 1 mm from every face.
                Assert.InRange(group.Location[0], 1, 8999);
                Assert.InRange(group.Location[1], 1, 6999);
                Assert.InRange(group.Location[2], 1, 5999);
                var building = Assert.Single(Assert.IsType<List<Building>>((await Download("outputs/buildings", variantId)).Value));
                Assert.Equal(group.Id, building.InputGroupId);
                // Heights are keyed by story index as strings, 2500 for story 0 and 3500 for story
                // 1.
                var heightsId = await SyncHelper.UploadLevelHeight(variantId, new StoryHeightPayLoad
                {
                    BuildingId = building.Id,
                    LevelHeights = new SortedDictionary<string, double> { { "0", 2500 }, { "1", 3500 } }
                });
                // Waiting for this event ensures the stories read after the socket closes already
                // reflect the new heights.
                await ReadUntil(socket, m => (string)m["actionId"] == heightsId && (string)m["eventType"] == "variantActionProcessingSucceeded");
            }

            // The mass comes back as a list of the geometry base type, with the mesh as its only
            // item and its vertices and faces unchanged.
            var downloaded = Assert.IsType<List<GeometryBase>>((await Download("inputs/building_mass", variantId)).Value);
            var downloadedMesh = Assert.IsType<Mesh>(Assert.Single(downloaded));
            Assert.Equal(mesh.vertices, downloadedMesh.vertices);
            Assert.Equal(mesh.faces, downloadedMesh.faces);
            var stories = Assert.IsType<List<Story>>((await Download("outputs/stories", variantId)).Value);
            // Each story's offset is the sum of the heights below it: 0 and 2500, with heights
            // 2500 and 3500.
            Assert.Equal(new[] { (0.0, 2500.0), (2500, 3500) }, stories.Select(s => (s.HeightOffset, s.Height)));
        }

        /// <summary>
        /// A furniture object created and uploaded as Export Furniture does, to the organization's
        /// library, comes back among the plan-object templates of the organization's project.
        /// </summary>
        [Fact]
        public async Task AnUploadedFurnitureObjectIsAPlanObjectTemplateOfTheOrganizationsProject()
        {
            await server.SignInAsync("ada@example.com");
            var furniture = await SyncHelper.CreateFurnitureObject("Desk", "org-harbour");
            var outline = new[] { new double[] { 0, 0, 0 }, new double[] { 1600, 0, 0 }, new double[] { 1600, 800, 0 }, new double[] { 0, 800, 0 } };
            furniture.Shape2d = new List<GeometryBase> { new Polyline { points = outline } };
            furniture.Tags = new List<string> { "RevitFamily:Desk" };
            await SyncHelper.UploadFurnitureObject(furniture);

            // The template is found by id among the project's templates, and exactly one may
            // match.
            var fetched = Assert.Single(await SyncHelper.FetchPlanObjectTemplate("p-001"), t => t.Id == furniture.Id);
            Assert.Equal("Desk", fetched.Name);
            Assert.Equal(furniture.Tags, fetched.Tags);
            Assert.Equal(outline, Assert.IsType<Polyline>(Assert.Single(fetched.Shape2d)).points);
        }

        [Fact]
        public async Task ADataPathWithNoActionFails()
        {
            // ThrowsAsync requires the exception's type to be exactly Exception, not a subclass.
            var error = await Assert.ThrowsAsync<Exception>(() => SyncHelper.UploadVariantData(VariantId, "outputs/stories",
                new VariantData { Type = "array<story>", Value = new List<Story>() }));
            Assert.Equal("No Action mapped to dataPath outputs/stories", error.Message);
        }

        /// <summary>
        /// Reads whole messages, parsing each as a JSON object, and returns the first that the
        /// predicate accepts. One 20-second limit covers all reads, and reaching it cancels the
        /// pending receive, which throws.
        /// </summary>
        private static async Task<JObject> ReadUntil(ClientWebSocket socket, Func<JObject, bool> wanted)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                // Messages larger than 64 KiB arrive in several receives, which are appended until
                // EndOfMessage.
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    } while (!received.EndOfMessage);
                    var message = JObject.Parse(text.ToString());
                    if (wanted(message))
                    {
                        return message;
                    }
                }
            }
        }
    }
}
