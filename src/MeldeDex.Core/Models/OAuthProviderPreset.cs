namespace MeldeDex.Core.Models;

/// <summary>Known endpoints of an OAuth2 provider, to prefill the form.</summary>
public sealed record OAuthProviderPreset(string Key, string DisplayName, string Hint,
    string? Authority = null, string? AuthorizationEndpoint = null, string? TokenEndpoint = null,
    string? DeviceAuthorizationEndpoint = null, string? Scopes = null, string? ExtraParams = null)
{
    public static IReadOnlyList<OAuthProviderPreset> All { get; } =
    [
        new("custom", "Custom", "Fill in an authority (OIDC discovery) or the endpoints yourself."),
        new("google", "Google", "Google Cloud Console → APIs & Services → Credentials → OAuth client ID (Desktop app). access_type=offline asks for a refresh token.",
            "https://accounts.google.com", "https://accounts.google.com/o/oauth2/v2/auth", "https://oauth2.googleapis.com/token",
            "https://oauth2.googleapis.com/device/code", "openid email", "access_type=offline&prompt=consent"),
        new("microsoft", "Microsoft Entra ID", "App registrations → your app → Authentication → add a Mobile and desktop platform with the redirect URI below. offline_access gives a refresh token.",
            "https://login.microsoftonline.com/common/v2.0", Scopes: "openid offline_access"),
        new("github", "GitHub", "Settings → Developer settings → OAuth Apps. Enable device flow on the app to use the device code kind.",
            AuthorizationEndpoint: "https://github.com/login/oauth/authorize", TokenEndpoint: "https://github.com/login/oauth/access_token",
            DeviceAuthorizationEndpoint: "https://github.com/login/device/code", Scopes: "repo"),
    ];

    public override string ToString() => DisplayName;
}
