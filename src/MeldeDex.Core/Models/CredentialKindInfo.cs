/*
 * Describes each credential kind for the Credentials tab with a long label, a short label for
 * pickers and a one-line description, all held in one fixed list that lookups search by kind.
 */
namespace MeldeDex.Core.Models;

/// <summary>A credential kind as the Credentials tab offers it.</summary>
public sealed record CredentialKindInfo(CredentialKind Value, string Label, string Short, string Description)
{
    /// <summary>
    /// Each of the six CredentialKind values has exactly one entry here.
    /// </summary>
    public static IReadOnlyList<CredentialKindInfo> All { get; } =
    [
        new(CredentialKind.OAuth2, "OAuth2 (user login)", "OAuth2",
            "Authorized in your browser; the token is refreshed automatically before it expires."),
        new(CredentialKind.DeviceCode, "OAuth2 device code", "Device code",
            "The provider shows a short code that you enter on any device. No redirect URI to register."),
        new(CredentialKind.ApiKey, "API key", "API key",
            "A static key you paste in. No authorization flow, no expiry, nothing to refresh."),
        new(CredentialKind.ClientCredentials, "OAuth2 client credentials", "Client credentials",
            "The app signs in as itself: a token is minted from the client secret and minted again when it ages out."),
        new(CredentialKind.ServiceAccount, "Google service account", "Service account",
            "A downloaded JSON key signs its own token requests. No browser, no user."),
        new(CredentialKind.TokenExchange, "Token exchange", "Token exchange",
            "An API key or JSON body is posted to a login endpoint, and the token is read out of the answer.")
    ];

    /// <summary>
    /// Searches All in order. First throws InvalidOperationException for a kind with no entry, such
    /// as an int cast outside the enum. A new CredentialKind member therefore needs an entry in
    /// All, or both this method and ShortLabel will fail for it.
    /// </summary>
    public static CredentialKindInfo Of(CredentialKind kind) => All.First(k => k.Value == kind);

    /// <summary>The short label shown next to a credential's name in pickers.</summary>
    public static string ShortLabel(CredentialKind kind) => Of(kind).Short;
}
