using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels
{
    /// <summary>One tool's filter profile, expandable to list each one's funnel step.
    /// Holds its own <see cref="Rows"/> so the same levels panel can render a profile's funnel in any
    /// context.</summary>
    public sealed partial class ProfileItemViewModel : ObservableObject
    {
        private readonly FiltersViewModel _owner;   // for rename / duplicate / remove bookkeeping
        [ObservableProperty] private string _nameText;
        [ObservableProperty] private bool _isExpanded;

        // Why a rename didn't take (empty when it did or nothing's wrong). Bound under the name field.
        [ObservableProperty] private string _nameError = "";

        /// <summary>The users of this profile — filled on construction, refreshed through
        /// <see cref="RefreshUsedBy"/>.</summary>
        public List<string> UsedBy { get; private set; } = [];

        public ProfileItemViewModel(FilterProfileRecord record, FiltersViewModel owner, Action<string> onChanged,
            ObservableCollection<EmbeddingProviderItemViewModel>? providers = null,
            ObservableCollection<EntityModelItemViewModel>? entityModels = null,
            ObservableCollection<DecisionModelItemViewModel>? decisionModels = null)
        {
            Record = record;
            _owner = owner;
            _nameText = record.Name;
            // One row per filter category, in enum order. The name delegate reads the record, so
            // the rows see a rename at once.
            Rows = [.. Enum.GetValues<FilterCategory>()
                .Select(c => new McpFunnelFilterItemViewModel(record.Filters, () => Record.Name, c, onChanged, providers, entityModels))];
            // Decision models are passed after construction, one row at a time.
            foreach (var row in Rows) row.UseDecisionModels(decisionModels);
            // Filled on construction so UsedBySummary is ready before the first binding.
            RefreshUsedBy();
        }

        public FilterProfileRecord Record { get; }
        public string Name => Record.Name;
        public IReadOnlyList<McpFunnelFilterItemViewModel> Rows { get; }
        public string UsedBySummary => UsedBy.Count == 0 ? "Not used yet" : "Used by " + string.Join(", ", UsedBy);
        public string StepsSummary => string.Join(" · ", Rows.Select(r => $"{r.Step} {r.Name}: {(r.IsOn ? r.SelectedLevelChoice?.Label : "Off")}"));

        /// <summary>
        /// UsedBy is replaced rather than changed, so the summary is raised by hand.
        /// </summary>
        internal void RefreshUsedBy() { UsedBy = _owner.UsersOf(Record.Id); OnPropertyChanged(nameof(UsedBySummary)); }

        partial void OnNameTextChanged(string value)
        {
            // Typing the saved name back clears any error without saving.
            if (value == Record.Name) { NameError = ""; return; }
            // On success RenameProfile has already saved. On failure the record keeps its old name
            // and the box keeps the typed text.
            NameError = _owner.RenameProfile(this, value) ?? "";
            // Name reads Record.Name, which changes only when the rename succeeded.
            if (NameError.Length == 0) OnPropertyChanged(nameof(Name));
        }

        [RelayCommand] private void Duplicate() => _owner.DuplicateProfile(this);
        [RelayCommand] private void Remove() => _owner.RemoveProfile(this);

        public override string ToString() => Name;
    }

    /// <summary>One detector chip — a detector name plus an on/off state, marked by whether it's
    /// one of this app's own custom ones or a built-in one. Click to toggle; the owner is told
    /// afterwards.</summary>
    public sealed partial class DetectorChipViewModel : ObservableObject
    {
        private readonly Action<DetectorChipViewModel> _onToggle;

        /// <summary>What this detector is, shown first in the tooltip; may be blank.</summary>
        private readonly string? _description;

        public DetectorChipViewModel(string name, bool isCustom, bool isOn, Action<DetectorChipViewModel> onToggle, string? description = null)
        {
            _onToggle = onToggle;
            _description = description;
            Name = name;
            IsCustom = isCustom;
            // The backing field is set directly so construction fires no change notification.
            _isOn = isOn;
        }

        public string Name { get; }

        /// <summary>True for one of this app's own custom PII detectors.</summary>
        public bool IsCustom { get; }

        /// <summary>Hover detail — what this detector is plus its current state.</summary>
        public string Tip => (_description is { Length: > 0 } desc ? desc + "\n" : "")
            + (IsOn ? "On in this profile. Click to turn it off." : "Off in this profile. Click to turn it back on.");

        [ObservableProperty] private bool _isOn;
        /// <summary>
        /// Tip and Glyph are derived from IsOn, so both are raised with it.
        /// </summary>
        partial void OnIsOnChanged(bool value) { OnPropertyChanged(nameof(Tip)); OnPropertyChanged(nameof(Glyph)); }

        /// <summary>The chip's on/off cue: a tick when on, a cross when off.</summary>
        public string Glyph => IsOn ? "✓" : "✕";

        [RelayCommand]
        private void Toggle()
        {
            // Flip first so the owner's callback reads the new state.
            IsOn = !IsOn;
            _onToggle(this);
        }
    }

    /// <summary>One editable pattern-library row: the built-ins and the user's extras share the
    /// same two-box shape — a name and a pattern. Built-ins are editable like any other pattern; the
    /// only difference is that a pristine built-in row's reset is unavailable (<see cref="CanReset"/>)
    /// and a custom row's reset removes it.</summary>
    public sealed partial class PatternEditorRowViewModel : ObservableObject
    {
        private readonly Func<PatternEditorRowViewModel, string, string?> _save;   // null means OK
        private readonly Action<PatternEditorRowViewModel> _reset;

        public PatternEditorRowViewModel(string name, string regex, bool isBuiltIn, bool isEdited, string? hint, Func<PatternEditorRowViewModel, string, string?> save, Action<PatternEditorRowViewModel> reset)
        {
            Name = name;
            // The backing field is set directly so construction does not trigger a save.
            _regex = regex;
            IsBuiltIn = isBuiltIn;
            _isEdited = isEdited;
            Hint = hint;
            _save = save;
            _reset = reset;
        }

        /// <summary>The rule's name.</summary>
        public string Name { get; }
        public bool IsBuiltIn { get; }
        public string? Hint { get; }
        public string ResetLabel => IsBuiltIn ? "Reset" : "Remove";
        /// <summary>
        /// A custom row can always be removed. A built-in can be reset only once it has been
        /// edited.
        /// </summary>
        public bool CanReset => !IsBuiltIn || IsEdited;

        [ObservableProperty] private string _regex;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanReset))] private bool _isEdited;
        [ObservableProperty] private string _error = "";

        /// <summary>
        /// Every edit saves at once. Save returns null when the pattern is accepted, which clears
        /// the error.
        /// </summary>
        partial void OnRegexChanged(string value) => Error = _save(this, value) ?? "";

        [RelayCommand] private void Reset() => _reset(this);
    }
}
