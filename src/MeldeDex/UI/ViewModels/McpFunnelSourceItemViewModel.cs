/*
 * Backs one source's panel inside the selected funnel, editing the funnel's McpFunnelSource entry
 * for that source: its pooled flag, its own filter profile, and a selection group each for tools,
 * resources and prompts. Every change is reported through onChanged with the source's name in
 * front.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One source inside a selected funnel: pooled or not, its own filter profile, and what of it is exposed.</summary>
public sealed partial class McpFunnelSourceItemViewModel : ObservableObject
{
    private readonly Action<string> _onChanged;

    public McpFunnelSourceItemViewModel(ConfigStore store, McpSourceRecord source, McpFunnelSource entry, Action<string> onChanged)
    {
        Source = source;
        Entry = entry;
        _onChanged = onChanged;
        // Groups show each offered name as agents see it; for example, prefix "gh" and tool
        // "search" read "gh__search".
        var prefix = source.Prefix + "__";
        FilterProfile = new FilterProfilePickerViewModel(store, () => entry.FilterProfileId, id => entry.FilterProfileId = id,
            message => onChanged($"{source.Name}: {message}"));
        Groups =
        [
            new McpSelectionGroupViewModel("Tools", source.Tools, entry.Tools, prefix, Changed),
            new McpSelectionGroupViewModel("Resources", source.Resources, entry.Resources, prefix, Changed),
            new McpSelectionGroupViewModel("Prompts", source.Prompts, entry.Prompts, prefix, Changed),
        ];
    }

    public McpSourceRecord Source { get; }
    public McpFunnelSource Entry { get; }
    public string Title => $"{Source.Name}  ({Source.Prefix}__)";
    /// <summary>
    /// A disabled source takes precedence over one never refreshed; a refreshed, enabled source has
    /// no hint.
    /// </summary>
    public string Hint => !Source.Enabled ? "Disabled on the sources list — not pooled anywhere"
        : Source.CheckedUtc is null ? "Not refreshed yet — press Refresh on the sources list to see what it offers" : "";
    public bool HasHint => Hint.Length > 0;
    public FilterProfilePickerViewModel FilterProfile { get; }
    public IReadOnlyList<McpSelectionGroupViewModel> Groups { get; }

    public bool IsPooled
    {
        get => Entry.Pooled;
        set
        {
            if (Entry.Pooled == value)
                return;
            Entry.Pooled = value;
            OnPropertyChanged();
            _onChanged(value ? $"{Source.Name} pooled" : $"{Source.Name} no longer pooled");
        }
    }

    private void Changed(string message) => _onChanged($"{Source.Name}: {message}");
}
