/*
 * Backs one row of the sources grid, built from a McpSourceRecord and the ConfigStore. The target
 * text and the missing-target check are worked out once at construction, while the status texts
 * read the record on each access. The row raises no change events for the record's catalog, so the
 * tab replaces the row after a refresh. Toggling Enabled writes the record and reports through
 * onChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>One row of the Sources grid: where the server lives, what the last refresh found, enabled.</summary>
public sealed partial class McpSourceItemViewModel : ObservableObject
{
    private readonly Action<string> _onChanged;
    private readonly string? _missing;

    public McpSourceItemViewModel(ConfigStore store, McpSourceRecord record, Action<string> onChanged)
    {
        Record = record;
        _onChanged = onChanged;
        // A non-null reason from MissingTarget marks the row orphaned and leaves Target empty,
        // which keeps the lookups below from running against a route, upstream or bridge that is
        // gone.
        _missing = McpCatalogReader.MissingTarget(record, store);
        Target = _missing is not null ? "" : record.Kind switch
        {
            McpSourceKind.Route => store.Routes.First(r => r.Id == record.RouteId) is var route
                ? $"route {route.PathPrefix} → {store.Upstreams.First(u => u.Id == route.UpstreamId).BaseUrl}" : "",
            McpSourceKind.ApiBridge => "bridge /api-mcp/" + store.ApiBridges.First(b => b.Id == record.BridgeId).Slug,
            _ => record.Url ?? "",
        };
    }

    public McpSourceRecord Record { get; }
    public string Title => Record.Name;
    /// <summary>The route, URL or bridge the server is reached at.</summary>
    public string Target { get; }
    public bool IsOrphan => _missing is not null;
    public string OrphanText => "⚠ " + _missing;
    public string Prefix => Record.Prefix + "__";

    public string KindLabel => Record.Kind switch
    {
        McpSourceKind.Route => "Route · " + TransportLabel,
        McpSourceKind.Url => "URL · " + TransportLabel,
        _ => "API bridge · manifest",
    };

    private string TransportLabel => Record.Transport switch
    {
        McpTransport.StreamableHttp => "Streamable HTTP",
        McpTransport.Sse => "SSE",
        _ => "Auto",
    };

    /// <summary>True unless the last refresh found the server: never checked, failed, or its route/bridge is gone.</summary>
    public bool IsNotFound => IsOrphan || Record.LastError is not null || Record.CheckedUtc is null;

    /// <summary>
    /// Checks run in order: an orphan reads "Not found" even if it was refreshed before, and a
    /// never-checked source is reported before any error.
    /// </summary>
    public string StatusLine => IsOrphan ? "Not found"
        : Record.CheckedUtc is null ? "Not checked yet — press Refresh"
        : Record.LastError is not null ? "Failed"
        : "Found " + Summary(Record);

    /// <summary>
    /// The subtitle shows the missing reason, else the last error, else the local check time, else
    /// nothing.
    /// </summary>
    public string Subtitle => IsOrphan ? _missing!
        : Record.LastError ?? (Record.CheckedUtc is { } at ? $"checked {at.ToLocalTime():yyyy-MM-dd HH:mm}" : "");

    public bool HasSubtitle => Subtitle.Length > 0;

    /// <summary>The tool names the last refresh found, prefixed as agents see them.</summary>
    public string ToolSummary => string.Join(", ", Record.Tools.Select(t => Prefix + t.Name));

    public bool Enabled
    {
        get => Record.Enabled;
        set
        {
            if (Record.Enabled == value)
                return;
            Record.Enabled = value;
            OnPropertyChanged();
            // Disabling only flips the record's flag; funnel entries stay, so enabling it again
            // restores the earlier pooling.
            _onChanged(value ? $"Source '{Record.Name}' pooled again" : $"Source '{Record.Name}' disabled in every funnel");
        }
    }

    /// <summary>"3 tools · 1 resource · 2 prompts".</summary>
    public static string Summary(McpSourceRecord record) =>
        $"{ManifestCheck.Count(record.Tools.Count, "tool")} · {ManifestCheck.Count(record.Resources.Count, "resource")} · {ManifestCheck.Count(record.Prompts.Count, "prompt")}";
}
