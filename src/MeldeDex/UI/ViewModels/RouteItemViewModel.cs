using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One row of the routes grid and its details: proxy key, credentials attached, filter profile.</summary>
public sealed partial class RouteItemViewModel : ObservableObject
{
    private readonly RoutesViewModel _owner;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private bool _stripPrefix;
    /// <summary>The prefix as edited on the route's card; applied by RoutesViewModel.UpdateRoute.</summary>
    [ObservableProperty] private string _pathPrefix;

    public RouteItemViewModel(RouteMapping route, RoutesViewModel owner)
    {
        Route = route;
        _owner = owner;
        _enabled = route.Enabled;
        _stripPrefix = route.StripPrefix;
        _pathPrefix = route.PathPrefix;
        route.ProxyKey ??= ProxyKeyRecord.Create(ProxyKeyExpiryOption.Default.Validity);
        ProxyKey = new ProxyKeyEditorViewModel(route.ProxyKey, Changed);
        FilterProfile = new FilterProfilePickerViewModel(owner.Store, () => Route.FilterProfileId, id => Route.FilterProfileId = id, Changed);
        NewEntry.Credentials = owner.Credentials;
        foreach (var entry in route.Credentials)
            Credentials.Add(new RouteCredentialItemViewModel(entry, this));
        Credentials.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasNoCredentials)); OnPropertyChanged(nameof(TokensSent)); OnPropertyChanged(nameof(Summary)); };
    }

    public RouteMapping Route { get; }
    public ConfigStore Store => _owner.Store;
    public ProxyKeyEditorViewModel ProxyKey { get; }
    public FilterProfilePickerViewModel FilterProfile { get; }
    public ObservableCollection<RouteCredentialItemViewModel> Credentials { get; } = [];
    /// <summary>The details' form for attaching one more credential.</summary>
    public RouteCredentialForm NewEntry { get; } = new();
    public bool HasNoCredentials => Credentials.Count == 0;

    public string LocalEndpoint => $"http://127.0.0.1:{Store.ListenPort}{Route.PathPrefix}";

    public string EndpointNote => !Enabled ? "disabled — not served"
        : StripPrefix ? $"{Route.PathPrefix} is stripped before forwarding" : "path forwarded as it came";

    private UpstreamRecord? Upstream => Store.Upstreams.FirstOrDefault(u => u.Id == Route.UpstreamId);
    public bool UpstreamMissing => Upstream is null;
    public string UpstreamName => Upstream?.Name ?? "(missing upstream)";
    public string UpstreamAddress => Upstream?.BaseUrl ?? "";

    public string Summary => $"{LocalEndpoint} → {(Upstream is { } u ? u.BaseUrl : "missing upstream")}"
        + (Credentials.Count == 0 ? ", nothing attached" : $", sends {TokensSent}");

    /// <summary>e.g. "Authorization (GitHub) · body api_key (Mail)" or "none".</summary>
    public string TokensSent => Credentials.Count == 0 ? "none" : string.Join(" · ", Credentials.Select(c => c.ShortText));

    [RelayCommand]
    private Task Delete() => _owner.DeleteRouteCommand.ExecuteAsync(this);

    [RelayCommand]
    private async Task AddCredential()
    {
        var form = NewEntry;
        if (form.SelectedCredential is not { } credential)
        {
            _owner.StatusMessage = Store.Credentials.Count == 0
                ? "No credential to attach — add one on the Credentials tab first"
                : "Pick the credential to attach";
            return;
        }
        var placement = form.ToPlacement();
        var refusal = string.IsNullOrWhiteSpace(placement.Name) ? $"enter the {form.PlacementNameLabel.ToLowerInvariant()}"
            : RouteMapping.CheckPlacementClash(Route.Credentials.Select(c => c.Placement).Append(placement));
        if (refusal is not null)
        {
            _owner.StatusMessage = $"Credential not attached to {Route.PathPrefix}: {refusal}";
            return;
        }
        var entry = new RouteCredential { CredentialId = credential.Id, Placement = placement };
        Route.Credentials.Add(entry);
        Credentials.Add(new RouteCredentialItemViewModel(entry, this));
        form.SelectedCredential = null;
        await _owner.SaveAsync($"'{credential.Name}' attached to {Route.PathPrefix} as {placement}");
    }

    internal async Task RemoveCredential(RouteCredentialItemViewModel item)
    {
        Route.Credentials.Remove(item.Entry);
        Credentials.Remove(item);
        await _owner.SaveAsync($"'{item.CredentialName}' removed from {Route.PathPrefix}");
    }

    /// <summary>Raises every derived text after the record changed.</summary>
    public void Refresh()
    {
        PathPrefix = Route.PathPrefix;
        OnPropertyChanged(string.Empty);
    }

    partial void OnEnabledChanged(bool value)
    {
        if (Route.Enabled == value)
            return;
        Route.Enabled = value;
        Refresh();
        _owner.RaiseCounts();
        _ = _owner.SaveAsync($"Route {Route.PathPrefix} {(value ? "enabled" : "disabled — it is not served")}");
    }

    partial void OnStripPrefixChanged(bool value)
    {
        if (Route.StripPrefix == value)
            return;
        Route.StripPrefix = value;
        Refresh();
        _ = _owner.SaveAsync($"Route {Route.PathPrefix}: strip prefix {(value ? "on" : "off")}");
    }

    private void Changed(string message)
    {
        Refresh();
        _owner.RaiseCounts();
        _ = _owner.SaveAsync($"Route {Route.PathPrefix}: {message}");
    }
}

/// <summary>One credential attached to a route, with where it is sent.</summary>
public sealed partial class RouteCredentialItemViewModel(RouteCredential entry, RouteItemViewModel route) : ObservableObject
{
    public RouteCredential Entry { get; } = entry;

    private CredentialRecord? Credential => route.Store.Credentials.FirstOrDefault(c => c.Id == Entry.CredentialId);
    public bool CredentialMissing => Credential is null;
    public string CredentialName => Credential?.Name ?? "(deleted credential)";

    /// <summary>e.g. "Authorization: Bearer &lt;secret&gt;".</summary>
    public string PlacementText => Entry.Placement.ToString();

    public string ShortText => (Entry.Placement.Location == CredentialPlacementLocation.Header ? "" : "body ")
        + $"{Entry.Placement.Name} ({CredentialName})";

    [RelayCommand]
    private Task Remove() => route.RemoveCredential(this);
}
