// STAND-IN, not a real sign-in service: a plain OAuth 2 provider on this machine so that every kind of
// MeldeDex credential can be authorized and tested without an outside provider. Nothing here is secure:
// consent is automatic, tokens live in memory, and the client secret and API key are fixed values.
//
// Under {base}/oauth (authority for OIDC discovery: {base}/oauth):
//   GET  /.well-known/openid-configuration   discovery document
//   GET  /authorize                          authorization code + PKCE (S256), automatic consent → redirect
//   POST /token                              authorization_code, refresh_token, device_code, client_credentials
//                                            and jwt-bearer (service account) grants
//   POST /device_authorization               device code grant (RFC 8628)
//   GET  /device?user_code=…[&deny=1]        where the user code is entered: approves (or denies) it
//   GET  /service-account-key                a Google-style service account JSON key whose token_uri is /token
//   POST /exchange                           token exchange login: X-Api-Key: [prefix ]<key>, or a JSON body
//                                            {"username":"demo","password":"demo"}; answers {"data":{"token","expires_in"}}
//   GET  /protected                          200 only to "Authorization: Bearer <valid token>" or "X-Api-Key: <key>"; else 401
//   GET  /redirect                           302 to /protected (a test endpoint must not follow it)
// Client secret: "stand-in-secret" (any client id; Basic header or body). API key: "stand-in-key".
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeldeDex.Stubs;

public static class OAuthStandIn
{
    private sealed record Grant(string ClientId, string RedirectUri, string? Challenge, string Scope);
    private sealed record Device(string ClientId, string UserCode, string Scope, DateTimeOffset Expires)
    {
        public string State { get; set; } = "pending";
    }

    private static readonly ConcurrentDictionary<string, Grant> Codes = new();
    private static readonly ConcurrentDictionary<string, Device> Devices = new();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> AccessTokens = new();
    private static readonly ConcurrentDictionary<string, string> RefreshTokens = new();
    private static readonly RSA ServiceAccountKey = RSA.Create(2048);

    public static void MapOAuthStandIn(this WebApplication app)
    {
        const int lifetime = 3600;
        const string clientSecret = "stand-in-secret", apiKey = "stand-in-key";
        var o = app.MapGroup("/oauth");

        static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/oauth";

        // Unlike OpenID Connect Discovery, which requires jwks_uri, subject_types_supported and
        // id_token_signing_alg_values_supported, this document lists none of them, and no endpoint
        // here issues an ID token.
        o.MapGet("/.well-known/openid-configuration", (HttpRequest r) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Base(r),
            ["authorization_endpoint"] = Base(r) + "/authorize",
            ["token_endpoint"] = Base(r) + "/token",
            ["device_authorization_endpoint"] = Base(r) + "/device_authorization",
            ["response_types_supported"] = new[] { "code" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token", "client_credentials", "urn:ietf:params:oauth:grant-type:device_code",
                "urn:ietf:params:oauth:grant-type:jwt-bearer" },
            ["code_challenge_methods_supported"] = new[] { "S256" }
        }));

        // Consent is automatic, and any client_id with any absolute redirect_uri is accepted
        // without registration. code_challenge_method is ignored and the challenge is always
        // checked as S256, whereas PKCE treats a missing method as plain.
        o.MapGet("/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
            if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]) || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
                return Results.BadRequest("Needs response_type=code, client_id and an absolute redirect_uri.");
            var sep = redirect.Contains('?') ? '&' : '?';
            if (string.IsNullOrEmpty(q["code_challenge"]))
                return Results.Redirect($"{redirect}{sep}error=invalid_request&error_description=PKCE%20required&state={Uri.EscapeDataString(state)}");
            var code = Random();
            // Codes carry no expiry and stay in Codes until redeemed, unlike OAuth 2, where codes
            // expire shortly after issue.
            Codes[code] = new Grant(q["client_id"]!, redirect, q["code_challenge"], q["scope"].ToString());
            return Results.Redirect($"{redirect}{sep}code={code}&state={Uri.EscapeDataString(state)}");
        });

        o.MapPost("/device_authorization", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var (clientId, _) = Client(r, form);
            if (string.IsNullOrEmpty(clientId)) return Error("invalid_client", "client_id missing");
            var deviceCode = Random();
            var userCode = $"{RandomLetters(4)}-{RandomLetters(4)}";
            Devices[deviceCode] = new Device(clientId, userCode, form["scope"].ToString(), DateTimeOffset.UtcNow.AddMinutes(10));
            return Results.Json(new
            {
                device_code = deviceCode, user_code = userCode,
                verification_uri = Base(r) + "/device",
                verification_uri_complete = $"{Base(r)}/device?user_code={userCode}",
                expires_in = 600, interval = 2
            });
        });

        o.MapGet("/device", (HttpRequest r) =>
        {
            var userCode = r.Query["user_code"].ToString().Trim().ToUpperInvariant();
            if (userCode.Length == 0)
                return Results.Content("<!doctype html><title>Stand-in device login</title><form>Code: <input name=user_code> " +
                                       "<button>Approve</button> <button name=deny value=1>Deny</button></form>", "text/html");
            var device = Devices.Values.FirstOrDefault(d => d.UserCode == userCode && d.State == "pending");
            if (device is null) return Results.Content("Unknown or used code.", "text/plain", statusCode: 404);
            device.State = r.Query["deny"] == "1" ? "denied" : "approved";
            return Results.Content($"Code {userCode} {device.State}. Return to MeldeDex.", "text/plain");
        });

        // The key pair is made once per process start, so a key fetched before a restart no longer
        // verifies.
        o.MapGet("/service-account-key", (HttpRequest r) => Results.Json(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "stand-in",
            ["private_key_id"] = "stand-in-key-1",
            ["private_key"] = ServiceAccountKey.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "stand-in@stand-in.iam.gserviceaccount.com",
            ["client_id"] = "100000000000000000000",
            ["token_uri"] = Base(r) + "/token"
        }));

        o.MapPost("/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var (clientId, secret) = Client(r, form);
            // The secret is checked only when one is sent, and client ids are never registered, so
            // only client_credentials needs a secret.
            if (secret is not null && secret != clientSecret) return Error("invalid_client", "wrong client secret", 401);
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!Codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"])
                        return Error("invalid_grant", "unknown code, or another client or redirect_uri");
                    var verifier = form["code_verifier"].ToString();
                    var expected = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                    return expected == grant.Challenge ? Issue(lifetime, grant.Scope, refresh: true) : Error("invalid_grant", "PKCE verifier does not match");
                case "refresh_token":
                    // A refresh token is not tied to a client, works once and never expires. A
                    // scope sent with the request is ignored.
                    return RefreshTokens.TryRemove(form["refresh_token"].ToString(), out var scope)
                        ? Issue(lifetime, scope, refresh: true) : Error("invalid_grant", "unknown refresh token");
                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!Devices.TryGetValue(form["device_code"].ToString(), out var device) || device.ClientId != clientId)
                        return Error("invalid_grant", "unknown device code");
                    if (device.Expires < DateTimeOffset.UtcNow) return Error("expired_token", "the device code expired");
                    if (device.State == "denied") return Error("access_denied", "the user denied it");
                    // Polling speed is not enforced: the interval of 2 is only advised, and
                    // slow_down is never returned.
                    if (device.State != "approved") return Error("authorization_pending", "not yet approved");
                    Devices.TryRemove(form["device_code"].ToString(), out _);
                    return Issue(lifetime, device.Scope, refresh: true);
                case "client_credentials":
                    return secret is null || string.IsNullOrEmpty(clientId)
                        ? Error("invalid_client", "client id and secret required", 401)
                        : Issue(lifetime, form["scope"].ToString(), refresh: false);
                case "urn:ietf:params:oauth:grant-type:jwt-bearer":
                    // Only the signature, aud and exp are read. iss, which the JWT bearer grant
                    // requires, and any scope claim are ignored, and the answer's scope is empty.
                    return CheckAssertion(form["assertion"].ToString(), Base(r) + "/token") is { } why
                        ? Error("invalid_grant", why)
                        : Issue(lifetime, "", refresh: false);
                default:
                    return Error("unsupported_grant_type", form["grant_type"].ToString());
            }
        });

        o.MapPost("/exchange", async (HttpRequest r) =>
        {
            var keyHeader = r.Headers["X-Api-Key"].ToString();
            var ok = keyHeader.Length > 0 && (keyHeader == apiKey || keyHeader.EndsWith(" " + apiKey, StringComparison.Ordinal));
            if (!ok && r.HasJsonContentType())
            {
                var body = await JsonNode.ParseAsync(r.Body);
                ok = body?["username"]?.ToString() == "demo" && body["password"]?.ToString() == "demo";
            }
            if (!ok) return Results.Json(new { error = "wrong key or login" }, statusCode: 401);
            var token = Random();
            AccessTokens[token] = DateTimeOffset.UtcNow.AddSeconds(lifetime);
            return Results.Json(new { data = new { token, expires_in = lifetime } });
        });

        o.MapGet("/protected", (HttpRequest r) =>
        {
            var auth = r.Headers.Authorization.ToString();
            // Bearer is matched case-sensitively, while HTTP treats authentication schemes as
            // case-insensitive. X-Api-Key must equal the key exactly, without the prefix that
            // /exchange accepts.
            var ok = (auth.StartsWith("Bearer ", StringComparison.Ordinal) && Valid(auth[7..])) || r.Headers["X-Api-Key"] == apiKey;
            return ok ? Results.Json(new { ok = true, message = "stand-in protected resource" }) : Results.StatusCode(401);
        });

        o.MapGet("/redirect", () => Results.Redirect("/oauth/protected"));
    }

    private static (string? ClientId, string? Secret) Client(HttpRequest r, IFormCollection form)
    {
        var auth = r.Headers.Authorization.ToString();
        if (auth.StartsWith("Basic ", StringComparison.Ordinal))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2);
            return (WebUtility.UrlDecode(pair[0]), pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : null);
        }
        var secret = form["client_secret"].ToString();
        return (form["client_id"].ToString(), secret.Length > 0 ? secret : null);
    }

    private static bool Valid(string token) => AccessTokens.TryGetValue(token, out var exp) && exp > DateTimeOffset.UtcNow;

    private static IResult Issue(int lifetime, string scope, bool refresh)
    {
        var access = Random();
        AccessTokens[access] = DateTimeOffset.UtcNow.AddSeconds(lifetime);
        var answer = new Dictionary<string, object> { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = lifetime, ["scope"] = scope };
        if (refresh)
        {
            var refreshToken = Random();
            RefreshTokens[refreshToken] = scope;
            answer["refresh_token"] = refreshToken;
        }
        return Results.Json(answer);
    }

    private static IResult Error(string error, string description, int status = 400) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    /// <summary>Null when the service account's JWT is signed by the stand-in's key, meant for this token endpoint and current.</summary>
    private static string? CheckAssertion(string jwt, string tokenUri)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return "assertion is not a JWT";
        try
        {
            if (!ServiceAccountKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return "signature does not match the stand-in's service account key";
            var claims = JsonNode.Parse(FromBase64Url(parts[1]))!;
            // Google's client library always addresses its JWT to Google's token endpoint, whatever token_uri says.
            if (claims["aud"]?.ToString() is not { } aud || (aud != tokenUri && aud != "https://oauth2.googleapis.com/token"))
                return $"aud must be {tokenUri}";
            return DateTimeOffset.FromUnixTimeSeconds(claims["exp"]!.GetValue<long>()) < DateTimeOffset.UtcNow ? "assertion expired" : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or NullReferenceException or InvalidOperationException)
        {
            return "assertion cannot be read: " + e.Message;
        }
    }

    private static string Random() => Base64Url(RandomNumberGenerator.GetBytes(24));

    private static string RandomLetters(int n) => new(Enumerable.Range(0, n).Select(_ => "BCDFGHJKLMNPQRSTVWXZ"[RandomNumberGenerator.GetInt32(20)]).ToArray());

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
}
