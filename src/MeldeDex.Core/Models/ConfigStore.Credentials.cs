namespace MeldeDex.Core.Models;

/// <summary>The Credentials tab's part of the configuration.</summary>
public sealed partial class ConfigStore
{
    /// <summary>Loopback port of the OAuth2 redirect URI http://127.0.0.1:{port}/callback.</summary>
    public int OAuthRedirectPort { get; set; } = 7531;
}
