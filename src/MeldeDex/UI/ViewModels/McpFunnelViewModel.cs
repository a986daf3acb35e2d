/*
 * Runs the MCP Funnel tab over the ConfigStore held by ConfigStoreCache. It mirrors the store's
 * routes, bridges, sources and funnels into observable collections, edits store records in place,
 * and saves after each change. Item view models built here receive Changed, so their edits redraw
 * every funnel's pools text and trigger a save. Selecting a funnel builds one detail panel per
 * store source, creating a missing funnel entry on the record as it goes. A failed save does not
 * undo the edit in memory; the status text reports it instead.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>A choice in a combo box: a value and how it reads.</summary>
public sealed record McpChoice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>The MCP Funnel tab: the switch, the funnels with their details, and the sources they pool.</summary>
public sealed partial class McpFunnelViewModel : ObservableObject
{
    private readonly ConfigStoreCache _cache;
    /// <summary>
    /// Set while Reload writes IsFunnelEnabled, so loading the stored value is not taken for a user
    /// toggle and saved again.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isFunnelEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedFunnel), nameof(SelectedFunnelTitle))]
    private McpFunnelItemViewModel? _selectedFunnel;

    [ObservableProperty] private string _newFunnelName = "";
    [ObservableProperty] private string _newFunnelSlug = "";
    [ObservableProperty] private ProxyKeyExpiryOption? _newFunnelProxyKeyExpiry = ProxyKeyExpiryOption.Default;

    [ObservableProperty] private string _newSourceName = "";
    [ObservableProperty] private string _newSourceAlias = "";
    [ObservableProperty] private string _newSourceUrl = "";
    [ObservableProperty] private RouteMapping? _newSourceRoute;
    [ObservableProperty] private ApiBridgeRecord? _newSourceBridge;
    [ObservableProperty] private McpChoice<McpTransport>? _newSourceTransport;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRouteSource), nameof(IsUrlSource), nameof(IsBridgeSource))]
    private McpChoice<McpSourceKind>? _newSourceKind;

    public McpFunnelViewModel(ConfigStoreCache configStoreCache)
    {
        _cache = configStoreCache;
        // Index 1 is the URL kind, so a new source starts as URL with Auto transport.
        NewSourceKind = SourceKinds[1];
        NewSourceTransport = Transports[0];
        // The Has and HasNo flags are derived from the counts, so any add, remove or clear must
        // announce them.
        Funnels.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasFunnels)); OnPropertyChanged(nameof(HasNoFunnels)); };
        Sources.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasSources)); OnPropertyChanged(nameof(HasNoSources)); };
        Reload();
    }

    public ObservableCollection<McpFunnelItemViewModel> Funnels { get; } = [];
    public ObservableCollection<McpSourceItemViewModel> Sources { get; } = [];
    public ObservableCollection<McpFunnelSourceItemViewModel> SelectedFunnelSources { get; } = [];
    public ObservableCollection<RouteMapping> Routes { get; } = [];
    public ObservableCollection<ApiBridgeRecord> Bridges { get; } = [];

    public bool HasFunnels => Funnels.Count > 0;
    public bool HasNoFunnels => Funnels.Count == 0;
    public bool HasSources => Sources.Count > 0;
    public bool HasNoSources => Sources.Count == 0;
    public bool HasSelectedFunnel => SelectedFunnel is not null;
    public string SelectedFunnelTitle => SelectedFunnel is { } f ? $"{f.Record.Name} — {f.Record.Endpoint}" : "";

    public IReadOnlyList<ProxyKeyExpiryOption> ProxyKeyExpiryOptions => ProxyKeyExpiryOption.All;

    public IReadOnlyList<McpChoice<McpSourceKind>> SourceKinds { get; } =
        [new(McpSourceKind.Route, "Route (credentialed)"), new(McpSourceKind.Url, "URL (no auth)"), new(McpSourceKind.ApiBridge, "API bridge")];

    public IReadOnlyList<McpChoice<McpTransport>> Transports { get; } =
        [new(McpTransport.Auto, "Auto"), new(McpTransport.StreamableHttp, "Streamable HTTP"), new(McpTransport.Sse, "SSE")];

    public bool IsRouteSource => NewSourceKind?.Value == McpSourceKind.Route;
    public bool IsUrlSource => NewSourceKind?.Value == McpSourceKind.Url;
    public bool IsBridgeSource => NewSourceKind?.Value == McpSourceKind.ApiBridge;

    /// <summary>
    /// Read from the cache on every use rather than kept in a field.
    /// </summary>
    private ConfigStore Store => _cache.Current;

    /// <summary>Re-reads everything from <see cref="ConfigStoreCache.Current"/>.</summary>
    public void Reload()
    {
        _loading = true;
        IsFunnelEnabled = Store.McpFunnelEnabled;
        _loading = false;
        // Clearing the selection empties the detail panels before the rows they belonged to are
        // rebuilt.
        SelectedFunnel = null;
        Reset(Routes, Store.Routes);
        Reset(Bridges, Store.ApiBridges);
        Reset(Sources, Store.McpSources.Select(NewSourceRow));
        Reset(Funnels, Store.McpFunnels.Select(NewFunnelRow));
    }

    [RelayCommand]
    private void Refresh()
    {
        Reload();
        StatusText = $"Read {ManifestCheck.Count(Sources.Count, "source")} and {ManifestCheck.Count(Funnels.Count, "funnel")} from storage";
    }

    partial void OnIsFunnelEnabledChanged(bool value)
    {
        if (_loading)
            return;
        // The store is changed before the save, so a failed save leaves the switch as toggled in
        // memory.
        Store.McpFunnelEnabled = value;
        _ = SaveAsync(value ? "MCP funnel on" : "MCP funnel off");
    }

    partial void OnSelectedFunnelChanged(McpFunnelItemViewModel? value)
    {
        SelectedFunnelSources.Clear();
        if (value is null)
            return;
        // There is one panel per store source, in store order, whether pooled or not. A source the
        // funnel has no entry for gets a new entry holding only its id, added to the record and
        // stored only by a later save.
        foreach (var source in Store.McpSources)
        {
            var entry = value.Record.Sources.FirstOrDefault(s => s.SourceId == source.Id);
            if (entry is null)
                value.Record.Sources.Add(entry = new McpFunnelSource { SourceId = source.Id });
            SelectedFunnelSources.Add(new McpFunnelSourceItemViewModel(Store, source, entry, Changed));
        }
    }

    // ---- sources ----

    [RelayCommand]
    private async Task AddSource()
    {
        var name = NewSourceName.Trim();
        // Without an alias, the prefix is derived from the trimmed name by
        // McpSourceRecord.ToPrefix.
        var prefix = NewSourceAlias.Trim().Length > 0 ? NewSourceAlias.Trim() : McpSourceRecord.ToPrefix(name);
        var record = new McpSourceRecord { Name = name, Prefix = prefix, Transport = NewSourceTransport?.Value ?? McpTransport.Auto };
        // Checks run in order and the first message wins: the name, then the prefix against
        // existing sources, then what the chosen kind needs. A route or bridge kind whose pick is
        // made falls to the null arm; a URL is always checked by CheckUrl.
        var error = name.Length == 0 ? "Give the source a name"
            : McpSourceRecord.CheckPrefix(prefix, Store.McpSources)
            ?? NewSourceKind?.Value switch
            {
                null => "Pick the kind of source",
                McpSourceKind.Route when NewSourceRoute is null => "Pick the route the server is reached through",
                McpSourceKind.ApiBridge when NewSourceBridge is null => "Pick one of the API to MCP tab's bridges",
                McpSourceKind.Url => McpSourceRecord.CheckUrl(NewSourceUrl),
                _ => null,
            };
        if (error is not null)
        {
            StatusText = "Source not added: " + error;
            return;
        }
        // Only the field of the chosen kind is kept and the other two are set to null, so a pick
        // left over in another kind's field is not stored.
        record.Kind = NewSourceKind!.Value;
        record.RouteId = record.Kind == McpSourceKind.Route ? NewSourceRoute!.Id : null;
        record.BridgeId = record.Kind == McpSourceKind.ApiBridge ? NewSourceBridge!.Id : null;
        record.Url = record.Kind == McpSourceKind.Url ? NewSourceUrl.Trim() : null;
        Store.McpSources.Add(record);
        Sources.Add(NewSourceRow(record));
        OnSelectedFunnelChanged(SelectedFunnel); // an open funnel's details list the new source too
        // Kind, transport, route and bridge picks stay as they were for the next source.
        NewSourceName = NewSourceAlias = NewSourceUrl = "";
        await SaveAsync($"Source '{name}' added — press Refresh to read what it offers");
    }

    [RelayCommand]
    private async Task RefreshSource(McpSourceItemViewModel? row)
    {
        if (row is null)
            return;
        StatusText = await RefreshOneAsync(row);
        // SaveAsync sets the same message again, adding the save error if saving fails.
        await SaveAsync(StatusText);
    }

    [RelayCommand]
    private async Task RefreshAllSources()
    {
        // Disabled sources are skipped, and the rest are read one at a time, so one slow server
        // delays the others.
        var rows = Sources.Where(s => s.Record.Enabled).ToList();
        var failed = 0;
        foreach (var row in rows)
        {
            await RefreshOneAsync(row);
            // LastError is cleared on success, so a non-null value counts exactly the sources that
            // failed in this pass.
            failed += row.Record.LastError is null ? 0 : 1;
        }
        // A single save covers every refreshed record.
        await SaveAsync($"Refreshed {ManifestCheck.Count(rows.Count, "source")}" + (failed > 0 ? $", {failed} failed" : ", all answered"));
    }

    /// <summary>Reads one source, keeps what was found (or why it failed) on its record and redraws its row.</summary>
    private async Task<string> RefreshOneAsync(McpSourceItemViewModel row)
    {
        var record = row.Record;
        string message;
        try
        {
            // Nothing on the record changes until the catalog is read, so a failure keeps the
            // previous lists and only records the error.
            var catalog = await McpCatalogReader.ReadAsync(record, Store);
            (record.Tools, record.Resources, record.Prompts, record.LastError) = (catalog.Tools, catalog.Resources, catalog.Prompts, null);
            message = $"{record.Name}: {McpSourceItemViewModel.Summary(record)}";
        }
        catch (Exception e)
        {
            record.LastError = e.Message;
            message = $"{record.Name}: {e.Message}";
            ActivityLog.Error($"MCP source '{record.Name}': {e.Message}");
        }
        // The check time is set on success and failure alike, which moves the row out of "Not
        // checked yet".
        record.CheckedUtc = DateTimeOffset.UtcNow;
        // The row raises no change events for the catalog, so a new row replaces it; a row no
        // longer in the list (index -1) is skipped.
        var index = Sources.IndexOf(row);
        if (index >= 0)
            Sources[index] = NewSourceRow(record);
        // The selected funnel's details show what this refresh found, not the lists it replaced.
        if (SelectedFunnelSources.FirstOrDefault(s => s.Source == record) is { } shown)
            SelectedFunnelSources[SelectedFunnelSources.IndexOf(shown)] = new McpFunnelSourceItemViewModel(Store, record, shown.Entry, Changed);
        return message;
    }

    [RelayCommand]
    private async Task DeleteSource(McpSourceItemViewModel? row)
    {
        if (row is null)
            return;
        // The source is removed from the store and from every funnel's entries before the save, so
        // no funnel keeps an entry for an id that no longer exists.
        Store.McpSources.Remove(row.Record);
        foreach (var funnel in Store.McpFunnels)
            funnel.Sources.RemoveAll(s => s.SourceId == row.Record.Id);
        Sources.Remove(row);
        // Pool texts read the store, so each funnel row is told to redraw.
        foreach (var funnel in Funnels)
            funnel.RaisePoolsChanged();
        SelectedFunnelSources.Remove(SelectedFunnelSources.FirstOrDefault(s => s.Source == row.Record)!);
        await SaveAsync($"Source '{row.Record.Name}' deleted");
    }

    /// <summary>
    /// Each source row's changes rebuild the open funnel's panels, then save through Changed.
    /// </summary>
    private McpSourceItemViewModel NewSourceRow(McpSourceRecord record) => new(Store, record, message =>
    {
        OnSelectedFunnelChanged(SelectedFunnel); // an open funnel's details show the source's Enabled box too
        Changed(message);
    });

    // ---- funnels ----

    [RelayCommand]
    private async Task AddFunnel()
    {
        var name = NewFunnelName.Trim();
        // Without a slug, the slug is derived from the trimmed name; CheckSlug compares it with
        // the existing funnels.
        var slug = NewFunnelSlug.Trim().Length > 0 ? NewFunnelSlug.Trim() : McpFunnelRecord.ToSlug(name);
        var error = name.Length == 0 ? "Give the funnel a name" : McpFunnelRecord.CheckSlug(slug, Store.McpFunnels);
        if (error is not null)
        {
            StatusText = "Funnel not added: " + error;
            return;
        }
        // Each funnel gets its own proxy key, valid for the chosen expiry or the default one.
        var record = new McpFunnelRecord
        {
            Name = name,
            Slug = slug,
            ProxyKey = ProxyKeyRecord.Create((NewFunnelProxyKeyExpiry ?? ProxyKeyExpiryOption.Default).Validity),
        };
        Store.McpFunnels.Add(record);
        Funnels.Add(NewFunnelRow(record));
        NewFunnelName = NewFunnelSlug = "";
        await SaveAsync($"Funnel '{name}' added at {record.Endpoint} — select it to choose what it pools");
    }

    [RelayCommand]
    private async Task DeleteFunnel(McpFunnelItemViewModel? row)
    {
        if (row is null)
            return;
        // Deselecting first clears the detail panels of the funnel being deleted.
        if (SelectedFunnel == row)
            SelectedFunnel = null;
        Store.McpFunnels.Remove(row.Record);
        Funnels.Remove(row);
        await SaveAsync($"Funnel '{row.Record.Name}' deleted — {row.Record.Endpoint} no longer answers");
    }

    private McpFunnelItemViewModel NewFunnelRow(McpFunnelRecord record) => new(Store, record, ListenBase, Changed);

    /// <summary>
    /// Endpoints are shown on the loopback address at the store's listen port.
    /// </summary>
    private string ListenBase => $"http://127.0.0.1:{Store.ListenPort}";

    // ---- saving ----

    /// <summary>What item view models call after changing a record: save, and say what changed.</summary>
    private void Changed(string message)
    {
        // Any change may alter which sources a funnel pools, so every row's pool text is redrawn
        // before saving.
        foreach (var funnel in Funnels)
            funnel.RaisePoolsChanged();
        // Not awaited: the save runs on, and its own try/catch reports the outcome in the status
        // text.
        _ = SaveAsync(message);
    }

    private async Task SaveAsync(string message)
    {
        try
        {
            await _cache.SaveAsync();
            StatusText = message;
            ActivityLog.Write("MCP Funnel: " + message);
        }
        catch (Exception e)
        {
            // On failure the message still shows, with the reason it was not saved; the edit stays
            // in memory.
            StatusText = $"{message} — not saved: {e.Message}";
            ActivityLog.Error($"MCP Funnel: saving failed: {e.Message}");
        }
    }

    /// <summary>
    /// Clears and refills in place, keeping the collection instance the view is bound to.
    /// </summary>
    private static void Reset<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }
}
