namespace MeldeDex.Core.Models;

/// <summary>An API bridge: a route served as MCP tools by its manifest.</summary>
public sealed partial class ApiBridgeRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>The last path segment of the bridge's endpoint, /api-mcp/{Slug}.</summary>
    public string Slug { get; set; } = "";

    /// <summary>The route every tool call goes through; null or a deleted route leaves the bridge unconfigured.</summary>
    public Guid? RouteId { get; set; }

    /// <summary>The manifest (JSON) describing the tools, prompts, skills and instructions served.</summary>
    public string ManifestJson { get; set; } = "";

    /// <summary>
    /// A bridge that is on is still served only while ConfigStore.ApiBridgesEnabled is set, which
    /// is off by default.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Each new bridge gets its own proxy key, valid for 90 days from creation.
    /// </summary>
    public ProxyKeyRecord ProxyKey { get; set; } = ProxyKeyRecord.Create(TimeSpan.FromDays(90));
    public Guid? FilterProfileId { get; set; }

    /// <summary>Headers sent on every call this bridge makes, ahead of a tool's own.</summary>
    public List<ApiBridgeHeader> Headers { get; set; } = [];

    /// <summary>"My API v2" → "my-api-v2": lower-case letters and digits joined by single dashes.</summary>
    public static string ToSlug(string? text) => McpSourceRecord.Normalize(text, '-');
}

/// <summary>One literal header a bridge sends on every call.</summary>
public sealed class ApiBridgeHeader
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}
