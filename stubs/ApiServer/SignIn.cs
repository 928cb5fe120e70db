// Stand-in for the OpenID Connect sign-in service that DrameDor's AuthorisationService uses (setting
// AuthUrl): the authorization code flow with PKCE as IdentityModel.OidcClient drives it, a sign-in page that
// asks only for a user name, RS256 id tokens signed with a key made at start. No other account features.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace ApiServer;

/// <summary>
/// Codes wait in memory until one token request removes them; unlike an OpenID Connect provider,
/// which checks scope, response_type and the client against its registrations, this stub ignores
/// them and issues a code for any client_id and redirect_uri, and its token endpoint never compares
/// the client_id or redirect_uri of the request with those of the code, as OAuth 2.0 requires of a
/// server.
/// </summary>
public static class SignIn
{
    record Grant(string UserName, string ClientId, string CodeChallenge, string Nonce);

    static readonly RSA key = RSA.Create(2048);
    static readonly string keyId = Guid.NewGuid().ToString("N");
    static readonly ConcurrentDictionary<string, Grant> codes = new();

    public static void Map(WebApplication app, Backend backend)
    {
        app.MapGet(".well-known/openid-configuration", (HttpContext c) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(c),
            ["jwks_uri"] = Issuer(c) + "/.well-known/openid-configuration/jwks",
            ["authorization_endpoint"] = Issuer(c) + "/connect/authorize",
            ["token_endpoint"] = Issuer(c) + "/connect/token",
            ["userinfo_endpoint"] = Issuer(c) + "/connect/userinfo",
            ["end_session_endpoint"] = Issuer(c) + "/connect/endsession",
            ["scopes_supported"] = new[] { "openid", "StoneAPI" },
            ["response_types_supported"] = new[] { "code" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
        }));

        app.MapGet(".well-known/openid-configuration/jwks", () =>
        {
            var p = key.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Backend.Base64(p.Modulus), e = Backend.Base64(p.Exponent) } } });
        });

        // The authorize request waits in ReturnUrl while the user signs in; the app's browser knows the page
        // by "Account/Login" with "ReturnUrl".
        app.MapGet("connect/authorize", (HttpContext c) => Results.Redirect("/Account/Login?ReturnUrl=" + Uri.EscapeDataString(c.Request.Path + c.Request.QueryString)));

        app.MapGet("Account/Login", (string returnUrl) => Backend.Page("Sign in",
            $"<form method=\"post\"><input type=\"hidden\" name=\"ReturnUrl\" value=\"{WebUtility.HtmlEncode(returnUrl)}\">" +
            "<label>User name <input name=\"UserName\" autofocus></label> <button type=\"submit\">Sign in</button></form>"));

        app.MapPost("Account/Login", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            string userName = form["UserName"].ToString().Trim(), returnUrl = form["ReturnUrl"];
            if (userName == "")
                return Results.Redirect("/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl));
            var request = QueryHelpers.ParseQuery(returnUrl[returnUrl.IndexOf('?')..]);
            var code = Backend.Base64(RandomNumberGenerator.GetBytes(32));
            codes[code] = new Grant(userName, request["client_id"], request["code_challenge"], request["nonce"]);
            return Results.Redirect(QueryHelpers.AddQueryString(request["redirect_uri"], new Dictionary<string, string> { ["code"] = code, ["state"] = request["state"] }));
        });

        // A code is good once, and only with the verifier of the challenge it was issued for (S256).
        app.MapPost("connect/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            if (!codes.TryRemove(form["code"].ToString(), out var grant)
                || Backend.Base64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != grant.CodeChallenge)
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            var accessToken = backend.SignIn(grant.UserName);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var idToken = Jwt(new Dictionary<string, object>
            {
                ["iss"] = Issuer(c),
                ["sub"] = Backend.UserId(grant.UserName).ToString(),
                ["aud"] = grant.ClientId,
                ["nonce"] = grant.Nonce,
                ["iat"] = now,
                ["exp"] = now + 3600,
                ["name"] = grant.UserName,
            });
            // The access token stays in Backend until the process ends, and expires_in is a fixed
            // figure, unlike a provider, whose access tokens stop working after expires_in
            // seconds.
            return Results.Json(new { access_token = accessToken, id_token = idToken, token_type = "Bearer", expires_in = 3600 });
        });

        app.MapMethods("connect/userinfo", new[] { "GET", "POST" }, (HttpContext c) =>
            backend.UserOf(c) is UserData user
                ? Results.Json(new { sub = (string)user.User["UserId"], name = (string)user.User["UserName"] })
                : Results.Unauthorized());

        app.MapGet("connect/endsession", (string post_logout_redirect_uri, string state) => Results.Redirect(post_logout_redirect_uri == null
            ? "/Account/Logout"
            : QueryHelpers.AddQueryString(post_logout_redirect_uri, new Dictionary<string, string> { ["state"] = state })));

        app.MapGet("Account/Logout", () => Backend.Page("Signed out", "<p>You are signed out.</p>"));
    }

    static string Issuer(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static string Jwt(object payload)
    {
        var data = Backend.Base64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId }))
            + "." + Backend.Base64(JsonSerializer.SerializeToUtf8Bytes(payload));
        return data + "." + Backend.Base64(key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
