using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One bridge in the grid, and its details (key, filter profile, client entry, custom headers).
/// Every change is applied to the record, then <c>onChanged</c> gets a message (the owner saves and reports it).</summary>
public sealed partial class ApiBridgeItemViewModel : ObservableObject
{
    private readonly Action<string> _onChanged;
    private readonly int _port;

    public ApiBridgeItemViewModel(ApiBridgeRecord record, ConfigStore store, Action<string> onChanged)
    {
        Record = record;
        _onChanged = onChanged;
        // The port is read once here; EndpointUrl and ClientEntry keep it until Reload rebuilds
        // the row.
        _port = store.ListenPort;
        var route = store.Routes.FirstOrDefault(r => r.Id == record.RouteId);
        // A name that is empty or equals the prefix shows the prefix alone; otherwise both are
        // shown, e.g. "Billing /billing".
        RouteName = route is null ? "(no route)" : route.Name.Length == 0 || route.Name == route.PathPrefix ? route.PathPrefix : $"{route.Name} {route.PathPrefix}";
        IsUnconfigured = route is null;
        // The manifest is read once per row; after a manifest is replaced the owner rebuilds the
        // rows, so Note and Diagnostic follow it.
        var check = BridgeManifestReader.Check(record.ManifestJson);
        Note = check.Manifest is { } m ? (m.Name.Length > 0 ? m.Name : "(unnamed manifest)") : "⚠ manifest not valid";
        Diagnostic = check.Manifest is { } valid
            ? $"{ManifestCheck.Count(valid.Tools.Count, "tool")} · {ManifestCheck.Count(valid.Prompts.Count, "prompt")} · {ManifestCheck.Count(valid.Skills.Count, "skill")}"
            : check.Error ?? "";
        ProxyKey = new ProxyKeyEditorViewModel(record.ProxyKey, Changed);
        // ClientEntry embeds the displayed key, so it is raised again whenever the key editor's
        // DisplayKey changes.
        ProxyKey.PropertyChanged += OnProxyKeyChanged;
        // The picker reads and writes FilterProfileId on the record through these delegates.
        FilterProfile = new FilterProfilePickerViewModel(store, () => record.FilterProfileId, id => record.FilterProfileId = id, Changed);
        Headers = new(record.Headers.Select(h => new McpApiBridgeHeaderItemViewModel(h, Changed)));
    }

    public ApiBridgeRecord Record { get; }
    public string Name => Record.Name;
    public string EndpointPath => $"/api-mcp/{Record.Slug}";
    public string EndpointUrl => $"http://127.0.0.1:{_port}{EndpointPath}";

    /// <summary>The route's name and prefix, or "(no route)".</summary>
    public string RouteName { get; }

    /// <summary>The bridge names no existing route, so its tool calls fail.</summary>
    public bool IsUnconfigured { get; }

    /// <summary>The manifest's name.</summary>
    public string Note { get; }

    /// <summary>What the manifest serves, or what is wrong with it.</summary>
    public string Diagnostic { get; }

    public ProxyKeyEditorViewModel ProxyKey { get; }
    public FilterProfilePickerViewModel FilterProfile { get; }
    public ObservableCollection<McpApiBridgeHeaderItemViewModel> Headers { get; }

    public bool Enabled
    {
        get => Record.Enabled;
        set
        {
            // An unchanged value neither notifies nor saves, so a binding that writes the same
            // value back costs no save.
            if (Record.Enabled == value)
                return;
            Record.Enabled = value;
            OnPropertyChanged();
            Changed(value ? $"Bridge {Name} enabled" : $"Bridge {Name} disabled — it answers 404 until enabled again");
        }
    }

    /// <summary>The entry to paste into an MCP client's config; the key is masked until the key editor shows it.</summary>
    public string ClientEntry => McpFunnelItemViewModel.ClientEntryJson(Record.Slug, EndpointUrl, ProxyKey.DisplayKey);

    [RelayCommand]
    private void AddHeader()
    {
        var header = new ApiBridgeHeader();
        Record.Headers.Add(header);
        Headers.Add(new McpApiBridgeHeaderItemViewModel(header, Changed));
        Changed($"Header added to {Name} — fill in its name and value");
    }

    [RelayCommand]
    private void RemoveHeader(McpApiBridgeHeaderItemViewModel? header)
    {
        // The record's header is removed only when the item was in this row's list, so a stale or
        // foreign item changes nothing.
        if (header is null || !Headers.Remove(header))
            return;
        Record.Headers.Remove(header.Header);
        Changed($"Header {header.Name} removed from {Name}");
    }

    private void OnProxyKeyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProxyKeyEditorViewModel.DisplayKey))
            OnPropertyChanged(nameof(ClientEntry));
    }

    private void Changed(string message) => _onChanged(message);
}

/// <summary>One custom header of a bridge (name and literal value), edited in place.</summary>
public sealed partial class McpApiBridgeHeaderItemViewModel : ObservableObject
{
    private readonly Action<string> _onChanged;

    public McpApiBridgeHeaderItemViewModel(ApiBridgeHeader header, Action<string> onChanged)
    {
        Header = header;
        _onChanged = onChanged;
    }

    public ApiBridgeHeader Header { get; }

    public string Name
    {
        get => Header.Name;
        set
        {
            // Same value: no notification and no save.
            if (Header.Name == value)
                return;
            Header.Name = value;
            OnPropertyChanged();
            _onChanged($"Header name set to {Header.Name}");
        }
    }

    public string Value
    {
        get => Header.Value;
        set
        {
            if (Header.Value == value)
                return;
            Header.Value = value;
            OnPropertyChanged();
            _onChanged($"Header {Header.Name} value changed");
        }
    }
}
