/*
 * Edits one step of a funnel by reading and writing that step's entry, found by category, in a
 * filter list it shares with its owner. The constructor loads the entry into backing fields
 * directly, so no change handler runs while loading. Later edits go through the generated setters,
 * whose change handlers call EnsureFilter to create the entry on first write, store the value and
 * report a message through onChanged. RebuildSecretRules and RebuildPatterns fill the chip and row
 * collections for the Secrets and PersonalData steps; every other category leaves them empty.
 * Decision models arrive afterwards through UseDecisionModels.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One step of an MCP funnel: its level, what it does to a tool
/// call on a match, and the settings that step needs.</summary>
public sealed partial class McpFunnelFilterItemViewModel : ObservableObject
{
	/// <summary>
	/// owner is the shared list itself, not a copy, so every write here is seen by whoever holds
	/// it; ownerName is called for each message, so the funnel's current name is shown even after a
	/// rename.
	/// </summary>
	private readonly List<FunnelFilter> owner; private readonly Func<string> ownerName; private readonly Action<string> onChanged;

	/// <summary>
	/// Reads the funnel's name through a lambda rather than once, so messages follow later renames.
	/// </summary>
	public McpFunnelFilterItemViewModel(McpFunnelRecord funnel, FilterCategory category, Action<string> onChanged,
		ObservableCollection<EmbeddingProviderItemViewModel>? providers = null, ObservableCollection<EntityModelItemViewModel>? entityModels = null) : this(funnel.Filters, () => funnel.Name, category, onChanged, providers, entityModels)
	{
	}

	public McpFunnelFilterItemViewModel(List<FunnelFilter> filters, Func<string> ownerName, FilterCategory category, Action<string> onChanged,
		ObservableCollection<EmbeddingProviderItemViewModel>? providers = null,
		ObservableCollection<EntityModelItemViewModel>? entityModels = null)
	{
		this.owner = filters;
		this.ownerName = ownerName;
		this.onChanged = onChanged;
		Category = category;
		Providers = providers ?? [];
		EntityModels = entityModels ?? [];
		// Secrets and PersonalData offer only Off and Balanced, with Balanced labelled "Deny" or
		// "On"; every other step offers all four levels.
		LevelChoices = category switch
		{
			FilterCategory.Secrets => [new(FilterLevel.Off, "Off"), new(FilterLevel.Balanced, "Deny")],
			FilterCategory.PersonalData => [new(FilterLevel.Off, "Off"), new(FilterLevel.Balanced, "On")],
			_ => [new(FilterLevel.Off, "Off"), new(FilterLevel.Relaxed, "Relaxed"), new(FilterLevel.Balanced, "Balanced"), new(FilterLevel.Strict, "Strict")],
		};

		// Fields rather than properties are assigned below, so OnLevelChanged and the other
		// handlers do not run and nothing is stored or reported while loading.
		var existing = Filter;
		level = existing?.Level ?? FilterLevel.Off;
		// A stored level this step does not offer is shown as Balanced, e.g. Strict on the Secrets
		// step; it is not written back until the user changes something.
		if (LevelChoices.All(c => c.Level != level))
			level = FilterLevel.Balanced;

		// Secrets ignores any stored action and is treated as Block, matching Store.
		action = category == FilterCategory.Secrets ? FilterAction.Block : existing?.Action ?? FilterAction.Block;
		// No stored id, or an id matching no provider, leaves the selection null.
		selectedProvider = Providers.FirstOrDefault(p => existing?.EmbeddingProviderId is { } id && p.Record.Id == id);
		selectedEntityModel = EntityModels.FirstOrDefault(m => existing?.EntityModelId is { } id && m.Record.Id == id);
		denyInstructionsText = Lines(existing?.DenyInstructions);
		denyExamplesText = Lines(existing?.DenyExamples);
		allowExamplesText = Lines(existing?.AllowExamples);
		// Joined with ", " so OnEntityLabelsTextChanged, which splits on commas, reads the same
		// list back.
		entityLabelsText = existing?.EntityLabels is { Count: > 0 } labels ? string.Join(", ", labels) : "";
		// Formatted with the invariant culture and two decimals, e.g. 0.4 becomes "0.40", so
		// OnThresholdTextChanged parses it back unchanged.
		thresholdText = existing?.Threshold is { } t ? t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";

		// Each rebuild returns at once for categories that are not its own.
		RebuildPatterns();
		RebuildSecretRules();
	}

	public FilterCategory Category { get; }
	public int Step => FilterNames.StepOf(Category);
	public string Name => FilterNames.Of(Category);
	/// <summary>
	/// For example, the step number and name joined as "2 · Name".
	/// </summary>
	public string Title => $"{Step} · {Name}";
	public bool IsSecrets => Category == FilterCategory.Secrets;
	public bool IsPersonalData => Category == FilterCategory.PersonalData;
	public bool IsEntities => Category == FilterCategory.Entities;
	public bool IsRiskyActions => Category == FilterCategory.RiskyActions;
	/// <summary>
	/// Secrets has no action choice because its action is held at Block.
	/// </summary>
	public bool HasAction => !IsSecrets;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LevelExplained), nameof(ActionExplained), nameof(IsOn), nameof(SelectedLevelChoice))]
	private FilterLevel level;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ActionExplained))]
	private FilterAction action;

	// Off, then what this step can offer.
	public IReadOnlyList<LevelChoice> LevelChoices { get; }
	/// <summary>
	/// A null coming from the view is ignored; any other choice goes through Level, whose change
	/// handler stores it.
	/// </summary>
	public LevelChoice? SelectedLevelChoice { get => LevelChoices.FirstOrDefault(c => c.Level == Level); set { if (value is not null && value.Level != Level) Level = value.Level; } }
	public bool IsOn => Level != FilterLevel.Off;

	/// <summary>
	/// The sentence depends on both category and IsOn; the on-state texts embed Threshold, so they
	/// change when the override or the level changes.
	/// </summary>
	public string LevelExplained => Category switch
	{
		FilterCategory.Secrets when !IsOn => "Off. Finds cloud and API keys, tokens, private keys, passwords and connection strings by the rules of the rules file; a match is always denied.",
		FilterCategory.Secrets => FiltersViewModel.SecretsDescription(),
		FilterCategory.PersonalData => IsOn ? "Checks for each pattern below, on this PC. Click one to switch it off; Edit patterns changes a regex or adds your own." : "Off. Finds personal data by pattern — emails, card numbers (Luhn), IBANs (mod-97), phone numbers, German tax and social security numbers, and your own regexes.",
		FilterCategory.Entities => IsOn ? $"Reports text the model labels as one of yours with a score of {Threshold:0.00} or more. Runs on this PC." : "Off. Finds personal data an entity model recognises — names, places, medical conditions — even where no pattern fits. Needs a GLiNER model (Models, above).",
		FilterCategory.Decision => IsOn ? $"Asks the model how likely each of your statements holds for the call, and acts when one reaches {Threshold:0.00}. Reads the call after steps 1–3 replaced what they found." : "Off. Write in plain words what must not happen (\"the call deletes data\") and a decision model — Jev, Laya, or any zero-shot model — answers with a probability for each call.",
		_ => IsOn ? $"Blocks calls whose closeness to your deny list is {Threshold:0.00} or more (0 = as close as everyday text, 1 = identical). Reads the call after steps 1–3 replaced what they found." : "Off. Judges each call by meaning with an embedding model: describe what to deny, give examples, and calls that come close are stopped.",
	};

	// The score behind LevelExplained's sentence: the step's own override
	// when there is one, the level's calibrated preset when not.
	private double Threshold => Filter?.Threshold ?? FilterService.PresetThreshold(Level, Category);

	/// <summary>
	/// Empty when the step is off or is Secrets, since then there is no action to explain.
	/// </summary>
	public string ActionExplained => !IsOn || IsSecrets ? ""
		: Action == FilterAction.Block
			? "Block: the call is not sent, and the agent is told which step stopped it. Later steps do not run."
			: "Watch: the call goes through and the match is logged (Settings tab). What matched is still replaced before later steps read the call.";

	// The rules this step has switched off, and the ones a search finds, as
	// chips — clicking one turns it on or off.
	public ObservableCollection<DetectorChipViewModel> SecretRuleMatches { get; } = [];
	public ObservableCollection<DetectorChipViewModel> SecretRulesOff { get; } = [];
	/// <summary>
	/// Computed from the collection, so RebuildSecretRules raises its change itself.
	/// </summary>
	public bool HasSecretRulesOff => SecretRulesOff.Count > 0;

	[ObservableProperty] private string secretRuleSearch = "", secretRuleSearchHint = "";

	/// <summary>
	/// Clears both chip lists and refills them from the current disabled set and search text; both
	/// stay empty for any step other than Secrets.
	/// </summary>
	private void RebuildSecretRules()
	{
		SecretRuleMatches.Clear();
		SecretRulesOff.Clear();

		if (!IsSecrets)
			return;

		// With no stored filter, no rule counts as off.
		var off = Filter?.DisabledDetectors
			.ToHashSet(StringComparer.Ordinal)
			?? [];

		var all = SecretRuleSet.Current.Rules;

		// Walks the current rule set, so a disabled id that the rule set no longer has gets no
		// chip.
		foreach (var r in all.Where(r => off.Contains(r.Id)))
			SecretRulesOff.Add(new(r.Id, SecretRuleSet.OriginOf(r.Id) == "yours", false, ToggleSecretRule, $"{SecretRuleSet.OriginOf(r.Id)}: {r.Description}"));

		var query = SecretRuleSearch.Trim();
		// A query needs at least two characters after trimming; matches exclude rules already off,
		// are case-insensitive on id or description, and at most 15 become chips while the hint
		// reports the full count.
		if (query.Length >= 2)
		{
			var found = all.Where(r => !off.Contains(r.Id) && (r.Id.Contains(query, StringComparison.OrdinalIgnoreCase) || r.Description.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
			foreach (var r in found.Take(15))
				SecretRuleMatches.Add(new(r.Id, SecretRuleSet.OriginOf(r.Id) == "yours", true, ToggleSecretRule, $"{SecretRuleSet.OriginOf(r.Id)}: {r.Description}"));

			SecretRuleSearchHint = found.Count == 0 ? "No rule matches." : found.Count > 15 ? $"{found.Count} rules match — the first 15 are shown. Click one to turn it off." : "Click a rule to turn it off.";
		}
		else
			SecretRuleSearchHint = "";

		OnPropertyChanged(nameof(HasSecretRulesOff));
	}

	private void ToggleSecretRule(DetectorChipViewModel chip)
	{
		// Removing first and adding back only when off keeps at most one entry per rule, however
		// often a chip is clicked.
		var filter = EnsureFilter();
		filter.DisabledDetectors.Remove(chip.Name);
		if (!chip.IsOn)
			filter.DisabledDetectors.Add(chip.Name);

		onChanged($"'{ownerName()}': secret rule {chip.Name} {(chip.IsOn ? "turned back on" : "turned off")}.");
		// Rebuilding moves the chip between the off list and the search results.
		RebuildSecretRules();
	}

	/// <summary>The owning list's filter for this step, when there is
	/// one.</summary>
	private FunnelFilter? Filter => owner.FirstOrDefault(f => f.Category == Category);

	/// <summary>The owning list's filter for this step, created and added to
	/// the end if absent.</summary>
	private FunnelFilter EnsureFilter()
	{
		if (Filter is { } existing)
			return existing;

		// A new entry starts from the step's current level and action and goes to the end of the
		// list.
		var created = new FunnelFilter { Category = Category, Level = Level, Action = Action };
		owner.Add(created);
		return created;
	}

	private void Store(string what)
	{
		var filter = EnsureFilter();
		filter.Level = Level;
		// Secrets is always stored as Block, whatever Action holds.
		filter.Action = IsSecrets ? FilterAction.Block : Action;
		onChanged("'" + ownerName() + "': " + what);
	}

	/// <summary>Every pattern the step knows, as chips that switch it on or
	/// off.</summary>
	public ObservableCollection<DetectorChipViewModel> Chips { get; } = [];

	/// <summary>The edit panel's rows — built-ins with their regex shown and
	/// editable, then the owner's own patterns with a Remove.</summary>
	public ObservableCollection<PatternEditorRowViewModel> PatternRows { get; } = [];

	[ObservableProperty] private bool isEditingPatterns;

	[RelayCommand]
	private void ToggleEditPatterns() => IsEditingPatterns = !IsEditingPatterns;

	private void RebuildPatterns()
	{
		Chips.Clear();
		PatternRows.Clear();
		if (!IsPersonalData)
			return;

		// With no stored entry, a throwaway filter shows the defaults without adding anything to
		// the owner's list.
		var existing = Filter ?? new FunnelFilter { Category = Category };
		var on = PersonalPatterns.Active(existing)
			.Select(p => p.Name)
			.ToHashSet(StringComparer.Ordinal);

		// Built-in patterns come first, in their shipped order, then the owner's own patterns in
		// stored order.
		foreach (var pattern in PersonalPatterns.BuiltIn)
		{
			Chips.Add(new(pattern.Name, false, on.Contains(pattern.Name), ToggleChip, null));
			var edited = existing.RegexOverrides.TryGetValue(pattern.Name, out var overridden);
			var hint = pattern.Check == PatternCheck.None ? pattern.Hint : $"{pattern.Hint} · plus a {pattern.Check} check";
			// A row shows the stored override when there is one, otherwise the shipped regex.
			PatternRows.Add(new(pattern.Name, edited ? overridden! : pattern.Regex, true, edited, hint, SaveRegex, ResetRow));
		}
		foreach (var pattern in existing.Patterns)
		{
			Chips.Add(new(pattern.Name, true, on.Contains(pattern.Name), ToggleChip, null));
			PatternRows.Add(new(pattern.Name, pattern.Regex, false, false, "Your pattern", SaveRegex, ResetRow));
		}
	}

	/// <summary>Stores only what differs from the default: a built-in that is
	/// off by default goes to <c>EnabledDetectors</c> when checked on; a
	/// built-in that is on by default, or an own pattern, goes to
	/// <c>DisabledDetectors</c> when checked off.</summary>
	private void ToggleChip(DetectorChipViewModel chip)
	{
		// Both lists are cleared for the name and then only a difference from the default is added
		// back; e.g. an off-by-default built-in unchecked leaves neither list holding it.
		var filter = EnsureFilter();
		var builtIn = PersonalPatterns.BuiltIn.FirstOrDefault(d => d.Name == chip.Name);

		filter.DisabledDetectors.Remove(chip.Name);
		filter.EnabledDetectors.Remove(chip.Name);
		if (builtIn is not null && !builtIn.OnByDefault && chip.IsOn)
			filter.EnabledDetectors.Add(chip.Name);

		if (builtIn is null || builtIn.OnByDefault)
		{
			if (!chip.IsOn)
				filter.DisabledDetectors.Add(chip.Name);
		}

		onChanged($"'{ownerName()}': {chip.Name} {(chip.IsOn ? "checked" : "no longer checked")}.");
	}

	/// <summary>The edit panel's save: built-ins are stored as an override
	/// only when they differ from the shipped regex; custom patterns update
	/// the entry itself.</summary>
	private string? SaveRegex(PatternEditorRowViewModel row, string regex)
	{
		// A validation problem is returned to the row and nothing is stored.
		var problem = PersonalPatterns.Validate(row.Name, regex);
		if (problem is not null)
			return problem;

		var filter = EnsureFilter();
		if (row.IsBuiltIn)
		{
			var shipped = PersonalPatterns.BuiltIn.First(d => d.Name == row.Name).Regex;
			// The override is dropped first and re-added only if it differs, so saving the shipped
			// regex again clears the override and the edited mark.
			filter.RegexOverrides.Remove(row.Name);
			if (regex != shipped)
				filter.RegexOverrides[row.Name] = regex;

			row.IsEdited = regex != shipped;
		}
		else
			filter.Patterns.First(p => p.Name == row.Name).Regex = regex;

		onChanged($"'{ownerName()}': pattern '{row.Name}' saved.");
		return null;
	}

	/// <summary>
	/// A built-in loses its override; an own pattern is removed along with its DisabledDetectors
	/// entry, so a later pattern of the same name starts checked.
	/// </summary>
	private void ResetRow(PatternEditorRowViewModel row)
	{
		var filter = EnsureFilter();
		if (row.IsBuiltIn)
		{
			filter.RegexOverrides.Remove(row.Name);
			onChanged($"'{ownerName()}': pattern '{row.Name}' reset to the built-in.");
		}
		else
		{
			filter.Patterns.RemoveAll(p => p.Name == row.Name);
			filter.DisabledDetectors.Remove(row.Name);
			onChanged($"'{ownerName()}': pattern '{row.Name}' removed.");
		}
		RebuildPatterns();
	}

	[ObservableProperty] private string newPatternName = "", newPatternRegex = "", patternError = "";

	[RelayCommand]
	private void AddPattern()
	{
		var name = NewPatternName.Trim();
		// The error is Validate's message, else a duplicate-name message if a built-in or own
		// pattern has the trimmed name (case-sensitive), else empty, which means the pattern is
		// added.
		PatternError = PersonalPatterns.Validate(name, NewPatternRegex)
					   ?? (PersonalPatterns.BuiltIn.Any(d => d.Name == name) || Filter?.Patterns.Any(p => p.Name == name) == true
						   ? "A pattern with that name already exists here." : "");
		if (PatternError.Length > 0)
			return;

		// The name is trimmed but the regex is stored as typed.
		EnsureFilter().Patterns.Add(new() { Name = name, Regex = NewPatternRegex });
		onChanged($"'{ownerName()}': pattern '{name}' added.");
		NewPatternName = "";
		NewPatternRegex = "";
		RebuildPatterns();
	}

	public ObservableCollection<EntityModelItemViewModel> EntityModels { get; }

	[ObservableProperty] private EntityModelItemViewModel? selectedEntityModel;
	[ObservableProperty] private string entityLabelsText;

	/// <summary>The starting list of labels the Suggest button fills
	/// in.</summary>
	public static string SuggestedLabels => "person, address, phone number, email, date of birth, medical condition, passport number, bank account number, credit card number";

	[RelayCommand]
	private void UseSuggestedLabels() => EntityLabelsText = SuggestedLabels;
	public ObservableCollection<EmbeddingProviderItemViewModel> Providers { get; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SelectedProviderIsOnnx), nameof(SelectedProviderIsApi))]
	private EmbeddingProviderItemViewModel? selectedProvider;

	public bool SelectedProviderIsOnnx => SelectedProvider?.IsOnnx ?? false;
	public bool SelectedProviderIsApi => SelectedProvider is { IsOnnx: false };

	/// <summary>Where the chosen model runs; null while none is chosen.</summary>
	public DevicePickerViewModel? SelectedProviderDevice => SelectedProvider?.DevicePicker;
	public DevicePickerViewModel? SelectedEntityModelDevice => SelectedEntityModel?.DevicePicker;
	public DevicePickerViewModel? SelectedDecisionModelDevice => SelectedDecisionModel?.DevicePicker;

	[ObservableProperty] private string denyInstructionsText, denyExamplesText, allowExamplesText;
	[ObservableProperty] private string thresholdText, thresholdError = "";

	/// <summary>Writes one of the step's lists to the owning filter through
	/// <c>set(f)</c> and reports it.</summary>
	private void StoreList(Action<FunnelFilter> set, string what)
	{
		set(EnsureFilter());
		onChanged($"'{ownerName()}': {Name} {what} saved.");
	}

	/// <summary>
	/// Joins with the platform newline; ToList undoes this.
	/// </summary>
	private static string Lines(List<string>? items) => items is null ? "" : string.Join(Environment.NewLine, items);

	/// <summary>Reads a text box back into a list: one item per line, blank
	/// lines and surrounding spaces dropped, at most 50 items of at most 500
	/// characters each.</summary>
	private static List<string> ToList(string text) => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(50).Select(l => l.Length > 500 ? l[..500] : l).ToList();

	/// <summary>The decision models to pick from, set by
	/// <see cref="UseDecisionModels" />.</summary>
	public ObservableCollection<DecisionModelItemViewModel> DecisionModels { get; private set; } = [];

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SelectedDecisionIsOnnx), nameof(SelectedDecisionIsApi))]
	private DecisionModelItemViewModel? selectedDecisionModel;

	public bool IsDecision => Category == FilterCategory.Decision;
	public bool SelectedDecisionIsOnnx => SelectedDecisionModel?.IsOnnx ?? false;
	public bool SelectedDecisionIsApi => SelectedDecisionModel is { IsOnnx: false };

	/// <summary>
	/// Sets the backing field, so OnSelectedDecisionModelChanged does not run and loading the
	/// stored model neither stores nor reports anything.
	/// </summary>
	internal void UseDecisionModels(ObservableCollection<DecisionModelItemViewModel> models)
	{
		DecisionModels = models ?? [];
		selectedDecisionModel = DecisionModels.FirstOrDefault(m => Filter?.DecisionModelId is { } id && m.Record.Id == id);
	}

	/// <summary>
	/// Called only when the level really changes; the message uses the choice's label, so Balanced
	/// on Secrets is reported as "Deny".
	/// </summary>
	partial void OnLevelChanged(FilterLevel value)
	{
		// Every change stores this step's level, switching it off included.
		Store($"step {Step} ({Name}) {(value == FilterLevel.Off ? "off" : LevelChoices.First(c => c.Level == value).Label)}.");
		// The rebuilds run after Store, so they read the entry Store may have just created.
		RebuildPatterns();
		RebuildSecretRules();
	}

	partial void OnActionChanged(FilterAction value) => Store($"step {Step} ({Name}) set to {value} on a match.");
	partial void OnSecretRuleSearchChanged(string value) => RebuildSecretRules();

	partial void OnSelectedEntityModelChanged(EntityModelItemViewModel? value)
	{
		if (value is null && EntityModels.Count == 0) return; // the list is being rebuilt (Reload), not the user's choice
		EnsureFilter().EntityModelId = value?.Record.Id;
		OnPropertyChanged(nameof(SelectedEntityModelDevice));
		onChanged($"'{ownerName()}': Entities now uses {value?.Name ?? "no model"}.");
	}

	partial void OnEntityLabelsTextChanged(string value)
	{
		// Splits on commas and newlines, trims, drops case-insensitive duplicates keeping the
		// first spelling and keeps 25, so "Person, person\nemail" stores ["Person", "email"].
		EnsureFilter().EntityLabels = value
			.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Take(25)
			.ToList();

		onChanged("'" + ownerName() + "': Entities labels saved.");
	}

	partial void OnSelectedProviderChanged(EmbeddingProviderItemViewModel? value)
	{
		// Same guard as the Entities selection: null with an empty provider list is taken as a
		// list rebuild and not stored.
		if (value is null && Providers.Count == 0) return;
		EnsureFilter().EmbeddingProviderId = value?.Record.Id;
		OnPropertyChanged(nameof(SelectedProviderDevice));
		onChanged($"'{ownerName()}': Meaning now uses {value?.Name ?? "no model"}.");
	}

	/// <summary>
	/// The Decision step keeps its statements in DenyInstructions, so only the message differs.
	/// </summary>
	partial void OnDenyInstructionsTextChanged(string value) => StoreList(f => f.DenyInstructions = ToList(value), IsDecision ? "statements" : "deny list");
	partial void OnDenyExamplesTextChanged(string value) => StoreList(f => f.DenyExamples = ToList(value), "deny examples");
	partial void OnAllowExamplesTextChanged(string value) => StoreList(f => f.AllowExamples = ToList(value), "allow examples");

	/// <summary>
	/// Empty text clears the override so the level's preset applies; otherwise a value above 0 and
	/// up to 1 in invariant format is stored, e.g. "0.4" but not "0,4" or "0".
	/// </summary>
	partial void OnThresholdTextChanged(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			ThresholdError = "";
			EnsureFilter().Threshold = null;
		}
		else if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var threshold) && threshold is > 0 and <= 1)
		{
			ThresholdError = "";
			EnsureFilter().Threshold = threshold;
		}
		else
		{
			ThresholdError = "A number between 0 and 1, like 0.40 — or leave it empty to use the level.";
			// On invalid input only the error is shown; the previous threshold stays stored and no
			// message is sent.
			return;
		}

		// LevelExplained reads Threshold from the stored entry, so it is raised after the write.
		OnPropertyChanged(nameof(LevelExplained));
		onChanged($"'{ownerName()}': step {Step} threshold {(string.IsNullOrWhiteSpace(value) ? "follows the level" : "set to " + value)}.");
	}

	partial void OnSelectedDecisionModelChanged(DecisionModelItemViewModel? value)
	{
		// Null with an empty model list is taken as a list rebuild and not stored.
		if (value is null && DecisionModels.Count == 0) return;
		EnsureFilter().DecisionModelId = value?.Record.Id;
		OnPropertyChanged(nameof(SelectedDecisionModelDevice));
		onChanged($"'{ownerName()}': Decision now uses {value?.Name ?? "no model"}.");
	}

	/// <summary>Every action a step can take on a match.</summary>
	public static IReadOnlyList<FilterAction> AllActions { get; } = Enum.GetValues<FilterAction>();
}
