using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>Picks a credential and where it is sent (Header or Body, name, value prefix), prefilled
/// from the credential's default placement. Used by the Add route card and a route's Add credential.</summary>
public partial class RouteCredentialForm : ObservableObject
{
    [ObservableProperty] private IReadOnlyList<CredentialRecord> _credentials = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedCredential), nameof(PlacementPreview))]
    private CredentialRecord? _selectedCredential;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlacementNameLabel), nameof(PlacementPreview))]
    private CredentialPlacementLocation _selectedPlacement = CredentialPlacementLocation.Header;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PlacementPreview))] private string _placementName = "Authorization";
    /// <summary>
    /// The trailing space makes the header read "Bearer &lt;secret&gt;".
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PlacementPreview))] private string _valuePrefix = "Bearer ";

    public IReadOnlyList<CredentialPlacementLocation> Placements { get; } = Enum.GetValues<CredentialPlacementLocation>();

    public bool HasSelectedCredential => SelectedCredential is not null;

    public string PlacementNameLabel => SelectedPlacement == CredentialPlacementLocation.Header ? "Header name" : "Body field";

    /// <summary>What the upstream gets, e.g. "Authorization: Bearer &lt;secret&gt;".</summary>
    public string PlacementPreview => SelectedCredential is null
        ? "nothing — the request is forwarded as it came"
        : $"{ToPlacement()} (from {SelectedCredential.Name})";

    /// <summary>
    /// The name is trimmed, but the prefix is kept as typed, trailing space included.
    /// </summary>
    public CredentialPlacement ToPlacement() =>
        new() { Location = SelectedPlacement, Name = PlacementName.Trim(), ValuePrefix = ValuePrefix ?? "" };

    /// <summary>Null when a credential may be sent as entered, else why not.</summary>
    protected string? CheckPlacement() => string.IsNullOrWhiteSpace(PlacementName)
        ? $"Enter the {PlacementNameLabel.ToLowerInvariant()} the credential is sent in"
        : null;

    [RelayCommand]
    private void ClearCredential() => SelectedCredential = null;

    partial void OnSelectedCredentialChanged(CredentialRecord? value)
    {
        // Clearing the credential keeps the placement fields as they were.
        if (value is null)
            return;
        // Picking a credential overwrites any edited placement with its default, or with a bearer
        // header when it has none.
        var p = value.DefaultPlacement ?? CredentialPlacement.BearerHeader();
        SelectedPlacement = p.Location;
        PlacementName = p.Name;
        ValuePrefix = p.ValuePrefix;
    }
}
