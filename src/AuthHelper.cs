using Finch.Properties;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Finch
{
    /// <summary>
    /// Process-wide sign-in state. The access token and its expiry live only in memory, while the
    /// encrypted refresh token and user id persist in Settings so a session can be resumed after
    /// restart.
    /// </summary>
    public static class AuthHelper
    {
        private static string accessToken = null;
        private static DateTime? expiresAt = null;
        private static User user = null;

        private static SSOConnect ssoConnect = null;

        /// <summary>
        /// Returns an empty string, never null, when no user or email is known, so callers can use
        /// string methods on it directly.
        /// </summary>
        public static string LoggedInUser
        {
            get
            {
                if (user != null && user.Email != null)
                {
                    return user.Email;
                }
                return "";
            }
        }

        /// <summary>
        /// True when the logged-in user's email ends with "@fendavan.com".
        /// </summary>
        public static bool IsFinchEmployee => LoggedInUser.EndsWith("@fendavan.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true when the logged-in user may assume super-user mode
        /// (backend role == "superuser"). Returns false on anonymous or non-superuser accounts.
        /// </summary>
        public static bool CanAssumeSuperUser() => user != null && user.IsSuperUser;

        public static bool UserLoggedIn => user != null;

        // Accessor for the current authenticated user's id.
        // Callers are responsible for handling null (anonymous session).
        public static string UserId => user?.Id;

        /// <summary>
        /// Both are null until InitiateSSOLogin has run once; each call to it replaces them with a
        /// fresh pair.
        /// </summary>
        public static string SSOState => ssoConnect?.State;
        public static string SSOCodeVerifier => ssoConnect?.CodeVerifier;

        /// <summary>
        /// The callback URL is percent-encoded here because it is embedded as a query value in the
        /// login URL.
        /// </summary>
        internal static string SSOCallBackUrl => HttpUtility.UrlEncode($"https://{ConfigHelper.GetSetting("ApiBaseUrl")}/v1/auth/callback");

        #region User

        /// <summary>
        /// Uses the cached user while the token is unexpired; otherwise refreshes and refetches.
        /// Any exception clears the user and returns null, so callers must treat null as signed
        /// out.
        /// </summary>
        public static async Task<User> GetAuthenticatedUserAsync(IFinchDebug debug = null!)
        {
            try
            {
                // expiresAt is set five minutes early, so this refreshes before the server-side
                // expiry is reached.
                if (accessToken != null && expiresAt.HasValue && DateTime.Now.CompareTo(expiresAt) < 0 && user != null)
                {
                    LogHelper.SetSentryUserScope(user?.Email);
                }
                else
                {
                    // If no refresh token is stored, accessToken stays as it was; a still-set but
                    // expired token then refetches the user with the old token.
                    await RefreshAccessTokenAsync(debug);

                    if (accessToken != null)
                    {
                        var previous = user;
                        user = await FetchUser(accessToken);

                        // Retain cached features if same user (avoids unnecessary re-fetch)
                        if (previous is not null && previous.Id == user.Id)
                        {
                            // FetchUser only fills id and email, so features and role from
                            // SetFeatures would be lost without copying them across for the same
                            // user id.
                            user.PlanFeatures = previous.PlanFeatures;
                            user.IsSuperUser = previous.IsSuperUser;
                        }

                        AnalyticsHelper.Identify(user);
                    }
                }

                LogHelper.SetSentryUserScope(user?.Email);
            }
            catch (Exception e)
            {
                debug?.Debug("GetAuthenticatedUserAsync: " + e.Message);
                user = null;
            }
            return user!;
        }

        /// <summary>
        /// expiresIn is in seconds. With 3600 the cached token is treated as expired after 3300
        /// seconds; values under 300 give an expiry already in the past, forcing a refresh on every
        /// call.
        /// </summary>
        private static void SaveAccessToken(string accessToken, int expiresIn)
        {
            AuthHelper.accessToken = accessToken;
            expiresAt = DateTime.Now.AddSeconds(expiresIn - 300); // 5 minute buffer
        }

        private static void SaveRefreshToken(string refreshToken, string userId)
        {
            // The refresh token is never written in plain text; TryDecrypt reverses this on
            // refresh.
            Settings.Default.RefreshToken = TokenProtector.Encrypt(refreshToken);
            Settings.Default.UserId = userId;
            Settings.Default.Save();
        }

        // Delete our local tokens
        public static void SignoutUser()
        {
            Settings.Default.RefreshToken = "";
            Settings.Default.UserId = "";
            Settings.Default.UserEmail = "";
            Settings.Default.Save();
            accessToken = null!;

            // Closing the socket runs in the background so sign-out does not wait on it;
            // exceptions from that task are not observed.
            _ = System.Threading.Tasks.Task.Run(() => WebSocketHelper.CloseWebSocket());

            user = null!;
        }
  
        /// <summary>
        /// Returns silently when there is no stored refresh token; a failed refresh signs the user
        /// out completely, clearing persisted settings too.
        /// </summary>
        private static async Task RefreshAccessTokenAsync(IFinchDebug debug = null!)
        {
            var refreshToken = Settings.Default.RefreshToken;
            var userId = Settings.Default.UserId;
            if (string.IsNullOrEmpty(refreshToken))
            {
                return;
            }

            if (!TokenProtector.TryDecrypt(refreshToken, out var plaintext, out var needsMigration))
            {
                // Stored token is in an unknown format or can no longer be decrypted.
                // Drop it and force re-auth.
                accessToken = null!;
                user = null!;
                debug?.Debug("RefreshAccessTokenAsync: stored refresh token could not be decrypted.");
                return;
            }

            // Migration runs before the network call so the stored form is upgraded even if the
            // refresh itself then fails.
            if (needsMigration)
            {
                // One-time upgrade from legacy storage to protected storage.
                // Best effort — if the write fails, we'll retry on the next refresh.
                try { SaveRefreshToken(plaintext, userId); }
                catch (Exception e) { debug?.Debug("RefreshAccessTokenAsync: refresh token migration failed: " + e.Message); }
            }

            try
            {
                var token = await SyncHelper.RefreshAccessToken(plaintext);
                SaveAccessToken(token.AccessToken, token.ExpiresIn);
            }
            catch (Exception e)
            {
                debug?.Debug("RefreshAccessTokenAsync: " + e.Message);
                SignoutUser();
            }
        }

        /// <summary>
        /// A feature is granted if either the user's plan or the organisation selected in the
        /// window lists it; a null feature list counts as not granted.
        /// </summary>
        private static bool HasAccess(string feature)
        {
            // Check user's direct plan features
            var fromUser = user?.PlanFeatures?.Contains(feature) == true;

            // Also check the selected organization's plan features
            var fromOrg = false;
            try
            {
                // Reading the combo box off the UI thread throws InvalidOperationException, which
                // is caught below so only user features apply.
                if (FinchWindow.Instance is not null)
                {
                    var selectedOrg = FinchWindow.Instance.CbOrganization?.SelectedItem as Organization;
                    if (selectedOrg?.Features is not null)
                    {
                        fromOrg = selectedOrg.Features.Contains(feature);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException: called from non-UI thread — fall back to user features only
                LogHelper.Debug("HasAccess: Unable to check organization features (not on UI thread)");
            }

            return fromUser || fromOrg;
        }

        public static bool HasUploadPlanObjectAccess() => HasAccess("uploadPlanObject");
        public static bool HasGeneratePlanAccess() => HasAccess("revitGeneratePlan");

        public static bool HasExportOptionsAccess() => HasAccess("revitExportOptions");

        /// <summary>
        /// Determines if the user has admin access to the currently selected organization's library.
        /// A user has admin access if their viewerPermission is "admin" or super-user mode is assumed.
        /// </summary>
        public static bool IsSelectedOrgLibraryAdmin()
        {
            // No UI thread guard here, unlike HasAccess, so this must be called where the window's
            // controls may be read.
            var org = FinchWindow.Instance?.CbOrganization?.SelectedItem as Organization;
            LogHelper.Debug($"IsSelectedOrgLibraryAdmin: {org?.Name} -> {org?.ViewerPermission}");
            if (org == null)
            {
                return false;
            }
            // Super-user mode grants admin only when an organisation is selected; with none
            // selected this returns false first.
            return string.Equals(org.ViewerPermission, "admin", StringComparison.OrdinalIgnoreCase) || ConfigHelper.AssumeSuperUser;
        }

        /// <summary>
        /// No-op when no user is signed in yet, so it must run after GetAuthenticatedUserAsync or
        /// LogInWithSSOCode has set the user.
        /// </summary>
        internal static void SetFeatures(FinchUser finchUser)
        {
            if (user == null || finchUser == null)
            {
                return;
            }
            user.PlanFeatures = finchUser.Subscription?.Plan?.Features;
            user.IsSuperUser = string.Equals(finchUser.Role, "superuser", StringComparison.OrdinalIgnoreCase);
        }

        #endregion User

        #region SSO

        /// <summary>
        /// Produces the S256 code challenge: SHA-256 of the ASCII verifier, base64url-encoded
        /// without padding, giving 43 characters for the 32-byte hash.
        /// </summary>
        private static string SHA256(string input)
        {
            using (SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create())
            {
                // ComputeHash - returns byte array
                byte[] bytes = sha256Hash.ComputeHash(Encoding.ASCII.GetBytes(input));

                // Convert to URL safe base64
                return Convert.ToBase64String(bytes)
                    .Replace("+", "-")
                    .Replace("/", "_")
                    .Replace("=", "");
            }
        }

        // Step one of the SSO login process is to build the browser url for Cognito/AWS SSO
        internal static string InitiateSSOLogin()
        {
            // A new verifier and state are created per login attempt, so only the latest attempt's
            // state matches.
            ssoConnect = new SSOConnect();

            // The hashed challenge goes in the URL; the plain verifier stays in ssoConnect for the
            // later code exchange.
            return $"https://{ConfigHelper.GetSetting("AuthBaseUrl")}/login?" +
                $"client_id={ConfigHelper.GetSetting("AuthClientId")}&" +
                $"response_type=code&scope=email+openid&" +
                $"redirect_uri={AuthHelper.SSOCallBackUrl}&" +
                $"code_challenge={SHA256(ssoConnect.CodeVerifier)}&" +
                $"code_challenge_method=S256&state={ssoConnect.State}";
        }

        private static async Task<User> FetchUser(string accessToken)
        {
            var response = await SyncHelper.GetOauth2UserInfo(accessToken);
            LogHelper.SetSentryUserScope(response.email);
            return new User()
            {
                AccessToken = accessToken,
                Id = response.Sub,
                Email = response.email
            };
        }

        /// <summary>
        /// The refresh token is saved only after the user is fetched, because it is stored together
        /// with the user id.
        /// </summary>
        internal static async Task LogInWithSSOCode(string pollResult)
        {
            var response = await SyncHelper.ExchangeSSOCode(pollResult);

            // Save the access token
            expiresAt = DateTime.Now.AddSeconds(response.ExpiresIn - 300); // 5 minute buffer
            // SaveAccessToken sets expiresAt again with the same five-minute buffer.
            SaveAccessToken(response.AccessToken, response.ExpiresIn);
            user = await FetchUser(response.AccessToken);
            AnalyticsHelper.Identify(user);
            Settings.Default.UserEmail = user.Email;
            SaveRefreshToken(response.RefreshToken, user.Id);
        }
        #endregion SSO
    }
}
