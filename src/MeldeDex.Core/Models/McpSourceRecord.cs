namespace MeldeDex.Core.Models;

/// <summary>Where an MCP source lives.</summary>
public enum McpSourceKind { Route, Url, ApiBridge }

/// <summary>How to speak to an MCP server: probe streamable HTTP then fall back to SSE, or one of them.</summary>
public enum McpTransport { Auto, StreamableHttp, Sse }

/// <summary>An MCP server whose tools a funnel pools.</summary>
public sealed partial class McpSourceRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Prefixes every name this source contributes: "gh" makes "create_issue" reach the agent as "gh__create_issue".</summary>
    public string Prefix { get; set; } = "";
    public McpSourceKind Kind { get; set; } = McpSourceKind.Url;
    public McpTransport Transport { get; set; } = McpTransport.Auto;

    /// <summary>Kind Route: the route whose upstream is the server and whose credentials are attached.</summary>
    public Guid? RouteId { get; set; }
    /// <summary>Kind Url: the server's endpoint.</summary>
    public string? Url { get; set; }
    /// <summary>Kind ApiBridge: the bridge whose manifest lists the tools.</summary>
    public Guid? BridgeId { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>What the last successful refresh found.</summary>
    public List<McpCatalogEntry> Tools { get; set; } = [];
    public List<McpCatalogEntry> Resources { get; set; } = [];
    public List<McpCatalogEntry> Prompts { get; set; } = [];
    public DateTimeOffset? CheckedUtc { get; set; }
    /// <summary>Why the last refresh failed; null after a successful one.</summary>
    public string? LastError { get; set; }

    /// <summary>Null when <paramref name="url"/> may be a URL source: https, or http on this machine; else why not.</summary>
    public static string? CheckUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "Enter the server's URL";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return $"'{url.Trim()}' is not an http:// or https:// URL";
        return uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback
            ? "Plain http is only allowed on localhost — use https"
            : null;
    }

    /// <summary>"GitHub Tools" → "github_tools": lower-case letters and digits joined by single underscores.</summary>
    public static string ToPrefix(string? text) => Normalize(text, '_');

    /// <summary>The lower-case ASCII letters and digits of <paramref name="text"/>, every run of other characters between them one <paramref name="joiner"/>
    /// (also the funnel and bridge slugs).</summary>
    internal static string Normalize(string? text, char joiner)
    {
        var chars = (text ?? "").Trim().ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : joiner);
        return string.Join(joiner, new string(chars.ToArray()).Split(joiner, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Null when <paramref name="prefix"/> may be a new source's prefix, else why not.</summary>
    public static string? CheckPrefix(string prefix, IEnumerable<McpSourceRecord> existing)
    {
        if (ToPrefix(prefix).Length == 0)
            return "The tool prefix needs at least one letter or digit";
        if (prefix != ToPrefix(prefix))
            return $"The tool prefix may only hold lower-case letters, digits and single '_', e.g. '{ToPrefix(prefix)}'";
        var clash = existing.FirstOrDefault(s => string.Equals(s.Prefix, prefix, StringComparison.OrdinalIgnoreCase));
        return clash is null ? null : $"The prefix '{prefix}' is already used by source '{clash.Name}'";
    }
}

/// <summary>One tool, resource or prompt a source offers.</summary>
public sealed class McpCatalogEntry
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>Resources only: the resource's URI, which identifies it.</summary>
    public string? Uri { get; set; }

    /// <summary>What a funnel's ticks refer to: the URI of a resource, else the name.</summary>
    public string Key => Uri ?? Name;
}
