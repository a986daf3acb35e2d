/*
 * Backs one funnel row and its detail panel, reading and writing the McpFunnelRecord it wraps and
 * reporting each change through onChanged. A ProxyKeyEditorViewModel and a
 * FilterProfilePickerViewModel edit the record's key and profile. The key editor's change events
 * are relayed so the client config JSON and the key date redraw. The pooled-sources text is
 * computed from the shared ConfigStore on every read, so the tab must call RaisePoolsChanged after
 * sources or pooling change.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One row of the Funnels grid, and the details shown when it is selected.</summary>
public sealed partial class McpFunnelItemViewModel : ObservableObject
{
    /// <summary>
    /// Relaxed escaping leaves characters such as non-ASCII letters, &amp; and &lt; unescaped in
    /// the config text the user copies.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly ConfigStore _store;
    private readonly Action<string> _onChanged;

    public McpFunnelItemViewModel(ConfigStore store, McpFunnelRecord record, string listenBase, Action<string> onChanged)
    {
        _store = store;
        Record = record;
        _onChanged = onChanged;
        Endpoint = listenBase + record.Endpoint;
        ProxyKey = new ProxyKeyEditorViewModel(record.ProxyKey, onChanged);
        // The client entry shows DisplayKey, so both a reveal and a regenerated key must redraw
        // it; only a new Key changes the creation date.
        ProxyKey.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ProxyKeyEditorViewModel.DisplayKey) or nameof(ProxyKeyEditorViewModel.Key))
                OnPropertyChanged(nameof(McpClientEntry));
            if (e.PropertyName is nameof(ProxyKeyEditorViewModel.Key))
                OnPropertyChanged(nameof(KeyCreatedText));
        };
        FilterProfile = new FilterProfilePickerViewModel(store, () => record.FilterProfileId, id => record.FilterProfileId = id, onChanged);
    }

    public McpFunnelRecord Record { get; }
    public string Name => Record.Name;
    /// <summary>The full local endpoint, http://127.0.0.1:{port}/mcp/{slug}.</summary>
    public string Endpoint { get; }
    public ProxyKeyEditorViewModel ProxyKey { get; }
    public FilterProfilePickerViewModel FilterProfile { get; }
    public string KeyCreatedText => $"created {Record.ProxyKey.CreatedUtc.ToLocalTime():yyyy-MM-dd}";

    /// <summary>
    /// Pooled sources come from the store in store order, kept only where this funnel has an entry
    /// for them with Pooled set.
    /// </summary>
    private IEnumerable<McpSourceRecord> Pooled =>
        _store.McpSources.Where(s => Record.Sources.Any(e => e.SourceId == s.Id && e.Pooled));

    /// <summary>"2 sources" or "nothing yet".</summary>
    public string PoolsText => Pooled.Count() is var n and > 0 ? ManifestCheck.Count(n, "source") : "nothing yet";
    public string PoolsTip => string.Join("\n", Pooled.Select(s => s.Enabled ? s.Name : s.Name + " (disabled)"));

    /// <summary>The entry for a client's MCP config: the endpoint and the X-Proxy-Key header, the key masked until Show.</summary>
    public string McpClientEntry => ClientEntryJson(Record.Slug, Endpoint, ProxyKey.DisplayKey);

    /// <summary>An MCP client config entry for the endpoint <paramref name="url"/> with the X-Proxy-Key header (funnels and bridges).</summary>
    internal static string ClientEntryJson(string server, string url, string key) => new JsonObject
    {
        ["mcpServers"] = new JsonObject
        {
            [server] = new JsonObject
            {
                ["type"] = "http",
                ["url"] = url,
                ["headers"] = new JsonObject { ["X-Proxy-Key"] = key },
            },
        },
    }.ToJsonString(Indented);

    public bool Enabled
    {
        get => Record.Enabled;
        set
        {
            if (Record.Enabled == value)
                return;
            Record.Enabled = value;
            OnPropertyChanged();
            _onChanged(value ? $"Funnel {Record.Endpoint} serving" : $"Funnel {Record.Endpoint} stopped — not served until enabled again");
        }
    }

    /// <summary>
    /// Pool text and tip are not cached, so this only tells the view to read them again.
    /// </summary>
    public void RaisePoolsChanged()
    {
        OnPropertyChanged(nameof(PoolsText));
        OnPropertyChanged(nameof(PoolsTip));
    }
}
