/*
 * Runs the add-in's sign-in, token refresh and data loading against the local server that
 * ServerFixture starts once for the "server" collection. AuthHelper, SyncHelper, Settings and
 * ConfigHelper hold static state, so each test signs in again first and puts back any server or
 * static change it makes. The server's /test/analytics and /test/features routes let a test read
 * what the server received and change a user's features.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Finch.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Finch.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and shares one ServerFixture
    /// among them.
    /// </summary>
    [Collection("server")]
    public class SignInTests
    {
        private readonly ServerFixture server;

        /// <summary>
        /// xUnit passes in the shared fixture.
        /// </summary>
        public SignInTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task SignInThroughTheBrowserGivesTheUserAndKeepsTheRefreshTokenProtected()
        {
            // Signing out first means the poll before the browser step finds no code.
            AuthHelper.SignoutUser();
            var loginUrl = AuthHelper.InitiateSSOLogin();
            Assert.Null(await SyncHelper.PollSSO());

            // Browse follows redirects as a browser would; login_hint, with %40 for "@", picks the
            // user.
            ServerFixture.Browse(loginUrl + "&login_hint=ada%40example.com");
            var code = await SyncHelper.PollSSO();
            Assert.False(string.IsNullOrEmpty(code));
            await AuthHelper.LogInWithSSOCode(code);

            var user = await AuthHelper.GetAuthenticatedUserAsync();
            Assert.Equal("u-ada", user.Id);
            Assert.Equal("ada@example.com", user.Email);
            Assert.Equal("ada@example.com", Settings.Default.UserEmail);
            var stored = Settings.Default.RefreshToken;
            // The stored token must decrypt as protected, not legacy, and its plaintext must not
            // appear in the stored string.
            Assert.True(TokenProtector.TryDecrypt(stored, out var refreshToken, out var legacyPlaintext));
            Assert.False(legacyPlaintext);
            Assert.False(string.IsNullOrEmpty(refreshToken));
            Assert.DoesNotContain(refreshToken, stored);

            // Events after a fresh sign-in carry the signed-in user, not the previous one.
            await server.SignInAsync("root@example.com");
            // A unique event name, so this event can be found among earlier ones.
            var marker = Guid.NewGuid().ToString();
            AnalyticsHelper.Track(marker);
            JToken tracked = null;
            // Polls up to 50 times at 100 ms, about five seconds, for the event to appear on the
            // server.
            for (var i = 0; i < 50 && tracked == null; i++)
            {
                await Task.Delay(100);
                tracked = JArray.Parse(new WebClient().DownloadString(ServerFixture.BaseUrl + "/test/analytics")).FirstOrDefault(e => (string)e["event"] == marker);
            }
            // The null-conditional makes a missing event fail the assertion rather than throw.
            Assert.Equal("u-root", (string)tracked?["userId"]);
        }

        [Fact]
        public async Task AnExpiredAccessTokenIsRefreshed()
        {
            await server.SignInAsync("ada@example.com");
            var before = await AuthHelper.GetAuthenticatedUserAsync();

            // Moves the private static expiry one second into the past, so the next call finds the
            // access token expired.
            typeof(AuthHelper).GetField("expiresAt", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, (DateTime?)DateTime.Now.AddSeconds(-1));
            var after = await AuthHelper.GetAuthenticatedUserAsync();

            Assert.Equal(before.Id, after.Id);
            // Same user with a new access token, and a later request still succeeds.
            Assert.NotEqual(before.AccessToken, after.AccessToken);
            Assert.NotNull(await SyncHelper.FetchProject("p-001"));
        }

        [Fact]
        public async Task AReusedCodeIsRefused()
        {
            var code = await server.SignInAsync("ada@example.com");
            // Signing out first keeps the existing session out of the way, so the reused code
            // alone decides the outcome; the server refuses it with invalid_grant.
            AuthHelper.SignoutUser();

            var error = await Assert.ThrowsAsync<HttpRequestException>(() => AuthHelper.LogInWithSSOCode(code));
            Assert.Contains("invalid_grant", error.Message);
        }

        [Fact]
        public async Task OrganizationsThenEveryPageOfProjectsThenAProjectWithVariantsLoad()
        {
            await server.SignInAsync("ada@example.com");

            var harbour = (await SyncHelper.GetOrganizations()).Single(o => o.Id == "org-harbour");
            Assert.Equal("admin", harbour.ViewerPermission);

            var projects = await SyncHelper.FetchProjects(harbour.Id);
            // More than 100 projects means FetchProjects must follow pages; distinct ids show no
            // page was read twice.
            Assert.True(projects.Count > 100, "the projects span more than one page of 100");
            Assert.Equal(projects.Count, projects.Select(p => p.Id).Distinct().Count());
            Assert.All(projects, p => Assert.Equal(harbour.Id, p.OwnerId));

            var project = await SyncHelper.FetchProject("p-001");
            Assert.Equal(new[] { "Scheme A", "Scheme B" }, project.Variants.Select(v => v.Name).OrderBy(n => n));
        }

        [Fact]
        public async Task TheUserRecordGivesPlanFeaturesAndOnlyASuperUserSeesEveryOrganization()
        {
            await server.SignInAsync("ada@example.com");
            // PlanFeatures changes only after GetOrganizations is called again, as the steps below
            // show.
            await SyncHelper.GetOrganizations();
            Assert.Null((await AuthHelper.GetAuthenticatedUserAsync()).PlanFeatures);
            Assert.False(AuthHelper.CanAssumeSuperUser());

            // Grants the feature on the server; finally clears it so later tests start without it.
            ServerFixture.Post("/test/features", "{\"userId\":\"u-ada\",\"features\":[\"revitGeneratePlan\"]}");
            try
            {
                await SyncHelper.GetOrganizations();
                Assert.Equal(new[] { "revitGeneratePlan" }, (await AuthHelper.GetAuthenticatedUserAsync()).PlanFeatures);
            }
            finally
            {
                ServerFixture.Post("/test/features", "{\"userId\":\"u-ada\",\"features\":[]}");
            }

            await server.SignInAsync("root@example.com");
            // This user belongs to no organization, yet may assume super-user rights; with the
            // flag set the list includes every organization. Finally resets the static flag.
            Assert.Empty(await SyncHelper.GetOrganizations());
            Assert.True(AuthHelper.CanAssumeSuperUser());
            ConfigHelper.AssumeSuperUser = true;
            try
            {
                Assert.Contains(await SyncHelper.GetOrganizations(), o => o.Id == "org-harbour" && o.ViewerPermission == "admin");
            }
            finally
            {
                ConfigHelper.AssumeSuperUser = false;
            }
        }
    }
}
