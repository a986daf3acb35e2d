/*
 * Backs one selection group of a source within a funnel, editing the McpSelection it was handed:
 * the mode and the ticked keys. Each offered catalog entry becomes a selectable item whose tick
 * callback updates the ticked keys. McpSelection.Exposes decides from mode and ticks which items
 * count as exposed, and the count and preview are recomputed on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;
using MeldeDex.UI.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>The tools, resources or prompts of one source in one funnel: the selection mode, the ticks, and what that exposes.</summary>
public sealed partial class McpSelectionGroupViewModel : ObservableObject
{
    private readonly McpSelection _selection;
    private readonly Action<string> _onChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandGlyph))]
    private bool _isExpanded;

    public McpSelectionGroupViewModel(string title, IEnumerable<McpCatalogEntry> offered, McpSelection selection, string prefix, Action<string> onChanged)
    {
        Title = title;
        _selection = selection;
        _onChanged = onChanged;
        // Titles join prefix and name, with the URI in parentheses for entries that have one;
        // prefix "gh__" and name "search" give "gh__search".
        Members = [.. offered.Select(e => new McpSelectableItemViewModel(
            new McpOfferedItem(e.Key, prefix + e.Name + (e.Uri is null ? "" : $"  ({e.Uri})"), e.Description),
            selection.Ticked.Contains(e.Key), OnTicked))];
    }

    public string Title { get; }
    public IReadOnlyList<McpSelectableItemViewModel> Members { get; }
    public IReadOnlyList<McpSelectionMode> SelectionModes { get; } = Enum.GetValues<McpSelectionMode>();
    public string ExpandGlyph => IsExpanded ? "▾" : "▸";
    public bool IsEverythingMode => _selection.Mode == McpSelectionMode.All;

    private IEnumerable<McpSelectableItemViewModel> Exposed => Members.Where(m => _selection.Exposes(m.Item.Key));

    /// <summary>"2 of 5 exposed".</summary>
    public string CountLabel => $"{Exposed.Count()} of {Members.Count} exposed";

    /// <summary>The exposed names as the agent sees them.</summary>
    public string Preview => Members.Count == 0 ? "Nothing offered (as of the last refresh)"
        : Exposed.Any() ? "Exposes: " + string.Join(", ", Exposed.Select(m => m.Item.Title)) : "Exposes nothing";

    public McpSelectionMode CurrentSelectionMode
    {
        get => _selection.Mode;
        set
        {
            if (_selection.Mode == value)
                return;
            _selection.Mode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsEverythingMode));
            // Exposure depends on the mode, so Changed redraws the count and preview.
            Changed($"{Title}: {value}");
        }
    }

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;

    private void OnTicked(McpSelectableItemViewModel item)
    {
        // The key is removed, then added back only if the item is now ticked, so the stored keys
        // follow the box either way.
        _selection.Ticked.Remove(item.Item.Key);
        if (item.IsSelected)
            _selection.Ticked.Add(item.Item.Key);
        Changed($"{item.Item.Title} {(item.IsSelected ? "ticked" : "unticked")}");
    }

    private void Changed(string message)
    {
        // Count and preview are raised before the message is built, which ends with the new count,
        // as in "search ticked — 2 of 5 exposed".
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(Preview));
        _onChanged($"{message} — {CountLabel}");
    }
}
