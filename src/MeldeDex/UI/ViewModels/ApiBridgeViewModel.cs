/*
 * Backs the API to MCP tab by mirroring the bridges and routes of the cached configuration into
 * observable lists and checking the manifest editor text on every change. Save either appends a
 * new bridge record or replaces the manifest of the bridge being edited. Adding, replacing and
 * deleting each write the whole store through SaveAsync and then call Reload, which rebuilds the
 * rows and restores the selections by Id. SaveAsync reports the outcome in StatusText. The OpenAPI
 * import only drafts a manifest into the editor, and nothing is stored until Save.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;

namespace MeldeDex.UI.ViewModels;

/// <summary>
/// The API to MCP tab: the enable switch, the bridges (each a route served as MCP tools through its
/// manifest), the manifest editor with its checker, and the OpenAPI import.
/// </summary>
public sealed partial class ApiBridgeViewModel : ObservableObject
{
    /// <summary>An OpenAPI document larger than this is not read.</summary>
    public const int MaxOpenApiBytes = 20 * 1024 * 1024;

    private readonly ConfigStoreCache _configStoreCache;
    private readonly ApiBridgeDialogs _dialogs;
    /// <summary>
    /// The bridge whose manifest is in the editor; Reload replaces every row, so it looks this one
    /// up again by record Id.
    /// </summary>
    private ApiBridgeItemViewModel? _editing;
    /// <summary>
    /// Set while Reload copies the stored switch into BridgesEnabled, so OnBridgesEnabledChanged
    /// does not save the value it has just read.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _bridgesEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedBridge), nameof(SelectedBridgeTitle))]
    private ApiBridgeItemViewModel? _selectedBridge;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _manifestText = "";
    [ObservableProperty] private string _manifestStatus = "";
    [ObservableProperty] private bool _manifestIsValid;
    [ObservableProperty] private IReadOnlyList<string> _manifestPreview = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FormTitle), nameof(SaveButtonText))]
    private bool _isEditing;
    [ObservableProperty] private string _newBridgeName = "";
    [ObservableProperty] private string _newBridgeSlug = "";
    [ObservableProperty] private RouteMapping? _selectedRoute;
    [ObservableProperty] private ProxyKeyExpiryOption _selectedKeyExpiry = ProxyKeyExpiryOption.Default;

    /// <param name="dialogs">The file dialogs and the operation picker; null uses the main window's.</param>
    public ApiBridgeViewModel(ConfigStoreCache configStoreCache, ApiBridgeDialogs? dialogs = null)
    {
        _configStoreCache = configStoreCache;
        _dialogs = dialogs ?? ApiBridgeDialogs.Desktop();
        // The generated setter runs OnManifestTextChanged only when the value changes, and the
        // field starts empty, so this call fills the status, validity and preview for the empty
        // editor.
        OnManifestTextChanged(_manifestText);
        Reload();
    }

    public ObservableCollection<ApiBridgeItemViewModel> Bridges { get; } = [];
    public ObservableCollection<RouteMapping> Routes { get; } = [];
    public IReadOnlyList<ProxyKeyExpiryOption> KeyExpiryOptions => ProxyKeyExpiryOption.All;

    /// <summary>
    /// The collections do not raise changes for these properties, so Reload raises them after
    /// rebuilding.
    /// </summary>
    public bool HasBridges => Bridges.Count > 0;
    public bool HasNoBridges => Bridges.Count == 0;
    public bool HasNoRoutes => Routes.Count == 0;
    public bool HasSelectedBridge => SelectedBridge is not null;
    public string SelectedBridgeTitle => SelectedBridge is { } b ? $"{b.Name} — {b.EndpointPath}" : "";
    /// <summary>
    /// _editing is not observable, so EditManifest and Reload raise FormTitle themselves.
    /// </summary>
    public string FormTitle => IsEditing ? $"Edit the manifest of {_editing?.Name}" : "Add a bridge";
    public string SaveButtonText => IsEditing ? "Save manifest" : "Save bridge";

    /// <summary>Re-reads bridges and routes from <see cref="ConfigStoreCache.Current"/>.</summary>
    public void Reload()
    {
        var store = _configStoreCache.Current;
        _loading = true;
        BridgesEnabled = store.ApiBridgesEnabled;
        _loading = false;

        // The Ids are captured before clearing, because the rows are rebuilt and the old instances
        // drop out of Bridges.
        var selectedId = SelectedBridge?.Record.Id;
        var editingId = _editing?.Record.Id;
        Bridges.Clear();
        foreach (var record in store.ApiBridges)
            Bridges.Add(new ApiBridgeItemViewModel(record, store, message => _ = SaveAsync(message)));
        SelectedBridge = Bridges.FirstOrDefault(b => b.Record.Id == selectedId);
        _editing = Bridges.FirstOrDefault(b => b.Record.Id == editingId);
        // If the edited bridge is gone from the store, editing ends but the editor text is kept.
        if (IsEditing && _editing is null)
            IsEditing = false;

        var routeId = SelectedRoute?.Id;
        Routes.Clear();
        foreach (var route in store.Routes)
            Routes.Add(route);
        // The earlier route stays picked if it still exists; otherwise a single route is picked
        // automatically, e.g. one route is selected, while two leave the choice to the user.
        SelectedRoute = Routes.FirstOrDefault(r => r.Id == routeId) ?? (Routes.Count == 1 ? Routes[0] : null);

        OnPropertyChanged(nameof(HasBridges));
        OnPropertyChanged(nameof(HasNoBridges));
        OnPropertyChanged(nameof(HasNoRoutes));
        OnPropertyChanged(nameof(FormTitle));
    }

    [RelayCommand]
    private void Refresh()
    {
        Reload();
        StatusText = "Bridges and routes re-read";
    }

    [RelayCommand]
    private void LoadSample()
    {
        ManifestText = BridgeManifestReader.SampleJson;
        StatusText = "Sample manifest loaded — edit it for your API";
    }

    [RelayCommand]
    private async Task ImportManifest()
    {
        try
        {
            // A null path means the dialog was cancelled, and the editor is left untouched.
            if (await _dialogs.OpenManifest() is not { } path)
                return;
            ManifestText = await File.ReadAllTextAsync(path);
            StatusText = $"Imported {Path.GetFileName(path)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The filter covers read errors and dialog failures (no window, non-local file); other
            // exceptions leave the command.
            StatusText = $"Could not import the manifest: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SaveSample()
    {
        try
        {
            if (await _dialogs.SaveManifest("sample-manifest.json") is not { } path)
                return;
            // The sample goes only to the file; LoadSample is the command that puts it into the
            // editor.
            await File.WriteAllTextAsync(path, BridgeManifestReader.SampleJson);
            StatusText = $"Sample manifest written to {path}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusText = $"Could not write the sample: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ImportOpenApi()
    {
        OpenApiImport import;
        string file;
        try
        {
            if (await _dialogs.OpenOpenApi() is not { } path)
                return;
            file = Path.GetFileName(path);
            // The size is checked before reading, so a document over 20 MB (20 * 1024 * 1024
            // bytes) is never loaded; the message prints it as 20 MB.
            if (new FileInfo(path).Length > MaxOpenApiBytes)
            {
                StatusText = $"Refused: {file} is over {MaxOpenApiBytes / 1024 / 1024} MB";
                return;
            }
            // The file is read asynchronously, and parsing runs on the thread pool so a large
            // document does not hold up the UI; a FormatException from the parser lands in the
            // catch below.
            var text = await File.ReadAllTextAsync(path);
            import = await Task.Run(() => OpenApiImporter.Read(text));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            StatusText = $"Could not import the OpenAPI document: {ex.Message}";
            return;
        }

        // A draft with no operations gives the byte size of the bare manifest, which the picker
        // receives along with the operations.
        var baseBytes = Encoding.UTF8.GetByteCount(OpenApiImporter.Draft(import, []).Json);
        var picker = new OpenApiOperationPickerViewModel(import.Operations, baseBytes);
        bool confirmed;
        try
        {
            // Only the picker's failure to open is caught here; the import has already succeeded
            // at this point.
            confirmed = await _dialogs.ShowPicker(picker);
        }
        catch (InvalidOperationException ex)
        {
            StatusText = $"Could not open the operation picker: {ex.Message}";
            return;
        }
        if (!confirmed)
        {
            StatusText = "OpenAPI import cancelled — the editor is unchanged";
            return;
        }
        var selected = picker.SelectedOperations;
        if (selected.Count == 0)
        {
            StatusText = "No operation was ticked — the editor is unchanged";
            return;
        }
        // Dropped counts the ticked operations that Draft left out past its cap; setting
        // ManifestText runs the check, so the draft shows as valid or not before anything is
        // saved.
        var draft = OpenApiImporter.Draft(import, selected);
        ManifestText = draft.Json;
        StatusText = $"Drafted {ManifestCheck.Count(draft.Tools, "tool")} from {file}"
            + (draft.Dropped > 0 ? $"; {draft.Dropped} past the cap dropped" : "")
            + " — review the manifest before saving";
    }

    [RelayCommand]
    private async Task Save()
    {
        // The check covers both paths, so neither adding nor replacing stores a manifest that
        // fails it.
        var check = BridgeManifestReader.Check(ManifestText);
        if (!check.IsValid)
        {
            StatusText = $"Not saved: the manifest is not valid — {check.Error}";
            return;
        }
        // While editing, Save swaps only the manifest text; the name, slug, route and key of the
        // record stay as they were.
        if (IsEditing && _editing is { } edited)
        {
            edited.Record.ManifestJson = ManifestText;
            // EndEdit clears the editor before the write; the record already holds the new text in
            // memory whether or not SaveAsync succeeds.
            EndEdit();
            await SaveAsync($"Manifest of {edited.Name} replaced — {check.Status}");
            Reload();
            return;
        }

        var store = _configStoreCache.Current;
        var name = NewBridgeName.Trim();
        // An empty slug field falls back to the trimmed name, and either one goes through ToSlug.
        var slug = ApiBridgeRecord.ToSlug(string.IsNullOrWhiteSpace(NewBridgeSlug) ? name : NewBridgeSlug);
        // The checks run in order, and only the first problem is reported; uniqueness is tested
        // against the slugs in the store.
        string? problem =
            name.Length == 0 ? "give the bridge a name"
            : Routes.Count == 0 ? "there are no routes yet — add one on the Routes tab first"
            : SelectedRoute is null ? "pick the route this bridge calls through"
            : slug.Length == 0 ? "the endpoint slug needs a letter or a digit"
            : store.ApiBridges.Any(b => b.Slug == slug) ? $"/api-mcp/{slug} is already taken by another bridge"
            : null;
        if (problem is not null)
        {
            StatusText = $"Not saved: {problem}";
            return;
        }

        var record = new ApiBridgeRecord
        {
            Name = name,
            Slug = slug,
            RouteId = SelectedRoute!.Id,
            ManifestJson = ManifestText,
            ProxyKey = ProxyKeyRecord.Create(SelectedKeyExpiry.Validity),
        };
        // The record goes into the cached store first; SaveAsync writes the whole store and Reload
        // builds its row.
        store.ApiBridges.Add(record);
        NewBridgeName = "";
        NewBridgeSlug = "";
        ManifestText = "";
        await SaveAsync($"Bridge {name} saved at /api-mcp/{slug}");
        Reload();
    }

    [RelayCommand]
    private void EditManifest(ApiBridgeItemViewModel? bridge)
    {
        if (bridge is null)
            return;
        _editing = bridge;
        IsEditing = true;
        // When another bridge is already open, IsEditing stays true and raises no change, so
        // FormTitle is raised here for the new name.
        OnPropertyChanged(nameof(FormTitle));
        ManifestText = bridge.Record.ManifestJson;
        StatusText = $"Editing the manifest of {bridge.Name} — saving replaces its tools";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // The name is read before EndEdit clears _editing.
        var name = _editing?.Name;
        EndEdit();
        StatusText = name is null ? "" : $"Edit cancelled — {name} is unchanged";
    }

    [RelayCommand]
    private async Task DeleteManifest(ApiBridgeItemViewModel? bridge)
    {
        // Remove answers false when the record is no longer in the store; then nothing is saved.
        if (bridge is null || !_configStoreCache.Current.ApiBridges.Remove(bridge.Record))
            return;
        // Editing ends if the deleted bridge is open, so a later Save cannot replace the manifest
        // of a record that is gone.
        if (_editing == bridge)
            EndEdit();
        await SaveAsync($"Bridge {bridge.Name} deleted — {bridge.EndpointPath} no longer answers");
        Reload();
    }

    partial void OnBridgesEnabledChanged(bool value)
    {
        if (_loading)
            return;
        _configStoreCache.Current.ApiBridgesEnabled = value;
        // Toggling saves without a Reload, and the discarded task reports its own failure.
        _ = SaveAsync(value ? "API bridges enabled" : "API bridges disabled");
    }

    partial void OnManifestTextChanged(string value)
    {
        // This runs on each change of ManifestText, so the status, validity and preview follow the
        // editor text.
        var check = BridgeManifestReader.Check(value);
        ManifestStatus = check.Status;
        ManifestIsValid = check.IsValid;
        ManifestPreview = check.Preview;
    }

    private void EndEdit()
    {
        _editing = null;
        IsEditing = false;
        // Clearing the text also runs the check again and empties the preview.
        ManifestText = "";
    }

    /// <summary>Writes the configuration; the footer says what was saved, or why it was not.</summary>
    private async Task SaveAsync(string message)
    {
        try
        {
            // Every exception is caught because most callers discard this task; a failure is shown
            // and logged instead of being lost.
            await _configStoreCache.SaveAsync();
            StatusText = message;
            ActivityLog.Write(message);
        }
        catch (Exception ex)
        {
            StatusText = $"Not saved: {ex.Message}";
            ActivityLog.Error($"API bridges: saving failed after \"{message}\": {ex}");
        }
    }
}
