using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using MeldeDex.Core.Credentials;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using Xunit;
using Reply = MeldeDex.Tests.Credentials.TinyServer.Reply;

namespace MeldeDex.Tests.Credentials;

/// <summary>
/// The tests share the static ActivityLog.DataFolder and read the log back. Being in one collection
/// keeps them from running in parallel.
/// </summary>
[Collection("ActivityLog")]
public sealed class CredentialsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty kit.
    /// </summary>
    private readonly CredentialsKit kit = new();

    /// <summary>
    /// refresh_token is always present and serialized as null when not given.
    /// </summary>
    private static object Token(string access, string? refresh = null, int expires = 3600) =>
        new Dictionary<string, object?> { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = expires, ["refresh_token"] = refresh };

    /// <summary>A protected GET: 200 only to "Bearer {token}" or X-Api-Key {token}, a redirect on /login.</summary>
    private static Reply Protected(System.Net.HttpListenerRequest r, string token) =>
        r.Url!.AbsolutePath == "/login" ? new Reply(302, Location: "/signin")
        : r.Headers["Authorization"] == $"Bearer {token}" || r.Headers["X-Api-Key"] == token ? new Reply(200, new { ok = true })
        : new Reply(401);

    [Fact]
    public async Task ApiKey_is_refused_without_name_or_key_and_kept_when_edited_blank()
    {
        // The three refusals: no name, no key, and a test endpoint that is plain http on a host
        // that is not local.
        Assert.Null(await kit.Add(CredentialKind.ApiKey, "", vm => vm.ApiKey = "k"));
        Assert.Contains("name", kit.Vm.Status);
        Assert.Null(await kit.Add(CredentialKind.ApiKey, "GitHub", vm => vm.ApiKey = ""));
        Assert.Contains("API key", kit.Vm.Status);
        Assert.Null(await kit.Add(CredentialKind.ApiKey, "GitHub", vm => { vm.ApiKey = "k"; vm.TestEndpoint = "http://example.com/me"; }));
        Assert.Contains("https", kit.Vm.Status);

        var row = await kit.Add(CredentialKind.ApiKey, "GitHub", vm => { vm.ApiKey = "secret-1"; vm.TestEndpoint = ""; });
        Assert.Equal(new CredentialPlacement { Name = "X-Api-Key", ValuePrefix = "" }.ToString(), row!.Credential.DefaultPlacement.ToString());

        kit.Vm.EditCommand.Execute(row);
        Assert.Equal("", kit.Vm.ApiKey);                       // never shown again
        kit.Vm.ValuePrefix = "Key ";
        await kit.Vm.SaveCommand.ExecuteAsync(null);
        var saved = kit.Restart().Credentials.Single().Credential;
        Assert.Equal("secret-1", saved.ApiKey);                // blank on edit keeps it
        Assert.Equal("Key ", saved.DefaultPlacement.ValuePrefix);
    }

    [Fact]
    public async Task Test_passes_only_on_200_and_does_not_follow_redirects()
    {
        using var server = new TinyServer((r, _) => Protected(r, "good"));
        var good = await kit.Add(CredentialKind.ApiKey, "Good", vm => { vm.ApiKey = "good"; vm.TestEndpoint = server.Base + "/me"; });
        var bad = await kit.Add(CredentialKind.ApiKey, "Bad", vm => { vm.ApiKey = "wrong"; vm.TestEndpoint = server.Base + "/me"; });
        // Moved has the right key, but /login redirects. The test must report the 302 rather than
        // follow it to /signin.
        var moved = await kit.Add(CredentialKind.ApiKey, "Moved", vm => { vm.ApiKey = "good"; vm.TestEndpoint = server.Base + "/login"; });

        await kit.Vm.TestCommand.ExecuteAsync(good);
        Assert.Equal("200 OK", good!.TestResult);
        await kit.Vm.TestCommand.ExecuteAsync(bad);
        Assert.Equal("401 Unauthorized", bad!.TestResult);
        Assert.Equal(UI.ViewModels.CredentialStatus.Failed, bad.Status);
        Assert.Contains("401", kit.Vm.TestStatus);
        // The activity log line names the credential and its result.
        Assert.Contains("'Bad': 401 Unauthorized", ActivityLog.ReadLastLines(1)[0]);
        await kit.Vm.TestCommand.ExecuteAsync(moved);
        Assert.StartsWith("302", moved!.TestResult);
    }

    [Fact]
    public async Task Body_placement_cannot_be_tested()
    {
        var row = await kit.Add(CredentialKind.ApiKey, "Body", vm =>
        {
            vm.ApiKey = "k";
            // This endpoint is never contacted, because a body placement is refused before any
            // request is sent.
            vm.TestEndpoint = "https://localhost:1/me";
            vm.SelectedPlacement = CredentialPlacementLocation.Body;
            vm.PlacementParameter = "api_key";
            Assert.True(vm.TestPlacementIsBody);
        });
        await kit.Vm.TestCommand.ExecuteAsync(row);
        Assert.Contains("cannot be tested", row!.Error);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task User_login_authorizes_with_pkce_refreshes_disconnects_and_survives_a_restart(bool noBrowser)
    {
        string? challenge = null;
        using var server = new TinyServer((r, form) =>
        {
            var q = HttpUtility.ParseQueryString(r.Url!.Query);
            switch (r.Url!.AbsolutePath)
            {
                case "/authorize":
                    // The challenge is kept so the token step can check the verifier against it.
                    challenge = q["code_challenge"];
                    // state is echoed back unchanged, as the callback is expected to match it.
                    return new Reply(302, Location: $"{q["redirect_uri"]}?code=c1&state={Uri.EscapeDataString(q["state"]!)}");
                case "/token" when form["grant_type"] == "authorization_code":
                    // S256 check: base64url of the SHA-256 of the verifier, without padding, must
                    // equal the challenge sent to /authorize.
                    var s256 = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? "")))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    return form["code"] == "c1" && s256 == challenge ? new Reply(200, Token("a1", "r1")) : new Reply(400, new { error = "invalid_grant" });
                case "/token" when form["grant_type"] == "refresh_token" && form["refresh_token"] == "r1":
                    return new Reply(200, Token("a2", "r2"));
                default: return new Reply(400, new { error = "invalid_request" });
            }
        });
        var row = await kit.Add(CredentialKind.OAuth2, "Mail", vm =>
        {
            vm.ClientId = "app";
            vm.AuthorizationEndpoint = server.Base + "/authorize";
            vm.TokenEndpoint = server.Base + "/token";
            vm.Scopes = "mail.read";
            Assert.StartsWith("http://127.0.0.1:", vm.RedirectUri);
        });

        kit.Launcher.NoBrowser = noBrowser;
        // Connect is not awaited yet, because it finishes only when the callback arrives.
        var connect = kit.Vm.ConnectCommand.ExecuteAsync(row);
        if (noBrowser)
        {
            // The failure is shown with the address, and the sign-in still completes when the user opens it by hand.
            Assert.Contains("No browser", kit.Vm.Status);
            // With no browser, the test opens the sign-in address itself, and HttpClient follows
            // the 302 to the loopback callback.
            await new HttpClient().GetAsync(kit.Vm.SignInUrl);
        }
        await connect;
        // The sign-in address is cleared once the callback has been handled.
        Assert.Equal("", kit.Vm.SignInUrl);
        Assert.True(row!.IsConnected, row.Error);
        Assert.Equal("a1", row.Credential.AccessToken);
        Assert.Contains("Connected · expires", row.StatusDisplay);

        await kit.Vm.RefreshCommand.ExecuteAsync(row);
        Assert.Equal("a2", row.Credential.AccessToken);
        // The refresh rotates r1 to r2, and the restart proves the new refresh token was written
        // to the vault.
        Assert.Equal("r2", kit.Restart().Credentials.Single().Credential.RefreshToken);

        await kit.Vm.DisconnectCommand.ExecuteAsync(row);
        Assert.Null(kit.Restart().Credentials.Single().Credential.AccessToken);
    }

    [Theory]
    [InlineData("approve", null)]
    [InlineData("expired_token", "expired")]
    [InlineData("access_denied", "denied")]
    public async Task Device_code_shows_the_code_and_polls_until_granted_denied_or_expired(string outcome, string? error)
    {
        var polls = 0;
        // The first poll sets polls to 1 and gets authorization_pending. The second makes polls 2,
        // so it falls through to the outcome. With interval 1 this takes at least a second.
        using var server = new TinyServer((r, form) => r.Url!.AbsolutePath switch
        {
            "/device" => new Reply(200, new { device_code = "d1", user_code = "WDJB-MJHT", verification_uri = "http://127.0.0.1/activate", interval = 1, expires_in = 60 }),
            "/token" when form["device_code"] == "d1" && ++polls < 2 => new Reply(400, new { error = "authorization_pending" }),
            "/token" when outcome == "approve" => new Reply(200, Token("dev-token")),
            _ => new Reply(400, new { error = outcome })
        });
        var row = await kit.Add(CredentialKind.DeviceCode, "TV", vm =>
        {
            vm.ClientId = "tv";
            vm.DeviceAuthorizationEndpoint = server.Base + "/device";
            vm.TokenEndpoint = server.Base + "/token";
        });

        var connecting = kit.Vm.ConnectCommand.ExecuteAsync(row);
        // Waits up to 50 × 20 ms = 1 s for the pending state before checking the shown code.
        for (var i = 0; i < 50 && !row!.IsPendingDeviceCode; i++) await Task.Delay(20);
        Assert.Equal("Enter WDJB-MJHT at http://127.0.0.1/activate", row!.DeviceStatusFull);
        kit.Launcher.NoBrowser = true; // the row's "Enter code" button with no browser: shown, not thrown
        // Connect on a row already waiting for a device code reopens the verification address
        // instead of starting again. With no browser, the address is shown in SignInUrl.
        await kit.Vm.ConnectCommand.ExecuteAsync(row);
        Assert.Equal("http://127.0.0.1/activate", kit.Vm.SignInUrl);
        await connecting;

        Assert.False(row.IsPendingDeviceCode);
        if (error is null) Assert.Equal("dev-token", row.Credential.AccessToken);
        else Assert.Contains(error, row.Error);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Client_credentials_are_sent_as_the_checkbox_says_and_minted_again_when_aged_out(bool inBody)
    {
        var minted = 0;
        using var server = new TinyServer((r, form) =>
        {
            // /me accepts only the token minted last, cc{minted}.
            if (r.Url!.AbsolutePath == "/me") return Protected(r, $"cc{minted}");
            var basic = r.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("svc:pw"));
            var body = form["client_id"] == "svc" && form["client_secret"] == "pw";
            // Exactly one of Basic auth or the body fields must be sent, as SecretInBody says.
            // Sending both or neither is refused.
            return form["grant_type"] == "client_credentials" && (inBody ? body && !basic : basic && !body)
                ? new Reply(200, Token($"cc{++minted}", expires: 30))
                : new Reply(401, new { error = "invalid_client" });
        });
        var row = await kit.Add(CredentialKind.ClientCredentials, "Service", vm =>
        {
            vm.ClientId = "svc";
            vm.ClientSecret = "pw";
            vm.SecretInBody = inBody;
            vm.TokenEndpoint = server.Base + "/token";
            vm.TestEndpoint = server.Base + "/me";
        });

        await kit.Vm.TestCommand.ExecuteAsync(row);               // mints on first use
        Assert.Equal("200 OK", row!.TestResult);
        // An expiry of now counts as aged out, so the next test mints cc2 instead of reusing cc1.
        row.Credential.AccessTokenExpiresUtc = DateTimeOffset.UtcNow;  // aged out
        await kit.Vm.TestCommand.ExecuteAsync(row);
        Assert.Equal(2, minted);
        Assert.Equal("200 OK", row.TestResult);
        Assert.Equal("cc2", kit.Restart().Credentials.Single().Credential.AccessToken);
    }

    [Fact]
    public async Task Service_account_signs_its_own_token_request_and_a_bad_key_is_refused()
    {
        using var rsa = RSA.Create(2048);
        string? subject = null;
        using var server = new TinyServer((r, form) =>
        {
            // A missing assertion becomes "..", which still splits into three parts, so the
            // indexing below holds.
            var parts = (form["assertion"] ?? "..").Split('.');
            // RS256 check: a PKCS#1 SHA-256 signature over "header.payload" with the test's own
            // key.
            var signed = rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The sub claim is captured to check that ServiceAccountSubject reaches the assertion.
            subject = JsonDocument.Parse(FromBase64Url(parts[1])).RootElement.TryGetProperty("sub", out var s) ? s.GetString() : null;
            return form["grant_type"] == "urn:ietf:params:oauth:grant-type:jwt-bearer" && signed
                ? new Reply(200, Token("sa-token")) : new Reply(400, new { error = "invalid_grant" });
        });
        var key = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["client_email"] = "bot@example.iam.gserviceaccount.com", ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["token_uri"] = server.Base + "/token"
        });

        Assert.Null(await kit.Add(CredentialKind.ServiceAccount, "Drive", vm => vm.ServiceAccountJson = "{ not json"));
        Assert.Contains("not valid JSON", kit.Vm.Status);
        var row = await kit.Add(CredentialKind.ServiceAccount, "Drive", vm =>
        {
            vm.ServiceAccountJson = key;
            vm.ServiceAccountSubject = "ann@example.com";
            vm.Scopes = "https://www.googleapis.com/auth/drive";
        });
        // The key JSON is cleared from the form after saving.
        Assert.Equal("", kit.Vm.ServiceAccountJson);

        await kit.Vm.ConnectCommand.ExecuteAsync(row);
        Assert.Equal("sa-token", row!.Credential.AccessToken);
        Assert.Equal("ann@example.com", subject);
    }

    /// <summary>
    /// Restores padding to a multiple of 4. Length 10 gets (4 − 2) % 4 = 2 "=" signs; length 8 gets
    /// none.
    /// </summary>
    private static byte[] FromBase64Url(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    [Fact]
    public async Task Token_exchange_reads_token_and_expiry_by_dot_path()
    {
        using var server = new TinyServer((r, _) => r.Headers["X-Login"] == "Key abc"
            ? new Reply(200, new { data = new { token = "ex1", ttl = 120 } })
            : new Reply(401));
        var row = await kit.Add(CredentialKind.TokenExchange, "Legacy", vm =>
        {
            vm.ExchangeEndpoint = server.Base + "/login";
            vm.ExchangeApiKey = "abc";
            vm.ExchangeHeaderName = "X-Login";
            vm.ExchangeValuePrefix = "Key ";
            vm.TokenPath = "data.token";
            vm.ExpiryPath = "data.ttl";
        });
        await kit.Vm.RefreshCommand.ExecuteAsync(row);
        Assert.Equal("ex1", row!.Credential.AccessToken);
        // ttl is 120 s. The range allows for time spent in the request and for rounding down.
        Assert.InRange(row.Credential.AccessTokenExpiresUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(121));

        // The record is changed directly, so the next exchange sends the wrong key and gets 401.
        row.Credential.ExchangeApiKey = "wrong";
        await kit.Vm.RefreshCommand.ExecuteAsync(row);
        Assert.Contains("401", row.Error);
    }

    [Fact]
    public async Task Delete_is_refused_while_a_route_uses_the_credential_and_cancel_leaves_edit_mode()
    {
        var row = await kit.Add(CredentialKind.ApiKey, "Used", vm => vm.ApiKey = "k");
        var route = new RouteMapping { Name = "gmail" };
        route.Credentials.Add(new RouteCredential { CredentialId = row!.Credential.Id });
        // The route is added straight to the cache, so the view model only sees it through the
        // shared store.
        kit.Cache.Current.Routes.Add(route);

        await kit.Vm.DeleteCommand.ExecuteAsync(row);
        Assert.Single(kit.Vm.Credentials);
        Assert.Contains("route 'gmail'", kit.Vm.Status);

        kit.Vm.EditCommand.Execute(row);
        Assert.True(kit.Vm.IsEditMode);
        kit.Vm.CancelEditCommand.Execute(null);
        Assert.False(kit.Vm.IsEditMode);
        Assert.Equal("", kit.Vm.Name);

        // Once no route refers to the credential, delete goes through and is saved.
        kit.Cache.Current.Routes.Clear();
        await kit.Vm.DeleteCommand.ExecuteAsync(row);
        Assert.Empty(kit.Restart().Credentials);
    }

    /// <summary>
    /// Plain http is allowed only for localhost and 127.0.0.1. Any scheme other than http or https
    /// is refused.
    /// </summary>
    [Theory]
    [InlineData("https://api.example.com/me", true)]
    [InlineData("http://localhost:8080/me", true)]
    [InlineData("http://127.0.0.1/me", true)]
    [InlineData("http://api.example.com/me", false)]
    [InlineData("ftp://localhost/me", false)]
    public void Test_endpoint_must_be_https_or_local_http(string url, bool allowed) =>
        Assert.Equal(allowed, CredentialTokenService.CheckTestEndpoint(url) is null);

    [Fact]
    public async Task Attacher_puts_the_secret_in_a_header_or_a_json_or_form_body_field()
    {
        var credential = new CredentialRecord { Name = "k", ApiKey = "s3" };
        var header = new HttpRequestMessage(HttpMethod.Get, "http://x/");
        Assert.True(CredentialAttacher.Apply(header, credential));
        // Without a placement, the key goes in Authorization with the "Bearer " prefix.
        Assert.Equal("Bearer s3", header.Headers.GetValues("Authorization").Single());

        var json = new HttpRequestMessage(HttpMethod.Post, "http://x/") { Content = new StringContent("{\"q\":1}", Encoding.UTF8, "application/json") };
        Assert.True(CredentialAttacher.Apply(json, credential, new CredentialPlacement { Location = CredentialPlacementLocation.Body, Name = "key", ValuePrefix = "" }));
        // A JSON body gets the field added to its object, and a form body gets one more pair.
        Assert.Equal("{\"q\":1,\"key\":\"s3\"}", await json.Content!.ReadAsStringAsync());

        var form = new HttpRequestMessage(HttpMethod.Post, "http://x/") { Content = new FormUrlEncodedContent([new("q", "1")]) };
        Assert.True(CredentialAttacher.Apply(form, credential, new CredentialPlacement { Location = CredentialPlacementLocation.Body, Name = "key", ValuePrefix = "" }));
        Assert.Equal("q=1&key=s3", await form.Content!.ReadAsStringAsync());

        var text = new HttpRequestMessage(HttpMethod.Post, "http://x/") { Content = new StringContent("plain") };
        // Plain text and binary bodies are left byte for byte as they were, and Apply returns
        // false.
        Assert.False(CredentialAttacher.Apply(text, credential, new CredentialPlacement { Location = CredentialPlacementLocation.Body, Name = "key" }));
        Assert.Equal("plain", await text.Content!.ReadAsStringAsync());
        var binary = new HttpRequestMessage(HttpMethod.Post, "http://x/") { Content = new ByteArrayContent([0xFF, 0x00, 0x80]) };
        Assert.False(CredentialAttacher.Apply(binary, credential, new CredentialPlacement { Location = CredentialPlacementLocation.Body, Name = "key" }));
        Assert.Equal(new byte[] { 0xFF, 0x00, 0x80 }, await binary.Content!.ReadAsByteArrayAsync());
        // An OAuth2 record without an access token has nothing to attach, so Apply returns false.
        Assert.False(CredentialAttacher.Apply(new HttpRequestMessage(), new CredentialRecord { Kind = CredentialKind.OAuth2 }));
    }
}
