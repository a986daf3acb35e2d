using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One entry of the filter profile picker: None (Id null) or a profile.</summary>
public sealed record FilterProfileOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>DataContext of FilterProfilePickerTemplate: None or one of the Filters tab's profiles.</summary>
public sealed partial class FilterProfilePickerViewModel : ObservableObject
{
    private readonly Action<Guid?> _set;
    private readonly Action<string> _onChanged;
    private readonly bool _loading;

    [ObservableProperty] private FilterProfileOption? _selected;

    public FilterProfilePickerViewModel(ConfigStore store, Func<Guid?> get, Action<Guid?> set, Action<string> onChanged)
    {
        _set = set;
        _onChanged = onChanged;
        Options = [new FilterProfileOption(null, "None — nothing is checked"),
                   .. store.FilterProfiles.Select(p => new FilterProfileOption(p.Id, p.Name))];
        var current = get();
        IsMissing = current is not null && Options.All(o => o.Id != current);
        _loading = true;
        Selected = IsMissing ? null : Options.First(o => o.Id == current);
        _loading = false;
    }

    public IReadOnlyList<FilterProfileOption> Options { get; }

    /// <summary>The record names a profile that no longer exists.</summary>
    public bool IsMissing { get; private set; }

    partial void OnSelectedChanged(FilterProfileOption? value)
    {
        if (_loading || value is null)
            return;
        _set(value.Id);
        if (IsMissing)
        {
            IsMissing = false;
            OnPropertyChanged(nameof(IsMissing));
        }
        _onChanged(value.Id is null ? "Filter profile: none" : $"Filter profile: {value.Name}");
    }
}
