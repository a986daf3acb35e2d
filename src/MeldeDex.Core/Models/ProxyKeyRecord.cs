using System.Security.Cryptography;

namespace MeldeDex.Core.Models;

/// <summary>The key an agent sends (X-Proxy-Key header) to use a route, funnel or bridge.
/// A key past <see cref="ExpiresUtc"/> is refused with 403.</summary>
public sealed class ProxyKeyRecord
{
    public string Key { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }

    /// <summary>A new random key valid for <paramref name="validity"/> from now (null = never expires).</summary>
    public static ProxyKeyRecord Create(TimeSpan? validity)
    {
        var now = DateTimeOffset.UtcNow;
        return new ProxyKeyRecord { Key = NewKey(), CreatedUtc = now, ExpiresUtc = now + validity };
    }

    /// <summary>Replaces the key in place with a fresh one, keeping the same validity span.</summary>
    public void Regenerate()
    {
        var validity = ExpiresUtc - CreatedUtc;
        CreatedUtc = DateTimeOffset.UtcNow;
        Key = NewKey();
        ExpiresUtc = CreatedUtc + validity;
    }

    public bool IsExpiredAt(DateTimeOffset now) => ExpiresUtc is { } expires && expires <= now;

    private static string NewKey() =>
        "mdx_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
