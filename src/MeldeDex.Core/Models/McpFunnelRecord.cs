namespace MeldeDex.Core.Models;

/// <summary>How a funnel reads the ticks of one list of a source: everything, only the ticked, or all but the ticked.</summary>
public enum McpSelectionMode { All, Include, Exclude }

/// <summary>An MCP funnel: one endpoint over several sources.</summary>
public sealed partial class McpFunnelRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>The last path segment of the funnel's endpoint, /mcp/{Slug}.</summary>
    public string Slug { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public ProxyKeyRecord ProxyKey { get; set; } = ProxyKeyRecord.Create(TimeSpan.FromDays(90));
    public Guid? FilterProfileId { get; set; }
    /// <summary>The funnel's own filter steps (read by the Filters tab).</summary>
    public List<FunnelFilter> Filters { get; set; } = [];
    /// <summary>Per source: whether it is pooled, its own profile and what of it is exposed.</summary>
    public List<McpFunnelSource> Sources { get; set; } = [];

    public string Endpoint => "/mcp/" + Slug;

    /// <summary>"Coding Agent" → "coding-agent": lower-case letters and digits joined by single dashes.</summary>
    public static string ToSlug(string? text) => McpSourceRecord.Normalize(text, '-');

    /// <summary>Null when <paramref name="slug"/> may be a new funnel's slug, else why not.</summary>
    public static string? CheckSlug(string slug, IEnumerable<McpFunnelRecord> existing)
    {
        if (ToSlug(slug).Length == 0)
            return "The endpoint slug needs at least one letter or digit";
        if (slug != ToSlug(slug))
            return $"The endpoint slug may only hold lower-case letters, digits and single dashes, e.g. '{ToSlug(slug)}'";
        return existing.Any(f => f.Slug == slug) ? $"The endpoint /mcp/{slug} is already taken" : null;
    }
}

/// <summary>One source as a funnel uses it.</summary>
public sealed class McpFunnelSource
{
    public Guid SourceId { get; set; }
    public bool Pooled { get; set; }
    /// <summary>This source's own profile; null follows the funnel's.</summary>
    public Guid? FilterProfileId { get; set; }
    public McpSelection Tools { get; set; } = new();
    public McpSelection Resources { get; set; } = new();
    public McpSelection Prompts { get; set; } = new();
}

/// <summary>A selection mode and the ticked keys it reads.</summary>
public sealed class McpSelection
{
    public McpSelectionMode Mode { get; set; } = McpSelectionMode.All;
    public List<string> Ticked { get; set; } = [];

    /// <summary>Whether the entry with <paramref name="key"/> is exposed.</summary>
    public bool Exposes(string key) => Mode switch
    {
        McpSelectionMode.Include => Ticked.Contains(key),
        McpSelectionMode.Exclude => !Ticked.Contains(key),
        _ => true,
    };
}
