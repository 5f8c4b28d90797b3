// Stand-in for the design server's sign-in service (an OAuth 2 authorization server with PKCE):
// the login page, the token endpoint (authorization code and refresh token grants) and userInfo.
// The login page does not ask for a password: it signs in the user named by login_hint (or the
// first user of the seed) and sends the browser straight back to the redirect_uri with a code.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace FinchServer;

/// <summary>
/// The signed-in user behind a request, whether they act as super user, and whether the request
/// asks for it.
/// </summary>
record Caller(string UserId, JsonObject User, bool SuperUser, bool AsksSuperUser);

static class SignIn
{
    const int AccessTokenSeconds = 3600;

    record CodeGrant(string UserId, string ClientId, string RedirectUri, string Challenge, string Method, DateTime Expires);
    record AccessGrant(string UserId, DateTime Expires);
    record RefreshGrant(string UserId, string ClientId);

    static readonly ConcurrentDictionary<string, CodeGrant> codes = new();
    static readonly ConcurrentDictionary<string, AccessGrant> accessTokens = new();
    static readonly ConcurrentDictionary<string, RefreshGrant> refreshTokens = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/login", (HttpRequest request) =>
        {
            var q = request.Query;
            string clientId = q["client_id"], redirectUri = q["redirect_uri"], challenge = q["code_challenge"];
            if (q["response_type"] != "code" || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(challenge))
                return Results.BadRequest("response_type=code, client_id, redirect_uri and code_challenge are required");
            var hint = (string)q["login_hint"];
            var user = Store.Users.OfType<JsonObject>().FirstOrDefault(u => hint == null || (string)u["email"] == hint);
            if (user == null)
                return Results.BadRequest("unknown user");
            var code = NewToken();
            codes[code] = new CodeGrant((string)user["id"], clientId, redirectUri, challenge,
                q["code_challenge_method"].FirstOrDefault() ?? "plain", DateTime.UtcNow.AddMinutes(5));
            var back = QueryHelpers.AddQueryString(redirectUri, "code", code);
            if (!string.IsNullOrEmpty(q["state"])) back = QueryHelpers.AddQueryString(back, "state", q["state"]);
            return Results.Redirect(back);
        });

        app.MapPost("/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string clientId = form["client_id"];
            switch ((string)form["grant_type"])
            {
                case "authorization_code":
                    // A code is spent by its first use, whether that use succeeds or not.
                    if (!codes.TryRemove((string)form["code"] ?? "", out var grant) || grant.Expires < DateTime.UtcNow
                        || grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"]
                        || !VerifierMatches(form["code_verifier"], grant))
                        return Error("invalid_grant");
                    var refresh = NewToken();
                    refreshTokens[refresh] = new RefreshGrant(grant.UserId, clientId);
                    return Tokens(grant.UserId, refresh);
                case "refresh_token":
                    if (!refreshTokens.TryGetValue((string)form["refresh_token"] ?? "", out var r) || r.ClientId != clientId)
                        return Error("invalid_grant");
                    return Tokens(r.UserId, null);
                default:
                    return Error("unsupported_grant_type");
            }
        });

        app.MapGet("/oauth2/userInfo", (HttpContext context) =>
        {
            var caller = GetCaller(context);
            if (caller == null) return Results.Unauthorized();
            return Results.Text(new JsonObject { ["sub"] = caller.UserId, ["email"] = (string)caller.User["email"] }.ToJsonString(), "application/json");
        });
    }

    /// <summary>
    /// The user whose unexpired access token the request carries (Authorization: Bearer), or
    /// null. AsksSuperUser is set when the request asks for super-user mode (X-Assume-Super-User:
    /// true), SuperUser when it asks and the user's role allows it.
    /// </summary>
    public static Caller GetCaller(HttpContext context)
    {
        var header = (string)context.Request.Headers.Authorization;
        if (header == null || !header.StartsWith("Bearer ")) return null;
        if (!accessTokens.TryGetValue(header.Substring(7), out var grant) || grant.Expires < DateTime.UtcNow) return null;
        var user = Store.FindUser(grant.UserId);
        if (user == null) return null;
        var asks = string.Equals(context.Request.Headers["X-Assume-Super-User"], "true", StringComparison.OrdinalIgnoreCase);
        return new Caller(grant.UserId, user, asks && (string)user["role"] == "superuser", asks);
    }

    /// <summary>The client instance the request comes from (header X-Client-Instance-Id).</summary>
    public static string ClientInstanceId(HttpContext context) => context.Request.Headers["X-Client-Instance-Id"];

    static bool VerifierMatches(string verifier, CodeGrant grant)
    {
        if (string.IsNullOrEmpty(verifier)) return false;
        var expected = grant.Method == "S256"
            ? WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            : verifier;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(grant.Challenge));
    }

    static IResult Tokens(string userId, string refreshToken)
    {
        var access = NewToken();
        accessTokens[access] = new AccessGrant(userId, DateTime.UtcNow.AddSeconds(AccessTokenSeconds));
        var body = new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "Bearer",
            ["expires_in"] = AccessTokenSeconds,
        };
        // As with the real service, a refresh grant does not hand out a new refresh token.
        if (refreshToken != null) body["refresh_token"] = refreshToken;
        return Results.Text(body.ToJsonString(), "application/json");
    }

    static IResult Error(string error) =>
        Results.Text(new JsonObject { ["error"] = error }.ToJsonString(), "application/json", statusCode: 400);

    static string NewToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
}
