using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// The client of the design server and its sign-in service: sign-in, the user's record,
    /// organizations, projects and the plug-in version. Requests to the API host carry the
    /// signed-in user's access token, this client's instance id and, in super-user mode, the
    /// super-user flag. Free of WPF.
    /// </summary>
    public static partial class SyncHelper
    {
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Identifies this running add-in. The server echoes it in the realtime messages about the
        /// actions this client sent.
        /// </summary>
        public static readonly string ClientInstanceId = Guid.NewGuid().ToString();

        private static string ApiHost => ConfigHelper.GetSetting("ApiBaseUrl");
        private static string AuthHost => ConfigHelper.GetSetting("AuthBaseUrl");

        /// <summary>
        /// The token, the instance id and the super-user flag are attached only when the URL is the
        /// API host itself (UrlSecurity.IsOwnApiHost); any other URL gets a bare request.
        /// </summary>
        public static HttpRequestMessage CreateRequestMessage(HttpMethod method, string url, string accessToken)
        {
            var request = new HttpRequestMessage(method, url);
            if (UrlSecurity.IsOwnApiHost(request.RequestUri))
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                request.Headers.Add("X-Client-Instance-Id", ClientInstanceId);
                if (ConfigHelper.AssumeSuperUser)
                {
                    request.Headers.Add("X-Assume-Super-User", "true");
                }
            }
            return request;
        }

        /// <summary>
        /// Null when no user is signed in (or the session could not be refreshed).
        /// </summary>
        private static async Task<string> GetAccessToken()
        {
            return (await AuthHelper.GetAuthenticatedUserAsync())?.AccessToken;
        }

        #region Sign-in

        /// <summary>
        /// The code the sign-in service sent back to the API's callback for the current login
        /// (AuthHelper.SSOState); null until the browser has come back. The server hands a code out
        /// once.
        /// </summary>
        public static async Task<string> PollSSO()
        {
            var state = AuthHelper.SSOState;
            if (state == null)
            {
                return null;
            }
            var url = $"https://{ApiHost}/v1/auth/poll?state={Uri.EscapeDataString(state)}";
            var code = await ReadJson<SSOCode>(await httpClient.SendAsync(CreateRequestMessage(HttpMethod.Get, url, null)));
            return code?.Code;
        }

        /// <summary>
        /// Exchanges the code of the current login for tokens, proving the login with its PKCE
        /// verifier. Throws when the service refuses the code (wrong, reused or expired).
        /// </summary>
        internal static Task<CognitoAccessToken> ExchangeSSOCode(string code)
        {
            return RequestToken(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "client_id", ConfigHelper.GetSetting("AuthClientId") },
                { "code", code },
                { "redirect_uri", HttpUtility.UrlDecode(AuthHelper.SSOCallBackUrl) },
                { "code_verifier", AuthHelper.SSOCodeVerifier },
            });
        }

        /// <summary>
        /// A new access token for the refresh token; the response carries no new refresh token.
        /// </summary>
        internal static Task<CognitoAccessToken> RefreshAccessToken(string refreshToken)
        {
            return RequestToken(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "client_id", ConfigHelper.GetSetting("AuthClientId") },
                { "refresh_token", refreshToken },
            });
        }

        private static async Task<CognitoAccessToken> RequestToken(Dictionary<string, string> form)
        {
            using (var content = new FormUrlEncodedContent(form))
            {
                return await ReadJson<CognitoAccessToken>(await httpClient.PostAsync($"https://{AuthHost}/oauth2/token", content));
            }
        }

        /// <summary>
        /// Asks the sign-in service that issued the token (not the API host, so the token is
        /// attached here rather than by CreateRequestMessage).
        /// </summary>
        internal static async Task<Oauth2UserInfo> GetOauth2UserInfo(string accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"https://{AuthHost}/oauth2/userInfo");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return await ReadJson<Oauth2UserInfo>(await httpClient.SendAsync(request));
        }

        /// <summary>
        /// Each environment has its own user pool, so a session does not carry over a switch of
        /// environment: the saved session ends here and the user signs in again.
        /// </summary>
        public static Task CheckUserPool()
        {
            AuthHelper.SignoutUser();
            return Task.CompletedTask;
        }

        #endregion

        #region Account and projects

        /// <summary>
        /// The organizations of the signed-in user (every organization in super-user mode), or null
        /// when they cannot be loaded. The user's own record is fetched first and handed to
        /// AuthHelper.SetFeatures, so plan features and the super-user role are known when the
        /// window reads them after this load.
        /// </summary>
        public static async Task<List<Organization>> GetOrganizations()
        {
            try
            {
                var accessToken = await GetAccessToken();
                AuthHelper.SetFeatures(await GetJson<FinchUser>($"https://{ApiHost}/v1/users/me", accessToken));
                return await GetJson<List<Organization>>($"https://{ApiHost}/v1/organizations", accessToken);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Every project of the organization, page by page; with no organization, every project
        /// the user sees (their own and their organizations'). Throws when a page fails.
        /// </summary>
        public static async Task<List<Project>> FetchProjects(string organizationId)
        {
            var url = string.IsNullOrEmpty(organizationId)
                ? $"https://{ApiHost}/v1/projects"
                : $"https://{ApiHost}/v1/organizations/{Uri.EscapeDataString(organizationId)}/projects";
            return await new PaginatedJsonFetcher(httpClient, url).FetchAllJsonAsync<Project>(await GetAccessToken());
        }

        /// <summary>
        /// The project with its variants; null when the server does not give it (unknown, or not
        /// visible to this user).
        /// </summary>
        public static async Task<Project> FetchProject(string projectId)
        {
            var url = $"https://{ApiHost}/v1/projects/{Uri.EscapeDataString(projectId)}";
            var response = await httpClient.SendAsync(CreateRequestMessage(HttpMethod.Get, url, await GetAccessToken()));
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await ReadJson<Project>(response);
        }

        /// <summary>
        /// The latest plug-in version, whether this version must update (forceUpdate) and the
        /// server's feature flags. Needs no sign-in.
        /// </summary>
        public static async Task<CheckVersion> GetLatestVersion()
        {
            var url = $"https://{ApiHost}/v1/plugin/version?version={Uri.EscapeDataString(ConfigHelper.GetPluginVersion())}";
            return await ReadJson<CheckVersion>(await httpClient.SendAsync(CreateRequestMessage(HttpMethod.Get, url, null)));
        }

        #endregion

        private static async Task<T> GetJson<T>(string url, string accessToken)
        {
            return await ReadJson<T>(await httpClient.SendAsync(CreateRequestMessage(HttpMethod.Get, url, accessToken)));
        }

        private static async Task<T> ReadJson<T>(HttpResponseMessage response)
        {
            await EnsureSuccess(response);
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
