namespace MeldeDex.Core.Models;

/// <summary>A server that routes forward to.</summary>
public sealed partial class UpstreamRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Absolute http or https URL requests are forwarded to.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Null when <paramref name="url"/> is an absolute http/https URL, else why it is refused.</summary>
    public static string? CheckBaseUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && !string.IsNullOrEmpty(uri.Host)
            ? null
            : $"'{url}' is not an http:// or https:// URL";
}
