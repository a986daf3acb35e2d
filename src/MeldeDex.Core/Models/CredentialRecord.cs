using System.Text.Json.Serialization;

namespace MeldeDex.Core.Models;

/// <summary>The kinds of secret a credential can hold.</summary>
public enum CredentialKind
{
    OAuth2,
    DeviceCode,
    ApiKey,
    ClientCredentials,
    ServiceAccount,
    TokenExchange
}

/// <summary>What a token-exchange credential trades for its token.</summary>
public enum ExchangeMode
{
    ApiKey,
    JsonBody
}

/// <summary>A credential: an API key or OAuth client with its secrets and tokens.</summary>
public sealed partial class CredentialRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>
    /// The kind decides the secret: ApiKey for the ApiKey kind, AccessToken for every other kind,
    /// TokenExchange included.
    /// </summary>
    public CredentialKind Kind { get; set; } = CredentialKind.ApiKey;

    /// <summary>The static key of an <see cref="CredentialKind.ApiKey"/> credential.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Where the secret goes when nothing else says (Test, and the prefill of a route).</summary>
    public CredentialPlacement DefaultPlacement { get; set; } = CredentialPlacement.BearerHeader();

    /// <summary>Optional URL that answers 200 to an authenticated GET.</summary>
    public string? TestEndpoint { get; set; }

    // ---- OAuth2 client ----
    public string? ProviderPreset { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? Authority { get; set; }
    public string? AuthorizationEndpoint { get; set; }
    public string? TokenEndpoint { get; set; }
    public string? DeviceAuthorizationEndpoint { get; set; }
    public string? Scopes { get; set; }
    /// <summary>
    /// PKCE is on for new OAuth2 credentials.
    /// </summary>
    public bool UsePkce { get; set; } = true;
    /// <summary>Extra token/authorize parameters as a=1&amp;b=2.</summary>
    public string? ExtraParams { get; set; }
    /// <summary>Client id and secret as form fields instead of a Basic header.</summary>
    public bool SecretInBody { get; set; }

    // ---- Google service account ----
    public string? ServiceAccountJson { get; set; }
    public string? ServiceAccountSubject { get; set; }

    // ---- Token exchange ----
    public string? ExchangeEndpoint { get; set; }
    public ExchangeMode ExchangeMode { get; set; } = ExchangeMode.ApiKey;
    public string? ExchangeApiKey { get; set; }
    /// <summary>
    /// Defaults to sending the exchange key as X-Api-Key, with no prefix.
    /// </summary>
    public string? ExchangeHeaderName { get; set; } = "X-Api-Key";
    public string? ExchangeValuePrefix { get; set; }
    public string? ExchangeBody { get; set; }
    /// <summary>
    /// Defaults to reading the token from an "access_token" field of the answer.
    /// </summary>
    public string? TokenPath { get; set; } = "access_token";
    public string? ExpiryPath { get; set; }

    // ---- Tokens (stored in the vault with the record) ----
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    /// <summary>
    /// With no expiry, a present token is never renewed for age. Otherwise renewal starts at expiry
    /// minus margin: expiry 12:00 with a 5-minute margin renews from 11:55.
    /// </summary>
    public DateTimeOffset? AccessTokenExpiresUtc { get; set; }

    /// <summary>True for kinds that get their secret from a token endpoint.</summary>
    [JsonIgnore]
    public bool UsesTokens => Kind != CredentialKind.ApiKey;

    /// <summary>The value that is attached to a request: the API key, or the current access token.</summary>
    [JsonIgnore]
    public string? CurrentSecret => Kind == CredentialKind.ApiKey ? ApiKey : AccessToken;

    /// <summary>True when the access token is missing or expires within <paramref name="margin"/>.</summary>
    public bool TokenNeedsRenewal(DateTimeOffset now, TimeSpan margin) =>
        string.IsNullOrEmpty(AccessToken)
        || (AccessTokenExpiresUtc is { } exp && exp - margin <= now);

    /// <summary>Forgets every token (Disconnect).</summary>
    public void ClearTokens()
    {
        // ApiKey is left alone, so an API key credential keeps its secret after Disconnect.
        AccessToken = null;
        RefreshToken = null;
        AccessTokenExpiresUtc = null;
    }
}
