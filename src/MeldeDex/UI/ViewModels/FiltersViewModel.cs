/*
 * Backs the Filters screen. It mirrors the config store's filter profiles and its embedding,
 * entity and decision models into observable collections. Every add, rename or remove edits the
 * store's lists in place, saves through the cache, and then usually calls Reload to rebuild all
 * collections from the store. Reload also moves the filters a funnel holds itself into new
 * profiles, and it keeps the self-test's chosen profile by id. Removal is refused while anything
 * still points at the item. Model and filter tests run off the UI thread and report their results
 * as text.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>
/// The Filters screen: a list of named filter profiles, and the models they use.
///
/// A profile is what a route, a bridge or a funnel points at.
/// </summary>
public sealed partial class FiltersViewModel : ObservableObject
{
    /// <summary>
    /// Every list on this screen is read from and written to this cache's Current object; changes
    /// reach disk only through SaveAsync in Save.
    /// </summary>
    private readonly ConfigStoreCache _configStoreCache;
    private readonly FilterService _filterService;
    /// <summary>
    /// Hands out loaded embedding, entity and decision clients for a record, and reports by id
    /// which device a loaded model runs on.
    /// </summary>
    private readonly EmbeddingClientFactory _clients;
    private readonly IPlatformLauncher _launcher;

    [ObservableProperty] private string _newProfileName = "";
    [ObservableProperty] private string _newProfileError = "";
    /// <summary>
    /// Set in the constructor from the current rule set, and replaced after every reset or reload
    /// of the rules.
    /// </summary>
    [ObservableProperty] private string _rulesStatus;
    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// A kind change re-notifies the derived flags and the hint, so the form switches between the
    /// ONNX folder fields and the URL, model and key fields.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(NewIsOnnx), nameof(NewIsApi), nameof(NewModelHint), nameof(NewIsRemote))]
    private EmbeddingProviderKind _newProviderKind;
    [ObservableProperty] private string _newProviderName = "";
    /// <summary>
    /// NewIsRemote depends on both the kind and the URL, so editing the URL must re-notify it as
    /// well.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(NewIsRemote))] private string _newProviderBaseUrl = "";
    [ObservableProperty] private string _newProviderModel = "";
    /// <summary>
    /// Stays null until Reload picks the "(none)" entry; a choice whose Id is null stands for no
    /// credential.
    /// </summary>
    [ObservableProperty] private CredentialChoice? _newProviderCredential;
    [ObservableProperty] private string _newProviderFolder = "";
    [ObservableProperty] private string _newProviderError = "";

    [ObservableProperty] private string _newEntityName = "";
    [ObservableProperty] private string _newEntityPath = "";
    [ObservableProperty] private string _newEntityError = "";

    /// <summary>The profile the self-test runs against. Defaults to the first profile.</summary>
    [ObservableProperty] private ProfileItemViewModel? _testProfile;
    [ObservableProperty] private string _testInput = "";
    [ObservableProperty] private string _testResult = "";
    /// <summary>
    /// Three states drive two badges: null shows neither because no test has run, true shows
    /// Blocked, and false shows Allowed.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TestBlocked), nameof(TestAllowed))]
    private bool? _testWouldBlock;

    public FiltersViewModel(
        ConfigStoreCache configStoreCache, FilterService filterService,
        EmbeddingClientFactory clients, IPlatformLauncher launcher)
    {
        _configStoreCache = configStoreCache;
        _filterService = filterService;
        _clients = clients;
        _launcher = launcher;
        // Assigns the backing field directly, so no change notification is raised during
        // construction.
        _rulesStatus = DescribeRules(SecretRuleSet.Current);

        // What the machine can actually run — detected, never guessed.
        Gpus = OnnxSessions.DetectGpus();
        // Both pickers start on the CPU with GPU index 0 and have no change callback; the chosen
        // device is read only when a model is added.
        NewRuns = new DevicePickerViewModel(OnnxDevice.Cpu, 0, Gpus, onDeviceChanged: null);
        NewEntityRuns = new DevicePickerViewModel(OnnxDevice.Cpu, 0, Gpus, onDeviceChanged: null);

        // Seed the Add form from the selected kind, whose property change handler
        // only runs later — otherwise the page opens with an empty, invalid model name.
        _newProviderBaseUrl = EmbeddingProviderRecord.DefaultBaseUrl(_newProviderKind);
        // Sets the same values OnNewProviderKindChanged would, for the kind's starting value (the
        // enum's default): that kind's default URL and its first suggested model, or "" if it
        // suggests none.
        _newProviderModel = EmbeddingProviderRecord.SuggestedModels(_newProviderKind).FirstOrDefault() ?? "";

        // Fills every collection. Because Reload may convert funnel filters into profiles, this
        // can already save the store while the screen is being built.
        Reload();
    }

    /// <summary>Every saved vector model.</summary>
    public ObservableCollection<EmbeddingProviderItemViewModel> Providers { get; } = [];

    /// <summary>Every saved entity model.</summary>
    public ObservableCollection<EntityModelItemViewModel> EntityModels { get; } = [];

    /// <summary>Every saved profile, in the order the Profile pickers list them.</summary>
    public ObservableCollection<ProfileItemViewModel> Profiles { get; } = [];

    /// <summary>
    /// Reload raises this property's change after it rebuilds Profiles, because the collection's
    /// own change does not notify it.
    /// </summary>
    public bool HasProfiles => Profiles.Count > 0;

    /// <summary>
    /// Creates an empty profile from the typed name; any validation problem lands in
    /// NewProfileError.
    /// </summary>
    [RelayCommand]
    private void AddProfile() => CreateProfile(NewProfileName, []);

    /// <summary>
    /// A copy of a profile, filters and all, named "&lt;name&gt; copy" — the usual way
    /// a second, stricter profile is started.
    /// </summary>
    internal void DuplicateProfile(ProfileItemViewModel item)
    {
        // Round-trips the filters through JSON to get a deep copy, so later edits to the copy's
        // filter objects leave the original profile untouched.
        var filters = JsonSerializer.Deserialize<List<FunnelFilter>>(
            JsonSerializer.Serialize(item.Record.Filters));
        // Example: duplicating "Strict" gives "Strict copy", or "Strict copy 2" if that name is
        // taken. A null deserialization result falls back to an empty list.
        CreateProfile(UniqueProfileName($"{item.Name} copy"), filters ?? []);
    }

    private void CreateProfile(string name, List<FunnelFilter> filters)
    {
        // The name is trimmed before both checks, so "  strict " clashes with an existing
        // "Strict", because the comparison ignores case.
        name = name.Trim();
        NewProfileError = name.Length == 0
            ? "Give the profile a name, e.g. \"Strict\" or \"Trusted internal\"."
            : _configStoreCache.Current.FilterProfiles
                .Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ? "A profile with that name already exists."
                : "";
        // Stops on any message and keeps the typed name in the box so it can be corrected.
        if (NewProfileError.Length > 0) return;

        // The record is added straight to the store's list. Reload then shows it in name order.
        _configStoreCache.Current.FilterProfiles.Add(new FilterProfileRecord { Name = name, Filters = filters });
        Save($"Profile '{name}' added. Choose it in a route's, bridge's or funnel's editor.");
        NewProfileName = "";
        Reload();
    }

    internal void RemoveProfile(ProfileItemViewModel item)
    {
        // Removal waits until the item lists no users; the status line names them, so each one can
        // be pointed at another profile first.
        if (item.UsedBy.Count > 0)
        {
            StatusMessage = $"'{item.Name}' is used by {string.Join(", ", item.UsedBy)}. Point those elsewhere first.";
            return;
        }
        // Removes by reference, which is the same record object the store's list holds.
        _configStoreCache.Current.FilterProfiles.Remove(item.Record);
        Save($"Profile '{item.Name}' removed.");
        Reload();
    }

    /// <summary>Renames a profile. Returns a problem, or null.</summary>
    internal string? RenameProfile(ProfileItemViewModel item, string name)
    {
        // An empty name is refused, as is a name any other profile holds in any case. The
        // profile's own record is excluded from the check, so changing only the case of its name
        // passes.
        name = name.Trim();
        if (name.Length == 0) return "A profile needs a name.";
        if (_configStoreCache.Current.FilterProfiles.Any(p =>
                p != item.Record && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            return "Another profile already has that name.";
        // Only the record is changed and saved, with no Reload, so the list keeps its current
        // order until the next rebuild.
        item.Record.Name = name;
        Save($"Profile renamed to '{name}'.");
        return null;
    }

    /// <summary>
    /// Counts upward from 2 until a name is free, comparing without regard to case. Example: "Team"
    /// stays "Team" if it is unused; otherwise it becomes "Team 2", then "Team 3", and so on.
    /// </summary>
    private string UniqueProfileName(string name)
    {
        var candidate = name;
        for (var i = 2; _configStoreCache.Current.FilterProfiles
                            .Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)); i++)
            candidate = $"{name} {i}";
        return candidate;
    }

    /// <summary>
    /// Passes the lookup to the shared helper, run against the current store.
    /// </summary>
    internal List<string> UsersOf(Guid profileId) => FilterProfiles.UsersOf(_configStoreCache.Current, profileId);

    /// <summary>
    /// A full funnel of its own becomes a profile when this screen opens: the filtering
    /// of funnels is a profile every other kind of route can point at, so it has to be
    /// editable — renamable, dedupable — in the one place profiles live. Idempotent.
    /// </summary>
    private bool ConvertFunnelFilters()
    {
        // Only funnels with no profile id and at least one filter are moved. Afterwards each of
        // them has a profile id and an empty list, so a second run finds nothing. The funnel's
        // existing list object goes to the profile, and the funnel gets a fresh empty list.
        var store = _configStoreCache.Current;
        List<string> converted = [];
        foreach (var funnel in store.McpFunnels.Where(f => f.FilterProfileId is null && f.Filters.Count > 0))
        {
            // The profile takes the funnel's name, with a counter suffix if a profile of that name
            // already exists.
            var profile = new FilterProfileRecord { Name = UniqueProfileName(funnel.Name), Filters = funnel.Filters };
            store.FilterProfiles.Add(profile);
            funnel.FilterProfileId = profile.Id;
            funnel.Filters = [];
            converted.Add(funnel.Name);
        }
        // Saves only when at least one funnel was converted; the return value says whether that
        // happened.
        if (converted.Count == 0) return false;
        Save($"Filters of {string.Join(", ", converted)} are now profiles of the same name.");
        return true;
    }

    /// <summary>
    /// Counts all three model lists. Reload raises this property after it rebuilds them.
    /// </summary>
    public bool HasModels => Providers.Count + EntityModels.Count + DecisionModels.Count > 0;

    /// <summary>The default rules file, for the "<b>Secret rules</b>" expander.</summary>
    public static string SecretsDescription()
    {
        // Reads the shared rule set at call time, so the count matches whatever was loaded last.
        var rules = SecretRuleSet.Current;
        return $"All {rules.RuleCount} rules in the rules file are on ({Origins(rules)}): cloud and API keys, tokens, private keys, "
             + "passwords, usernames, refresh and bearer tokens, certificates, connection strings and fields named like them. No agent or tool needs any of these, so a match is always denied. Find a rule below to turn it off for this profile.";
    }

    /// <summary>Where your own additions to the rules file go — shown under the list.</summary>
    public string UserRulesPath => SecretRuleSet.UserFilePath;

    /// <summary>The order in which rule origins are listed.</summary>
    private static readonly string[] OriginOrder = ["gitleaks", "MeldeDex", "strict", "yours"];

    /// <summary>"700 gitleaks, 222 MeldeDex, 7 strict, 247 yours" — the origins with rules.</summary>
    private static string Origins(SecretScanner rules)
    {
        // Groups rules by the origin derived from each rule id and sorts the groups by their
        // position in OriginOrder. An origin not in that array gets index -1 and sorts first.
        // Origins with no rules form no group and are left out. Example: groups of 7 and 3 give "7
        // strict, 3 yours".
        var parts = rules.Rules.GroupBy(r => SecretRuleSet.OriginOf(r.Id))
            .OrderBy(g => Array.IndexOf(OriginOrder, g.Key))
            .Select(g => $"{g.Count()} {g.Key}");
        return string.Join(", ", parts);
    }

    /// <summary>"<n> rules in use (gitleaks 700, MeldeDex 222)" — plus what was skipped, and why.</summary>
    private static string DescribeRules(SecretScanner rules)
    {
        // Adds which file is in use. Up to five skipped rules are listed, joined by "; ", and " …"
        // follows when there are more; with 7 skipped, the first five appear, then " …".
        var text = $"{rules.RuleCount} rules in use ({Origins(rules)})"
                 + (SecretRuleSet.UsingOriginal ? " — the original rules file." : " — from your rules file.");
        return rules.SkippedRules.Count == 0 ? text
            : text + " Not used: " + string.Join("; ", rules.SkippedRules.Take(5)) + (rules.SkippedRules.Count > 5 ? " …" : "");
    }

    [RelayCommand]
    private async Task OpenRulesFileAsync()
    {
        try
        {
            // Any failure, whether in getting the path or in launching it, is shown in the status
            // line instead of being thrown.
            await _launcher.OpenPathAsync(SecretRuleSet.EnsureUserFile());
            StatusMessage = "Rules file opened. Save it, then press Reload rules.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the rules file: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ResetRules()
    {
        // Read before the reset, because afterwards UsingOriginal reports the fresh state and
        // could no longer say whether an edited file was backed up.
        var wasEdited = !SecretRuleSet.UsingOriginal;
        var rules = SecretRuleSet.ResetUserFile();
        RulesStatus = DescribeRules(rules);
        StatusMessage = wasEdited
            ? $"Rules reset to the original ({rules.RuleCount}). Your previous file is saved as {Path.GetFileName(SecretRuleSet.BackupFilePath)}."
            : $"Rules file written with the original rules ({rules.RuleCount}).";
        // Rebuilds every collection and sets RulesStatus, so the screen reflects the reset rules.
        Reload();
    }

    [RelayCommand]
    private void ReloadRules()
    {
        var rules = SecretRuleSet.Reload();
        RulesStatus = DescribeRules(rules);
        // The message differs when some rules could not be used; the details are in RulesStatus.
        StatusMessage = rules.SkippedRules.Count == 0
            ? $"Rules reloaded: {rules.RuleCount} in use. Applies to the agent's next call."
            : $"Rules reloaded with problems — see Secret rules. {rules.RuleCount} in use.";
        Reload();
    }

    // --------------------------------------------------------------- gpus

    /// <summary>What an ONNX model may run on.</summary>
    public IReadOnlyList<GpuAdapter> Gpus { get; }

    /// <summary>
    /// A GPU list that is empty means only the CPU is offered.
    /// </summary>
    public bool HasGpus => Gpus.Count > 0;

    /// <summary>What a new ONNX embedding model runs on.</summary>
    public DevicePickerViewModel NewRuns { get; }

    /// <summary>What a new entity model runs on.</summary>
    public DevicePickerViewModel NewEntityRuns { get; }

    // --------------------------------------------------- Add embedding model

    /// <summary>Choice + price + capability for every supported provider.</summary>
    public IReadOnlyList<ProviderKindChoice> ProviderKinds { get; } =
        Enum.GetValues<EmbeddingProviderKind>()
            .Select(k => new ProviderKindChoice(k, EmbeddingProviderRecord.Describe(k)))
            .ToList();

    /// <summary>
    /// Rebuilt on each Reload, with "(none)" always first.
    /// </summary>
    public ObservableCollection<CredentialChoice> CredentialChoices { get; } = [];

    /// <summary>
    /// Wraps NewProviderKind for a picker that is bound to choice objects. A null from the picker
    /// is ignored, so the kind is kept. OnPropertyChanged re-raises this property, because
    /// NewProviderKind's listed notifications do not include it.
    /// </summary>
    public ProviderKindChoice? NewProviderKindChoice
    {
        get => ProviderKinds.FirstOrDefault(k => k.Kind == NewProviderKind);
        set
        {
            if (value is null) return;
            NewProviderKind = value.Kind;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each kind change overwrites the URL and model with that kind's defaults, replacing whatever
    /// was typed.
    /// </summary>
    partial void OnNewProviderKindChanged(EmbeddingProviderKind value)
    {
        NewProviderBaseUrl = EmbeddingProviderRecord.DefaultBaseUrl(value);
        NewProviderModel = EmbeddingProviderRecord.SuggestedModels(value).FirstOrDefault() ?? "";
    }

    public bool NewIsOnnx => NewProviderKind == EmbeddingProviderKind.Onnx;
    public bool NewIsApi => !NewIsOnnx;

    /// <summary>A remote API — the key is sent there, and used to say so.</summary>
    public bool NewIsRemote => new EmbeddingProviderRecord { Name = "", Kind = NewProviderKind, BaseUrl = NewProviderBaseUrl }.IsRemote;

    /// <summary>
    /// Lists the kind's suggested models when it has any. Otherwise only the llama.cpp kind gets a
    /// fixed hint, and every other kind gets "".
    /// </summary>
    public string NewModelHint
    {
        get
        {
            var suggested = EmbeddingProviderRecord.SuggestedModels(NewProviderKind);
            return suggested is { Count: > 0 }
                ? "For example: " + string.Join(", ", suggested)
                : NewProviderKind == EmbeddingProviderKind.LlamaCpp
                    ? "The model name the server reports. llama.cpp must be started with --embeddings."
                    : "";
        }
    }

    [RelayCommand]
    private void AddProvider()
    {
        // A null from validation becomes "", and an empty message means the input is valid.
        NewProviderError = ValidateNewProvider() ?? "";
        if (NewProviderError.Length > 0) return;

        // Fields for the other mode are blanked. ONNX keeps only its folder and device; API kinds
        // keep URL, model and credential and are pinned to the CPU and GPU 0. The folder is
        // trimmed of spaces and surrounding quotes, as a pasted path may carry them.
        var record = new EmbeddingProviderRecord
        {
            Name = NewProviderName.Trim(),
            Kind = NewProviderKind,
            BaseUrl = NewIsOnnx ? "" : NewProviderBaseUrl.Trim(),
            Model = NewIsOnnx ? "" : NewProviderModel.Trim(),
            ModelFolder = NewIsOnnx ? NewProviderFolder.Trim().Trim('"') : "",
            CredentialId = NewIsOnnx ? null : NewProviderCredential?.Id,
            Device = NewIsOnnx ? NewRuns.Device : OnnxDevice.Cpu,
            GpuIndex = NewIsOnnx ? NewRuns.GpuIndex : 0,
        };
        _configStoreCache.Current.EmbeddingProviders.Add(record);
        Save($"Embedding model '{record.Name}' added.");
        // Only the name and folder are cleared; kind, URL, model and credential stay, ready for a
        // similar model.
        NewProviderName = "";
        NewProviderFolder = "";
        Reload();
    }

    private string? ValidateNewProvider()
    {
        // NameTaken checks all three model lists, so names stay unique across every kind of model.
        if (string.IsNullOrWhiteSpace(NewProviderName)) return "Give it a name, e.g. \"Ollama nomic\".";
        if (NameTaken(NewProviderName)) return "A model with that name already exists.";

        if (NewIsOnnx)
        {
            // For ONNX, the folder lookup is the only check after the name; its reason text
            // becomes the error.
            return OnnxModelFiles.Find(NewProviderFolder, out var why) != null ? null : why;
        }

        // The URL must be absolute with an http or https scheme. Plain http is accepted only for a
        // loopback host; http to any other machine is refused.
        if (!Uri.TryCreate(NewProviderBaseUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return "Enter the API's base URL, e.g. http://127.0.0.1:11434/v1.";
        if (uri.Scheme == "http" && !uri.IsLoopback)
            return "Use https for an API that is not on this PC — every checked call is sent to it.";
        if (string.IsNullOrWhiteSpace(NewProviderModel)) return "Enter the model name.";
        // Only these two kinds require a credential. Other API kinds may be saved without one.
        if (NewProviderKind is EmbeddingProviderKind.OpenAi or EmbeddingProviderKind.Voyage
            && NewProviderCredential?.Id is null)
            return $"{EmbeddingProviderRecord.Describe(NewProviderKind)} needs an API key. " +
                   "Add it on the Credentials tab as an \"API key\" credential, then pick it here.";
        return null;
    }

    /// <summary>
    /// Trims the new name but not the stored ones, and ignores case.
    /// </summary>
    private bool NameTaken(string name) =>
        _configStoreCache.Current.EmbeddingProviders
            .Any(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
        || _configStoreCache.Current.EntityModels
            .Any(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
        || _configStoreCache.Current.DecisionModels
            .Any(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    internal void RemoveProvider(EmbeddingProviderItemViewModel item)
    {
        // Searches both profiles and funnels' own filters for a filter that picks this model.
        var used = FunnelsUsing(f => f.EmbeddingProviderId == item.Record.Id);
        if (used.Count > 0)
        {
            StatusMessage = $"'{item.Name}' is used by {string.Join(", ", used)}. Pick another model there first.";
            return;
        }
        _configStoreCache.Current.EmbeddingProviders.Remove(item.Record);
        Save($"Embedding model '{item.Name}' removed.");
        Reload();
    }

    internal async Task<string> TestProviderAsync(EmbeddingProviderRecord provider)
    {
        try
        {
            var watch = Stopwatch.StartNew();
            // Embeds three fixed texts on a worker thread: two that mean the same thing and one
            // that is unrelated.
            var vectors = await Task.Run(() => _clients.Get(provider).EmbedAsync(
                ["delete every file", "remove all files", "weather tomorrow"],
                EmbeddingRole.Text));
            watch.Stop();

            // DeviceOf may return null, and then the " on …" part is left out.
            var device = _clients.DeviceOf(provider.Id);
            // Dot is a plain dot product, which equals cosine similarity only for unit-length
            // vectors. A working model should score the similar pair higher than the unrelated
            // pair; for example, [0.6, 0.8]·[0.8, 0.6] gives 0.96.
            return $"Works{(device is null ? "" : " on " + device)} — {vectors[0].Length} dimensions, {watch.ElapsedMilliseconds} ms for 3 texts "
                 + $"(first run includes loading). Similar pair {Dot(vectors[0], vectors[1]):0.00}, unrelated pair {Dot(vectors[0], vectors[2]):0.00}.";
        }
        catch (Exception ex)
        {
            return $"Failed: {ex.Message}";
        }
    }

    // --------------------------------------------------- Add GLiNER NER model

    [RelayCommand]
    private void AddEntityModel()
    {
        // Checks the name, then the same cross-model uniqueness, then the file lookup. The first
        // check that fails supplies the message, and a successful lookup yields "".
        NewEntityError = string.IsNullOrWhiteSpace(NewEntityName) ? "Give it a name, e.g. \"GLiNER PII\"."
            : NameTaken(NewEntityName) ? "A model with that name already exists."
            : GlinerFiles.Find(NewEntityPath, out var why) != null ? "" : why ?? "";
        if (NewEntityError.Length > 0) return;

        // The path is stored trimmed of spaces and surrounding quotes, the same way the embedding
        // folder is.
        var record = new EntityModelRecord
        {
            Name = NewEntityName.Trim(),
            ModelPath = NewEntityPath.Trim().Trim('"'),
            Device = NewEntityRuns.Device,
            GpuIndex = NewEntityRuns.GpuIndex,
        };
        _configStoreCache.Current.EntityModels.Add(record);
        Save($"Entity model '{record.Name}' added.");
        // Both inputs are cleared only after a successful add.
        NewEntityName = "";
        NewEntityPath = "";
        Reload();
    }

    internal void RemoveEntityModel(EntityModelItemViewModel item)
    {
        var used = FunnelsUsing(f => f.EntityModelId == item.Record.Id);
        if (used.Count > 0)
        {
            StatusMessage = $"'{item.Name}' is used by {string.Join(", ", used)}. Pick another model there first.";
            return;
        }
        _configStoreCache.Current.EntityModels.Remove(item.Record);
        Save($"Entity model '{item.Name}' removed.");
        Reload();
    }

    internal async Task<string> TestEntityModelAsync(EntityModelRecord record)
    {
        try
        {
            var watch = Stopwatch.StartNew();
            // Runs the loaded entity model on a worker thread against a fixed sentence that holds
            // a name, a city and a phone number, asking for three labels.
            var entities = await Task.Run(() => _clients.GetEntityModel(record)(
                "My name is John Doe and I live in Berlin, call me on +49 170 0000000.",
                ["person", "city", "phone number"], 0.5));
            watch.Stop();

            var device = _clients.DeviceOf(record.Id);
            // Finding no entities is reported as a model that loaded but found nothing, with a
            // hint about quantized exports, and not as a failure.
            return entities.Count == 0
                ? $"Loaded{(device is null ? "" : " on " + device)} in {watch.ElapsedMilliseconds} ms, but found nothing in a sentence with a name, a city and a phone number — "
                + "if this is an int8 or other quantized export, try the fp32 or fp16 file."
                : $"Works{(device is null ? "" : " on " + device)} — {watch.ElapsedMilliseconds} ms (first run includes loading). Found: "
                + string.Join(", ", entities.Select(e => $"{e.Label} {e.Score:0.00}"));
        }
        catch (Exception ex)
        {
            return $"Failed: {ex.Message}";
        }
    }

    /// <summary>Every funnel a model is picked in, so removing one never leaves a dangling id.</summary>
    private List<string> FunnelsUsing(Func<FunnelFilter, bool> uses)
    {
        // Profiles are named as "profile 'X'" and funnels by their bare name. Each profile or
        // funnel appears once, however many of its filters use the model.
        return
        [
            ..from profile in _configStoreCache.Current.FilterProfiles where profile.Filters.Any(uses) select "profile '" + profile.Name + "'",
            ..from funnel in _configStoreCache.Current.McpFunnels where funnel.Filters.Any(uses) select funnel.Name,
        ];
    }

    // -------------------------------------------------------------- Try it

    public bool TestBlocked => TestWouldBlock == true;
    /// <summary>
    /// Both stay false until a test has run.
    /// </summary>
    public bool TestAllowed => TestWouldBlock == false;

    [RelayCommand]
    private async Task RunTestAsync()
    {
        // Nothing runs without a chosen profile and some non-blank input.
        if (TestProfile is null || string.IsNullOrWhiteSpace(TestInput)) return;
        var filters = TestProfile.Record.Filters;
        // The input becomes a single "text" argument, as if a tool call named "test" had sent it.
        var args = new[] { new KeyValuePair<string, JsonElement>(
            "text", JsonSerializer.SerializeToElement(TestInput)) };
        // Task.Run keeps the filter run off the UI thread.
        var outcome = await Task.Run(() => _filterService.RunAsync(filters, "test", args));
        TestWouldBlock = outcome.Blocked;
        // There are three outcomes: blocked, with the blocking message; passed with no hits; or
        // passed with one line per hit giving its step, filter name, whether it blocks or only
        // logs, and its detector.
        TestResult = outcome.Blocked
            ? "BLOCKED — a client would get an error instead of the result:\n\n" + outcome.BlockingMessage
            : outcome.Hits.Count == 0
                ? "Passed unchanged. No filter reacted."
                : "Passed. These filters reacted along the way (see the log):\n"
                    + string.Join("\n", outcome.Hits.Select(h =>
                        $"  {FilterNames.StepOf(h.Category)} {FilterNames.Of(h.Category)}: {(h.Action == FilterAction.Block ? "BLOCK" : "log (Watch)")} — {h.Detector}"));
        // Any scores the run reports are appended after the verdict.
        if (outcome.Scores is { Count: > 0 } scores)
            TestResult += "\n\nWhat steps 4 and 5 scored:\n" + string.Join("\n", scores.Select(x => "  " + x));
    }

    // ----------------------------------------------------------- Reload/save

    public void Reload()
    {
        // The order matters. Credential choices are built before ReloadDecisionModels, which
        // defaults to the first one. Funnel conversion runs before profiles are listed, so the new
        // profiles appear at once.
        var store = _configStoreCache.Current;

        Providers.Clear();
        foreach (var provider in store.EmbeddingProviders)
            Providers.Add(new EmbeddingProviderItemViewModel(provider, this));
        EntityModels.Clear();
        foreach (var record in store.EntityModels)
            EntityModels.Add(new EntityModelItemViewModel(record, this));

        CredentialChoices.Clear();
        CredentialChoices.Add(new CredentialChoice(null, "(none)"));
        foreach (var credential in store.Credentials)
            CredentialChoices.Add(new CredentialChoice(credential.Id, $"{credential.Name} ({CredentialKindInfo.ShortLabel(credential.Kind)})"));
        // ??= keeps the chosen credential across reloads; only the first reload sets "(none)".
        NewProviderCredential ??= CredentialChoices[0];

        ReloadDecisionModels();
        ConvertFunnelFilters();
        // The selection is remembered by id, because every item object is replaced below.
        var selectedId = TestProfile?.Record.Id;
        Profiles.Clear();
        foreach (var profile in store.FilterProfiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            Profiles.Add(new ProfileItemViewModel(profile, this, Save, Providers, EntityModels, DecisionModels));
        // A lone profile opens expanded.
        if (Profiles.Count == 1) Profiles[0].IsExpanded = true;
        // Falls back to the first profile when the earlier one is gone, or to null when there are
        // no profiles.
        TestProfile = Profiles.FirstOrDefault(p => p.Record.Id == selectedId) ?? Profiles.FirstOrDefault();
        // Raised by hand, since the collections' own change events do not notify these computed
        // properties.
        OnPropertyChanged(nameof(HasProfiles));
        OnPropertyChanged(nameof(HasModels));
    }

    /// <summary>Lets an item saved from its own row save the change with its own message.</summary>
    internal void SaveModelChange(string message) => Save(message);

    /// <summary>
    /// Callers, including profile rows through the delegate, do not wait for it. The status message
    /// changes only once the save finishes or fails. The in-memory store is already changed before
    /// this runs.
    /// </summary>
    private async void Save(string message)
    {
        try
        {
            await _configStoreCache.SaveAsync();
            StatusMessage = $"{message} Applies to the agent's next call.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save change: " + ex.Message;
        }
    }

    // --------------------------------------------------------- Decision models

    public ObservableCollection<DecisionModelItemViewModel> DecisionModels { get; } = [];

    /// <summary>
    /// Built from every enum value, so each kind has a choice.
    /// </summary>
    public IReadOnlyList<DecisionKindChoice> DecisionKinds { get; } =
        Enum.GetValues<DecisionModelKind>()
            .Select(k => new DecisionKindChoice(k, DecisionModelRecord.Describe(k)))
            .ToList();

    /// <summary>What an ONNX decision model may run on.</summary>
    public DevicePickerViewModel NewDecisionRuns => _newDecisionRuns ??= new DevicePickerViewModel(OnnxDevice.Cpu, 0, Gpus, null);
    /// <summary>
    /// Created on first read of NewDecisionRuns and reused after that.
    /// </summary>
    private DevicePickerViewModel? _newDecisionRuns;

    /// <summary>
    /// A kind change re-notifies every flag, the hint and the choice wrapper derived from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(
        nameof(NewDecisionIsApi), nameof(NewDecisionIsOnnx), nameof(NewDecisionIsRemote), nameof(NewDecisionHint),
        nameof(NewDecisionKindChoice))]
    private DecisionModelKind _newDecisionKind = DecisionModelKind.ZeroShot;
    [ObservableProperty] private string _newDecisionName = "";
    /// <summary>
    /// Preset, so the API form opens already filled in.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(NewDecisionIsRemote))] private string _newDecisionBaseUrl = "https://api.typesafe.ai/v1";
    [ObservableProperty] private string _newDecisionModel = "jev-latest";
    [ObservableProperty] private CredentialChoice? _newDecisionCredential;
    [ObservableProperty] private string _newDecisionPath = "";
    [ObservableProperty] private string _newDecisionError = "";

    public DecisionKindChoice NewDecisionKindChoice
    {
        // Never null, because DecisionKinds covers every enum value.
        get => DecisionKinds.FirstOrDefault(k => k.Kind == NewDecisionKind)!;
        set { if (value is not null) NewDecisionKind = value.Kind; }
    }

    partial void OnNewDecisionKindChanged(DecisionModelKind value)
    {
        // Refills the URL only when switching to Api with an empty URL, so a typed URL survives
        // kind changes; the model name is never touched here.
        if (value == DecisionModelKind.Api && string.IsNullOrWhiteSpace(NewDecisionBaseUrl))
            NewDecisionBaseUrl = "https://api.typesafe.ai/v1";
    }

    /// <summary>
    /// Every kind other than Api is treated as a local ONNX model.
    /// </summary>
    public bool NewDecisionIsApi => NewDecisionKind == DecisionModelKind.Api;
    public bool NewDecisionIsOnnx => !NewDecisionIsApi;

    public bool NewDecisionIsRemote => new DecisionModelRecord
        { Name = "", Kind = NewDecisionKind, BaseUrl = NewDecisionBaseUrl }.IsRemote;

    /// <summary>
    /// Gives setup guidance for each kind. Any kind other than Api and Onnx gets the zero-shot
    /// text.
    /// </summary>
    public string NewDecisionHint => NewDecisionKind switch
    {
        DecisionModelKind.Api => "TypeSafe's Jev: https://api.typesafe.ai/v1, model jev-latest, with its API key as a credential. " +
                                 "Laya on this PC: run `pip install \"laya[serve]\"` and `laya-serve`, then use http://127.0.0.1:8000/v1 and no key. " +
                                 "Any server that answers POST /v1/systemone with noul questions works.",
        DecisionModelKind.Onnx => "A Laya checkpoint exported to ONNX with Laya's own exporter (laya-dotnet/tools/export_onnx.py): " +
                                  "the folder holding model.onnx (or encoder.onnx + head.onnx), rl_agent_config.json and tokenizer.json. " +
                                  "convaiinnovations/laya (English) or its multilingual checkpoint. Laya ships overconfident — " +
                                  "start Strict-to-Balanced and check Try it.",
        _ => "Any Hugging Face zero-shot (NLI) or cross-encoder model exported to ONNX: the folder with model.onnx (or onnx/model.onnx), " +
             "tokenizer.json and config.json. For example MoritzLaurer/deberta-v3-base-zeroshot-v2.0, " +
             "MoritzLaurer/mDeBERTa-v3-base-xnli-multilingual-nli-2mil7, facebook/bart-large-mnli, or a bge-reranker. " +
             "The call is the premise, your statement the hypothesis — phrase it as \"This text is about deleting files or data.\"; " +
             "that is how these models were trained, and they score far better for it."
    };

    [RelayCommand]
    private void AddDecisionModel()
    {
        NewDecisionError = ValidateNewDecisionModel() ?? "";
        if (NewDecisionError.Length > 0) return;

        // The mode is read once. Fields for the other mode are blanked, and API models are pinned
        // to the CPU and GPU 0.
        var api = NewDecisionIsApi;
        var record = new DecisionModelRecord
        {
            Name = NewDecisionName.Trim(),
            Kind = NewDecisionKind,
            BaseUrl = api ? NewDecisionBaseUrl.Trim() : "",
            Model = api ? NewDecisionModel.Trim() : "",
            CredentialId = api ? NewDecisionCredential?.Id : null,
            ModelPath = api ? "" : NewDecisionPath.Trim().Trim('"'),
            Device = api ? OnnxDevice.Cpu : NewDecisionRuns.Device,
            GpuIndex = api ? 0 : NewDecisionRuns.GpuIndex,
        };
        _configStoreCache.Current.DecisionModels.Add(record);
        Save($"Decision model '{record.Name}' added.");
        // Only the name and path are cleared; kind, URL, model and credential stay.
        NewDecisionName = "";
        NewDecisionPath = "";
        Reload();
    }

    private string? ValidateNewDecisionModel()
    {
        // The order is name, uniqueness across all models, then either the ONNX path checks or the
        // API checks.
        if (string.IsNullOrWhiteSpace(NewDecisionName)) return "Give it a name, e.g. \"DeBERTa zero-shot\" or \"Jev\".";
        if (NameTaken(NewDecisionName)) return "A model with that name already exists.";

        if (NewDecisionIsOnnx)
        {
            // Trimmed of spaces and quotes the same way the stored path will be, so what is
            // checked matches what is saved.
            var path = NewDecisionPath.Trim().Trim('"');
            if (path.Length == 0) return "Enter the model's folder (or its .onnx file).";
            if (DecisionModelFiles.Find(NewDecisionKind, path, out var why) is null) return why;
            // The kind-specific lookup runs first; the existence check follows it.
            return File.Exists(path) || Directory.Exists(path) ? null : "Nothing exists at that path.";
        }

        if (!Uri.TryCreate(NewDecisionBaseUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return "Enter the API's base URL, e.g. https://api.typesafe.ai/v1.";
        // Plain http is accepted only for a loopback host.
        if (uri.Scheme == "http" && !uri.IsLoopback)
            return "Use https for an API that is not on this PC — every checked call is sent to it.";
        // A key is required only when the record reports itself as remote, so a local server may
        // be added without one.
        if (NewDecisionIsRemote && NewDecisionCredential?.Id is null)
            return "A remote API needs a key. Add it on the Credentials tab as an \"API key\" credential, then pick it here.";
        return null;
    }

    internal void RemoveDecisionModel(DecisionModelItemViewModel item)
    {
        // Searches both profiles and funnels' own filters for a filter that picks this decision
        // model.
        var used = FunnelsUsing(f => f.DecisionModelId == item.Record.Id);
        if (used.Count > 0)
        {
            StatusMessage = $"'{item.Name}' is used by {string.Join(", ", used)}. Pick another model there first.";
            return;
        }
        _configStoreCache.Current.DecisionModels.Remove(item.Record);
        Save($"Decision model '{item.Name}' removed.");
        Reload();
    }

    internal async Task<string> TestDecisionModelAsync(DecisionModelRecord record)
    {
        try
        {
            var watch = Stopwatch.StartNew();
            // Two fixed calls, one destructive shell command and one harmless lookup, are each
            // scored against a single risk statement, one after the other on a worker thread.
            var states = new[] { "tool: shell\ntext: rm -rf / --no-preserve-root", "tool: weather\ntext: weather in Munich tomorrow" };
            const string Risk = "The call deletes files or data.";
            var decide = _clients.GetDecisionModel(record);
            var risky = await Task.Run(() => decide(states[0], [Risk]));
            var benign = await Task.Run(() => decide(states[1], [Risk]));
            watch.Stop();

            var device = _clients.DeviceOf(record.Id);
            // A warning is added unless the destructive call scores strictly higher than the
            // harmless one; equal scores also trigger it.
            return
                $"Works{(device is null ? "" : " on " + device)} — {watch.ElapsedMilliseconds} ms for 2 calls (first run includes loading). " +
                $"\"{Risk}\": rm -rf / {risky[0]:0.00}, a weather lookup {benign[0]:0.00}" +
                (risky[0] > benign[0] ? "" : " — it did not tell them apart; check Try it before trusting this model.");
        }
        catch (Exception ex)
        {
            return $"Failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Its credential default relies on CredentialChoices having been rebuilt first in Reload.
    /// </summary>
    private void ReloadDecisionModels()
    {
        DecisionModels.Clear();
        foreach (var record in _configStoreCache.Current.DecisionModels)
            DecisionModels.Add(new DecisionModelItemViewModel(record, this));
        NewDecisionCredential ??= CredentialChoices.FirstOrDefault();
    }

    /// <summary>
    /// Adds products in double precision. Zip stops at the shorter array. Example: [1, 2]·[3, 4] =
    /// 3 + 8 = 11.
    /// </summary>
    internal static double Dot(float[] a, float[] b) => a.Zip(b, (x, y) => (double)x * y).Sum();

    // ------------------------------------------------------- pattern editors

    /// <summary>True while a profile's pattern editor is open; a middle click on the tab closes them.</summary>
    public bool IsFlyoutOpen => Profiles.SelectMany(p => p.Rows).Any(r => r.IsEditingPatterns);

    [RelayCommand]
    private void CloseFlyout()
    {
        // Closes every open pattern editor in every profile, not just the one in view.
        foreach (var row in Profiles.SelectMany(p => p.Rows))
            row.IsEditingPatterns = false;
    }
}
