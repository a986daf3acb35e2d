using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One entry of the filter profile picker: None (Id null) or a profile. Equal only to itself, so a
/// picker shown in place of another's finds none of the other's entries and takes over no choice from it.</summary>
public sealed class FilterProfileOption(Guid? id, string name)
{
    public Guid? Id { get; } = id;
    public string Name { get; } = name;

    public override string ToString() => Name;
}

/// <summary>DataContext of FilterProfilePickerTemplate: None or one of the Filters tab's profiles.</summary>
public sealed partial class FilterProfilePickerViewModel : ObservableObject
{
    private readonly Func<Guid?> _get;
    private readonly Action<Guid?> _set;
    private readonly Action<string> _onChanged;
    private readonly bool _loading;

    [ObservableProperty] private FilterProfileOption? _selected;

    public FilterProfilePickerViewModel(ConfigStore store, Func<Guid?> get, Action<Guid?> set, Action<string> onChanged)
    {
        _get = get;
        _set = set;
        _onChanged = onChanged;
        // None always comes first. Each option is a new object per picker, so entries compare by
        // reference only.
        Options = [new FilterProfileOption(null, "None — nothing is checked"),
                   .. store.FilterProfiles.Select(p => new FilterProfileOption(p.Id, p.Name))];
        var current = get();
        // A saved id with no matching profile leaves the picker empty instead of quietly showing
        // None.
        IsMissing = current is not null && Options.All(o => o.Id != current);
        // While _loading is set, the first selection neither saves nor reports a change.
        _loading = true;
        Selected = IsMissing ? null : Options.First(o => o.Id == current);
        _loading = false;
    }

    public IReadOnlyList<FilterProfileOption> Options { get; }

    /// <summary>The record names a profile that no longer exists.</summary>
    public bool IsMissing { get; private set; }

    partial void OnSelectedChanged(FilterProfileOption? value)
    {
        // Showing the picker in place of another's writes back the record's own choice: nothing to save.
        if (_loading || value is null || value.Id == _get())
            return;
        // Only a real change reaches here: loading, a cleared picker and the record's own current
        // choice all return above.
        _set(value.Id);
        if (IsMissing)
        {
            IsMissing = false;
            // IsMissing has no generated notification, so the binding is told by hand.
            OnPropertyChanged(nameof(IsMissing));
        }
        _onChanged(value.Id is null ? "Filter profile: none" : $"Filter profile: {value.Name}");
    }
}
