/*
 * Obtains, renews and tests access tokens for credential records, writing AccessToken,
 * RefreshToken and AccessTokenExpiresUtc back into the record, which the caller then saves. It
 * covers authorization code with PKCE over a loopback redirect, refresh, the device code grant,
 * client credentials, a Google service account and a custom key-or-body exchange; EnsureFreshAsync
 * picks the renewal path by the record's Kind. OAuth endpoints come from the record or from OIDC
 * discovery at each call. The device code grant needs StartDeviceCodeAsync and then
 * PollDeviceCodeAsync with its result. Two static HttpClients are shared by all instances, one of
 * which never follows redirects.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Duende.IdentityModel.Client;
using Google.Apis.Auth.OAuth2;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;

namespace MeldeDex.Core.Credentials;

/// <summary>A token or test request that failed, with a message meant for the user.</summary>
public sealed class CredentialException(string message) : Exception(message);

/// <summary>A device code grant in progress: what the user enters, and where.</summary>
public sealed record DeviceCodeStart(string DeviceCode, string UserCode, string VerificationUri,
    string? VerificationUriComplete, TimeSpan Interval, DateTimeOffset ExpiresUtc, string TokenEndpoint);

/// <summary>What the test endpoint answered.</summary>
public sealed record CredentialTestResult(int StatusCode, string Reason)
{
    /// <summary>
    /// Only exactly 200 passes; a 204 or a redirect status counts as a failure.
    /// </summary>
    public bool Passed => StatusCode == 200;
    public override string ToString() => $"{StatusCode} {Reason}";
}

/// <summary>Gets, stores (in the <see cref="CredentialRecord"/>, so in the vault) and renews tokens,
/// and sends the Test request. OAuth requests go through Duende.IdentityModel; the Google service
/// account signs its own JWT with Google.Apis.Auth.</summary>
public sealed class CredentialTokenService
{
    /// <summary>A token this close to its expiry is renewed before use.</summary>
    public static readonly TimeSpan RenewMargin = TimeSpan.FromSeconds(60);

    // Shared by every instance, so a service made per call (e.g. to renew a token) opens no new connections.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Redirects are not followed, so a 3xx from the test endpoint is reported as the result rather
    /// than chased to another address.
    /// </summary>
    private static readonly HttpClient _testHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Must match the listener prefix in AuthorizeInteractiveAsync, which adds the trailing slash
    /// HttpListener requires.
    /// </summary>
    public static string RedirectUri(int port) => $"http://127.0.0.1:{port}/callback";

    /// <summary>Null when <paramref name="url"/> may be a test endpoint: https, or http on localhost only.</summary>
    public static string? CheckTestEndpoint(string? url)
    {
        // An empty URL is not reported here; TestAsync refuses a missing endpoint separately.
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return "The test endpoint must be a full https:// URL.";
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            return "The test endpoint must use https — plain http is allowed only for localhost, because the secret is sent there.";
        return null;
    }

    // ---------------------------------------------------------------- endpoints

    private sealed record Endpoints(string? Authorize, string? Token, string? Device);

    /// <summary>
    /// Without an authority only the typed-in endpoints are used. With one, the discovery document
    /// is fetched on every call, and any typed-in endpoint overrides the discovered one.
    /// </summary>
    private async Task<Endpoints> ResolveEndpointsAsync(CredentialRecord c, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(c.Authority))
            return new Endpoints(Blank(c.AuthorizationEndpoint), Blank(c.TokenEndpoint), Blank(c.DeviceAuthorizationEndpoint));
        // The relaxed policy accepts endpoints on other hosts, an issuer name that differs from
        // the address and a document without a key set.
        var disco = await _http.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest
        {
            Address = c.Authority.Trim(),
            Policy = new DiscoveryPolicy { ValidateEndpoints = false, ValidateIssuerName = false, RequireKeySet = false }
        }, ct);
        if (disco.IsError)
            throw new CredentialException($"OIDC discovery at {c.Authority} failed: {disco.Error}");
        return new Endpoints(Blank(c.AuthorizationEndpoint) ?? disco.AuthorizeEndpoint,
            Blank(c.TokenEndpoint) ?? disco.TokenEndpoint,
            Blank(c.DeviceAuthorizationEndpoint) ?? disco.DeviceAuthorizationEndpoint);
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string Need(string? endpoint, string what) =>
        endpoint ?? throw new CredentialException($"No {what} endpoint: fill it in, or give an authority that publishes it.");

    /// <summary>
    /// Splits on spaces, commas, tabs and line breaks and rejoins with single spaces: "openid,
    /// profile\nemail" becomes "openid profile email"; no scopes gives null.
    /// </summary>
    private static string? ScopeText(CredentialRecord c) =>
        Blank(string.Join(' ', (c.Scopes ?? "").Split([' ', ',', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>Parses a=1&amp;b=2, percent-decoding each value once.</summary>
    public static Parameters ParseExtraParams(string? text)
    {
        var parameters = new Parameters();
        // "a=1& b=x%20y" gives a="1" and b="x y"; a value may contain '=' because only the first
        // one splits, and '+' stays a plus sign.
        foreach (var pair in (text ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' or an empty name such as "=x" is refused; "a=" gives an empty
            // value.
            if (eq <= 0) throw new CredentialException($"Extra parameter '{pair}' is not written as name=value.");
            parameters.Add(Uri.UnescapeDataString(pair[..eq]), Uri.UnescapeDataString(pair[(eq + 1)..]));
        }
        return parameters;
    }

    /// <summary>
    /// With no client secret the client id goes in the body, since there is nothing to put in a
    /// Basic header.
    /// </summary>
    private static ClientCredentialStyle Style(CredentialRecord c) =>
        c.SecretInBody || string.IsNullOrEmpty(c.ClientSecret) ? ClientCredentialStyle.PostBody : ClientCredentialStyle.AuthorizationHeader;

    private static void Store(CredentialRecord c, TokenResponse response, string what)
    {
        if (response.IsError)
        {
            // The error description is appended only when the server sent one.
            var detail = string.IsNullOrEmpty(response.ErrorDescription) ? response.Error : $"{response.Error} — {response.ErrorDescription}";
            throw new CredentialException($"{what} failed: {detail}");
        }
        if (string.IsNullOrEmpty(response.AccessToken))
            throw new CredentialException($"{what} answered without an access token.");
        c.AccessToken = response.AccessToken;
        // A response without a refresh token keeps the stored one, so a refresh that omits it does
        // not erase it.
        if (!string.IsNullOrEmpty(response.RefreshToken)) c.RefreshToken = response.RefreshToken;
        // With no positive expires_in the expiry is cleared, not guessed.
        c.AccessTokenExpiresUtc = response.ExpiresIn > 0 ? DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn) : null;
    }

    // ---------------------------------------------------------------- user login (authorization code + PKCE)

    /// <summary>Opens the browser at the authorization endpoint, takes the code on the loopback
    /// redirect and exchanges it for tokens, which are stored in <paramref name="c"/>.</summary>
    public async Task AuthorizeInteractiveAsync(CredentialRecord c, int redirectPort, Func<string, Task> openBrowser, CancellationToken ct)
    {
        var endpoints = await ResolveEndpointsAsync(c, ct);
        var authorize = Need(endpoints.Authorize, "authorization");
        var token = Need(endpoints.Token, "token");
        var redirect = RedirectUri(redirectPort);
        // 16 random bytes give a 22-character base64url state, compared exactly with the one
        // returned on the redirect.
        var state = RandomToken(16);
        // PKCE is forced when there is no client secret, and can be chosen on top of one.
        var usePkce = c.UsePkce || string.IsNullOrEmpty(c.ClientSecret);
        // 32 random bytes give a 43-character verifier; the S256 challenge is base64url(SHA-256 of
        // its ASCII bytes).
        var verifier = usePkce ? RandomToken(32) : null;
        var challenge = verifier is null ? null : Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        var url = new RequestUrl(authorize).CreateAuthorizeUrl(
            clientId: c.ClientId ?? "", responseType: "code", scope: ScopeText(c), redirectUri: redirect, state: state,
            codeChallenge: challenge, codeChallengeMethod: challenge is null ? null : "S256",
            extra: ParseExtraParams(c.ExtraParams));

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{redirectPort}/callback/");
        // Fails when the port is taken or may not be bound, before the browser is opened.
        try { listener.Start(); }
        catch (HttpListenerException e)
        {
            throw new CredentialException($"Cannot listen for the redirect on port {redirectPort}: {e.Message}");
        }

        // The wait for a request starts before the browser opens, so an immediate redirect is
        // already being listened for.
        var next = listener.GetContextAsync();
        await openBrowser(url);

        string? code = null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One five-minute window covers the whole wait, including stray requests answered in
        // between.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        while (code is null)
        {
            HttpListenerContext ctx;
            try { ctx = await next.WaitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // Tells the caller's own cancellation, which is rethrown, apart from the
                // five-minute timeout.
                ct.ThrowIfCancellationRequested();
                throw new CredentialException("No answer came back from the browser within 5 minutes.");
            }
            var query = ctx.Request.QueryString;
            string? error = null;
            if (query["state"] != state) error = "The answer's state does not match this sign-in (an old or forged redirect).";
            else if (query["error"] is { } e) error = $"The provider refused: {e} {query["error_description"]}".Trim();
            else if (string.IsNullOrEmpty(query["code"])) error = "The redirect carried no code.";
            else code = query["code"];
            // Every request gets an HTML page, success or failure, before the loop decides what to
            // do next.
            await Respond(ctx, error ?? "Signed in. You can close this window and return to MeldeDex.");
            if (error is not null && query["state"] == state) throw new CredentialException(error);
            // A fresh wait is started only while no code has arrived.
            if (code is null) next = listener.GetContextAsync();
        }

        // The same redirect URI and verifier as in the authorize URL are sent, as the code
        // exchange requires.
        var response = await _http.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
        {
            Address = token,
            ClientId = c.ClientId ?? "",
            ClientSecret = Blank(c.ClientSecret),
            ClientCredentialStyle = Style(c),
            Code = code,
            RedirectUri = redirect,
            CodeVerifier = verifier,
            Parameters = ParseExtraParams(c.ExtraParams)
        }, ct);
        Store(c, response, "The code exchange");
    }

    private static async Task Respond(HttpListenerContext ctx, string message)
    {
        // The message is HTML-encoded because provider error text is echoed into the page.
        var bytes = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=utf-8><title>MeldeDex</title><p>{WebUtility.HtmlEncode(message)}</p>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>Renews the access token with the stored refresh token.</summary>
    public async Task RefreshAsync(CredentialRecord c, CancellationToken ct)
    {
        // Without a refresh token the user has to authorize again.
        if (string.IsNullOrEmpty(c.RefreshToken))
            throw new CredentialException("There is no refresh token — authorize again.");
        // Endpoints are resolved again, so with an authority each refresh also fetches the
        // discovery document.
        var endpoints = await ResolveEndpointsAsync(c, ct);
        var response = await _http.RequestRefreshTokenAsync(new RefreshTokenRequest
        {
            Address = Need(endpoints.Token, "token"),
            ClientId = c.ClientId ?? "",
            ClientSecret = Blank(c.ClientSecret),
            ClientCredentialStyle = Style(c),
            RefreshToken = c.RefreshToken,
            Parameters = ParseExtraParams(c.ExtraParams)
        }, ct);
        Store(c, response, "The refresh");
    }

    // ---------------------------------------------------------------- device code (RFC 8628)

    public async Task<DeviceCodeStart> StartDeviceCodeAsync(CredentialRecord c, CancellationToken ct)
    {
        var endpoints = await ResolveEndpointsAsync(c, ct);
        var response = await _http.RequestDeviceAuthorizationAsync(new DeviceAuthorizationRequest
        {
            Address = Need(endpoints.Device, "device authorization"),
            ClientId = c.ClientId ?? "",
            ClientSecret = Blank(c.ClientSecret),
            ClientCredentialStyle = Style(c),
            Scope = ScopeText(c),
            Parameters = ParseExtraParams(c.ExtraParams)
        }, ct);
        // Both parts are joined and trimmed, so a missing description leaves no trailing space.
        if (response.IsError)
            throw new CredentialException($"The device authorization request failed: {response.Error} {response.ErrorDescription}".Trim());
        if (string.IsNullOrEmpty(response.DeviceCode) || string.IsNullOrEmpty(response.UserCode) || string.IsNullOrEmpty(response.VerificationUri))
            throw new CredentialException("The device authorization endpoint answered without a device code, user code or verification URI.");
        return new DeviceCodeStart(response.DeviceCode, response.UserCode, response.VerificationUri, response.VerificationUriComplete,
            TimeSpan.FromSeconds(Math.Max(1, response.Interval)),
            DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn is > 0 ? response.ExpiresIn.Value : 600),
            Need(endpoints.Token, "token"));
    }

    /// <summary>Polls the token endpoint until the code is granted (tokens stored), denied or expired (throws).</summary>
    public async Task PollDeviceCodeAsync(CredentialRecord c, DeviceCodeStart start, CancellationToken ct)
    {
        var interval = start.Interval;
        while (true)
        {
            // Expiry is checked before each wait, using the deadline set when the code was
            // started.
            if (DateTimeOffset.UtcNow >= start.ExpiresUtc)
                throw new CredentialException("The device code expired before it was approved. Authorize again for a new code.");
            await Task.Delay(interval, ct);
            var response = await _http.RequestDeviceTokenAsync(new DeviceTokenRequest
            {
                Address = start.TokenEndpoint,
                ClientId = c.ClientId ?? "",
                ClientSecret = Blank(c.ClientSecret),
                ClientCredentialStyle = Style(c),
                DeviceCode = start.DeviceCode,
                Parameters = ParseExtraParams(c.ExtraParams)
            }, ct);
            switch (response.Error)
            {
                case "authorization_pending": continue;
                // Each slow_down adds five seconds for the rest of the polling: 5 s becomes 10 s,
                // then 15 s.
                case "slow_down": interval += TimeSpan.FromSeconds(5); continue;
                case "access_denied": throw new CredentialException("The sign-in was denied.");
                case "expired_token": throw new CredentialException("The device code expired before it was approved. Authorize again for a new code.");
            }
            // Any other error falls through to Store, which throws with the error text; a success
            // stores the tokens.
            Store(c, response, "The device code grant");
            return;
        }
    }

    // ---------------------------------------------------------------- app logins

    public async Task MintClientCredentialsAsync(CredentialRecord c, CancellationToken ct)
    {
        var endpoints = await ResolveEndpointsAsync(c, ct);
        // Here the credential style follows SecretInBody alone, not the Style helper.
        var response = await _http.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
        {
            Address = Need(endpoints.Token, "token"),
            ClientId = c.ClientId ?? "",
            ClientSecret = Blank(c.ClientSecret),
            ClientCredentialStyle = c.SecretInBody ? ClientCredentialStyle.PostBody : ClientCredentialStyle.AuthorizationHeader,
            Scope = ScopeText(c),
            Parameters = ParseExtraParams(c.ExtraParams)
        }, ct);
        Store(c, response, "The client credentials grant");
    }

    /// <summary>Signs a JWT with the service account's private key and trades it at the key's token_uri.</summary>
    public async Task MintServiceAccountAsync(CredentialRecord c, CancellationToken ct)
    {
        // Scopes are joined by spaces here and split again on spaces inside ParseServiceAccount.
        var credential = ParseServiceAccount(c.ServiceAccountJson, ScopeText(c), Blank(c.ServiceAccountSubject));
        try
        {
            // RequestAccessTokenAsync reports success as a bool, and the token is also checked for
            // null.
            if (!await credential.RequestAccessTokenAsync(ct) || credential.Token is null)
                throw new CredentialException("The service account token request returned no token.");
        }
        catch (Google.Apis.Auth.OAuth2.Responses.TokenResponseException e)
        {
            throw new CredentialException($"The service account token request failed: {e.Error?.Error} {e.Error?.ErrorDescription}".Trim());
        }
        c.AccessToken = credential.Token.AccessToken;
        // The expiry is the token's IssuedUtc, read as UTC, plus ExpiresInSeconds; no refresh
        // token is kept, since a new JWT is signed each time.
        c.AccessTokenExpiresUtc = credential.Token.ExpiresInSeconds is > 0
            ? new DateTimeOffset(credential.Token.IssuedUtc, TimeSpan.Zero).AddSeconds(credential.Token.ExpiresInSeconds.Value)
            : null;
    }

    /// <summary>Reads a Google service account key file; throws a readable message for anything else.</summary>
    public static ServiceAccountCredential ParseServiceAccount(string? json, string? scopes, string? subject)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new CredentialException("Paste the service account's JSON key.");
        JsonNode? key;
        try { key = JsonNode.Parse(json); }
        catch (JsonException e) { throw new CredentialException($"The service account key is not valid JSON: {e.Message}"); }
        // Reads a field only when it is a JSON string; any other kind counts as missing.
        string? Field(string name) => key?[name]?.GetValueKind() == JsonValueKind.String ? key[name]!.GetValue<string>() : null;
        if (Field("type") != "service_account")
            throw new CredentialException("This is not a service account key (its \"type\" is not \"service_account\").");
        var email = Field("client_email");
        var pem = Field("private_key");
        // A key without token_uri uses Google's standard OAuth token URL.
        var tokenUri = Field("token_uri") ?? GoogleAuthConsts.OidcTokenUrl;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pem))
            throw new CredentialException("The service account key lacks client_email or private_key.");
        // User is the subject to act as, used for domain-wide delegation; KeyId is sent when the
        // key file has private_key_id.
        var initializer = new ServiceAccountCredential.Initializer(email, tokenUri)
        {
            Scopes = scopes?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [],
            User = subject,
            KeyId = Field("private_key_id")
        };
        // FromPrivateKey parses the PEM; parse failures become one readable message.
        try { return new ServiceAccountCredential(initializer.FromPrivateKey(pem)); }
        catch (Exception e) when (e is ArgumentException or CryptographicException or FormatException)
        {
            throw new CredentialException($"The service account's private key cannot be read: {e.Message}");
        }
    }

    /// <summary>Posts the API key or JSON body to the exchange endpoint and reads the token (and expiry) by dot path.</summary>
    public async Task ExchangeAsync(CredentialRecord c, CancellationToken ct)
    {
        if (Blank(c.ExchangeEndpoint) is not { } endpoint || !Uri.TryCreate(endpoint, UriKind.Absolute, out _))
            throw new CredentialException("The exchange endpoint must be a full URL.");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // In API-key mode the key goes in a header, "X-Api-Key" unless another name is set, with
        // the optional prefix in front.
        if (c.ExchangeMode == ExchangeMode.ApiKey)
        {
            if (string.IsNullOrEmpty(c.ExchangeApiKey)) throw new CredentialException("The exchange needs an API key.");
            request.Headers.TryAddWithoutValidation(Blank(c.ExchangeHeaderName) ?? "X-Api-Key", (c.ExchangeValuePrefix ?? "") + c.ExchangeApiKey);
        }
        else
        {
            // The body is only parsed to check it; an empty body is invalid JSON and is refused
            // here.
            try { JsonNode.Parse(c.ExchangeBody ?? ""); }
            catch (JsonException e) { throw new CredentialException($"The exchange body is not valid JSON: {e.Message}"); }
            request.Content = new StringContent(c.ExchangeBody!, Encoding.UTF8, "application/json");
        }
        // The exchange uses the shared client that follows redirects.
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new CredentialException($"The exchange endpoint answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        JsonNode? answer;
        try { answer = JsonNode.Parse(text); }
        catch (JsonException) { throw new CredentialException("The exchange endpoint did not answer JSON."); }
        // A dot path such as "data.token" picks the token; "access_token" is the default.
        var tokenPath = Blank(c.TokenPath) ?? "access_token";
        var token = Select(answer, tokenPath);
        // The value must be a JSON string; a number or object at the path is refused.
        if (token is not JsonValue tv || tv.GetValueKind() != JsonValueKind.String)
            throw new CredentialException($"The answer has no text at '{tokenPath}'.");
        c.AccessToken = tv.GetValue<string>();
        // The old expiry is cleared first, so without an expiry path the new token has none.
        c.AccessTokenExpiresUtc = null;
        if (Blank(c.ExpiryPath) is { } expiryPath)
        {
            var expiry = Select(answer, expiryPath) as JsonValue;
            double seconds = 0;
            // A number or a numeric string is accepted: 3600 or "3600" sets the expiry an hour
            // from now.
            var ok = expiry?.GetValueKind() switch
            {
                JsonValueKind.Number => expiry.TryGetValue(out seconds),
                JsonValueKind.String => double.TryParse(expiry.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture, out seconds),
                _ => false
            };
            if (!ok) throw new CredentialException($"The answer has no number of seconds at '{expiryPath}'.");
            c.AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(seconds);
        }
    }

    /// <summary>Follows a dot path (a.b.0.c) into a JSON answer.</summary>
    public static JsonNode? Select(JsonNode? node, string path)
    {
        // Empty parts are skipped, so "a..b" equals "a.b" and an empty path returns the node
        // itself.
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            node = node switch
            {
                JsonObject o => o[part],
                JsonArray a when int.TryParse(part, out var i) && i >= 0 && i < a.Count => a[i],
                _ => null
            };
        return node;
    }

    // ---------------------------------------------------------------- use

    /// <summary>Renews the token when it is missing or about to expire and the kind can renew on its own.
    /// Returns true when the record changed (the caller saves it).</summary>
    public async Task<bool> EnsureFreshAsync(CredentialRecord c, CancellationToken ct)
    {
        // Key credentials and tokens still outside the renewal margin leave the record untouched.
        if (!c.UsesTokens || !c.TokenNeedsRenewal(DateTimeOffset.UtcNow, RenewMargin)) return false;
        switch (c.Kind)
        {
            // These kinds can get a whole new token without the user, so they simply mint again.
            case CredentialKind.ClientCredentials: await MintClientCredentialsAsync(c, ct); break;
            case CredentialKind.ServiceAccount: await MintServiceAccountAsync(c, ct); break;
            case CredentialKind.TokenExchange: await ExchangeAsync(c, ct); break;
            // All other kinds renew with a refresh token; with none but an access token still
            // present, that token keeps being used, and with neither the user must authorize.
            default:
                if (string.IsNullOrEmpty(c.RefreshToken))
                {
                    if (string.IsNullOrEmpty(c.AccessToken)) throw new CredentialException("Not connected — choose Authorize first.");
                    return false;
                }
                await RefreshAsync(c, ct);
                break;
        }
        // Logged only when a renewal actually ran.
        ActivityLog.Write($"Credential '{c.Name}': token renewed before use.");
        return true;
    }

    /// <summary>One GET to the test endpoint with the credential at its default placement; redirects are not followed.</summary>
    public async Task<CredentialTestResult> TestAsync(CredentialRecord c, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(c.TestEndpoint)) throw new CredentialException("This credential has no test endpoint.");
        if (CheckTestEndpoint(c.TestEndpoint) is { } bad) throw new CredentialException(bad);
        // Refused before any token work, since a GET request has no body to rewrite.
        if (c.DefaultPlacement.Location == CredentialPlacementLocation.Body)
            throw new CredentialException("Body placement cannot be tested — the test request is a GET, which has no body.");
        // The token is renewed first; whether the record changed is not returned from here.
        await EnsureFreshAsync(c, ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, c.TestEndpoint.Trim());
        if (!CredentialAttacher.Apply(request, c))
            throw new CredentialException(c.UsesTokens ? "There is no token to send yet." : "There is no key to send.");
        // Only the response headers are awaited; the body is never read.
        using var response = await _testHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // When the server sends no reason phrase, the status code's enum name stands in.
        return new CredentialTestResult((int)response.StatusCode, response.ReasonPhrase ?? response.StatusCode.ToString());
    }

    /// <summary>
    /// Base64url of cryptographically random bytes: 16 bytes give 22 characters, 32 give 43.
    /// </summary>
    private static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Padding is dropped and '+' and '/' become '-' and '_', the URL-safe alphabet that PKCE and
    /// the state parameter expect.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
