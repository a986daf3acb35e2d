/*
 * Builds a selectable tree of OpenAPI operations: the picker wraps every operation summary in a
 * row, filters rows by the search text, and buckets the matches into groups by tag, first path
 * segment, method or one single bucket. Rows keep their tick across searches because only the
 * groups are rebuilt, and each rebuild re-parents the rows to the new groups. A tick change climbs
 * through the row's chain of groups, adjusting each group's selected-leaf count, while the picker
 * recounts its totals. Bulk changes go through SetSelection, which silences these per-row
 * notifications and raises everything once at the end.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

public abstract partial class OpenApiPickerNodeViewModel : ObservableObject
{
    /// <summary>
    /// Shared by rows and groups so a tree view can bind expansion on either node kind.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;
}

public sealed partial class OpenApiOperationRowViewModel : OpenApiPickerNodeViewModel
{
    /// <summary>
    /// Set by whichever group is built over this row; each rebuild replaces it, so tick changes
    /// reach only the current groups.
    /// </summary>
    internal OpenApiOperationGroupViewModel? Parent { get; set; }

    public OpenApiOperationRowViewModel(OpenApiOperationSummary summary)
    {
        Path = summary.Path;
        Method = summary.Method;
        OperationId = summary.OperationId;
        Summary = summary.Summary;
        Tags = summary.Tags;
        EstimatedBytes = summary.EstimatedBytes;
        // An untagged row shows "(untagged)", the same key the Tag grouping gives it.
        TagsDisplay = summary.Tags.Count > 0
            ? string.Join(", ", summary.Tags)
            : "(untagged)";
        // Written to the field, not the property, so OnIsSelectedChanged does not run; every row
        // starts ticked before any group counts it.
        _isSelected = true;
    }

    public string Path { get; }

    public string Method { get; }

    public string OperationId { get; }

    public string Summary { get; }

    public IReadOnlyList<string> Tags { get; }

    public int EstimatedBytes { get; }

    public string TagsDisplay { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>The path's tooltip: the whole row, since the path and summary are trimmed.</summary>
    public string PathToolTip => $"{Method} {Path}\n{(OperationId.Length > 0 ? OperationId : "(no operation ID)")} · {TagsDisplay}";

    /// <summary>
    /// The generated setter skips equal values, so this runs only on a real change and a bulk set
    /// that repeats a row's state cannot skew the group counters.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => Parent?.OnLeafSelectionChanged(value);
}

/// <summary>
/// A group node holding rows or nested groups, whose check box both reflects and drives every row
/// beneath it.
/// </summary>
public sealed class OpenApiOperationGroupViewModel : OpenApiPickerNodeViewModel
{
    private readonly OpenApiOperationPickerViewModel _owner;
    private int _selectedLeafCount;

    public OpenApiOperationGroupViewModel(
        OpenApiOperationPickerViewModel owner,
        string label,
        IReadOnlyList<OpenApiPickerNodeViewModel> children)
    {
        _owner = owner;
        Label = label;
        Children = children;
        // Flattens nested groups so Leaves lists every row under this node; any child that is not
        // a group is cast to a row.
        Leaves = children
            .SelectMany(child => child is OpenApiOperationGroupViewModel group
                ? group.Leaves
                : [(OpenApiOperationRowViewModel)child])
            .ToList();

        // Points each child back here so leaf changes can climb the chain of groups.
        foreach (OpenApiPickerNodeViewModel child in children)
        {
            if (child is OpenApiOperationGroupViewModel group)
            {
                group.Parent = this;
            }
            else
            {
                ((OpenApiOperationRowViewModel)child).Parent = this;
            }
        }

        // Seeded from the rows' current ticks, which survive rebuilds; OnLeafSelectionChanged
        // keeps it in step afterwards.
        _selectedLeafCount = Leaves.Count(leaf => leaf.IsSelected);
    }

    public string Label { get; }

    public IReadOnlyList<OpenApiPickerNodeViewModel> Children { get; }

    public IReadOnlyList<OpenApiOperationRowViewModel> Leaves { get; }

    /// <summary>
    /// For example 1 leaf gives "1 operation", 3 give "3 operations".
    /// </summary>
    public string CountLabel => Leaves.Count == 1 ? "1 operation" : $"{Leaves.Count} operations";

    internal OpenApiOperationGroupViewModel? Parent { get; set; }

    /// <summary>
    /// Tri-state: false when no leaf is ticked, true when all are, null in between, so 2 of 5
    /// ticked gives null.
    /// </summary>
    public bool? IsSelected
    {
        get
        {
            if (_selectedLeafCount == 0)
            {
                return false;
            }

            if (_selectedLeafCount == Leaves.Count)
            {
                return true;
            }

            return null;
        }
        // Null counts as clearing, so setting an indeterminate box unticks every leaf; the owner
        // does the work so counts refresh once.
        set => _owner.SetSelection(Leaves, value ?? false);
    }

    /// <summary>
    /// Called once per real change of a row below; adds or removes one and passes the same change
    /// up so every ancestor stays exact.
    /// </summary>
    internal void OnLeafSelectionChanged(bool isSelected)
    {
        _selectedLeafCount += isSelected ? 1 : -1;
        // During a bulk set the count still moves but the notification waits for
        // RefreshSelectionState.
        if (!_owner.IsBulkUpdating)
        {
            OnPropertyChanged(nameof(IsSelected));
        }

        Parent?.OnLeafSelectionChanged(isSelected);
    }

    /// <summary>
    /// Raises IsSelected here and in every nested group, catching up on notifications held back
    /// while bulk updating.
    /// </summary>
    internal void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(IsSelected));
        foreach (OpenApiOperationGroupViewModel child in Children.OfType<OpenApiOperationGroupViewModel>())
        {
            child.RefreshSelectionState();
        }
    }

    /// <summary>
    /// Opens or closes this group and all its nested groups together.
    /// </summary>
    internal void Expand(bool isExpanded)
    {
        IsExpanded = isExpanded;
        foreach (OpenApiOperationGroupViewModel child in Children.OfType<OpenApiOperationGroupViewModel>())
        {
            child.Expand(isExpanded);
        }
    }
}

/// <summary>
/// The OpenAPI operation picker: every operation a ticked-by-default row, searched, grouped, and
/// counted against the manifest's tool and size caps. Import and Cancel close it through
/// <see cref="CloseRequested"/>.
/// </summary>
public sealed partial class OpenApiOperationPickerViewModel : ObservableObject
{
    /// <summary>
    /// One row per operation in the same order as Operations, so an index into one is an index into
    /// the other.
    /// </summary>
    private readonly IReadOnlyList<OpenApiOperationRowViewModel> _rows;
    /// <summary>
    /// Added to the ticked rows' byte estimates to give EstimatedBytes.
    /// </summary>
    private readonly int _baseBytes;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private OpenApiGroupingOption _selectedGrouping;
    /// <summary>
    /// Replaced wholesale by Rebuild; holds only the rows the search matches.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<OpenApiOperationGroupViewModel> _groups = [];

    /// <param name="operations">The document's operations, in document order.</param>
    /// <param name="baseBytes">What the manifest takes besides its tools (name, instructions).</param>
    public OpenApiOperationPickerViewModel(IReadOnlyList<OpenApiOperationSummary> operations, int baseBytes = 512)
    {
        Operations = operations;
        _baseBytes = baseBytes;
        _rows = operations.Select(o => new OpenApiOperationRowViewModel(o)).ToList();
        // Tick changes update the totals at once unless a bulk set is running, which raises them
        // itself at the end.
        foreach (var row in _rows)
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OpenApiOperationRowViewModel.IsSelected) && !IsBulkUpdating)
                    RaiseCounts();
            };
        // Assigned to the field so the grouping change hook does not fire; the Rebuild below
        // builds the first groups.
        _selectedGrouping = GroupingOptions[0];
        Rebuild();
    }

    /// <summary>Raised by Import (true) and Cancel (false).</summary>
    public event Action<bool>? CloseRequested;

    public IReadOnlyList<OpenApiOperationSummary> Operations { get; }

    public IReadOnlyList<OpenApiGroupingOption> GroupingOptions { get; } =
    [
        new(OpenApiGroupingMode.Tag, "Tag"),
        new(OpenApiGroupingMode.PathSegment, "First path segment"),
        new(OpenApiGroupingMode.Method, "HTTP method"),
        new(OpenApiGroupingMode.None, "No grouping"),
    ];

    /// <summary>
    /// True only inside SetSelection's loop; groups and the row handler hold back their
    /// notifications while it is set.
    /// </summary>
    internal bool IsBulkUpdating { get; private set; }

    /// <summary>The ticked operations in document order, whether or not the search shows them.</summary>
    public IReadOnlyList<OpenApiOperationSummary> SelectedOperations =>
        _rows.Select((row, i) => (row, i)).Where(x => x.row.IsSelected).Select(x => Operations[x.i]).ToList();

    public int SelectedCount => _rows.Count(r => r.IsSelected);
    /// <summary>
    /// Counts only rows the current search shows.
    /// </summary>
    public int VisibleCount => Groups.Sum(g => g.Leaves.Count);
    /// <summary>
    /// With a base of 512 and two ticked rows of 300 bytes each, this gives 1112.
    /// </summary>
    public int EstimatedBytes => _baseBytes + _rows.Where(r => r.IsSelected).Sum(r => r.EstimatedBytes);

    public string FilterSummary => SearchText.Trim().Length == 0
        ? $"{_rows.Count} operations"
        : $"showing {VisibleCount} of {_rows.Count}";
    /// <summary>
    /// hidden is all ticked rows minus the ticked rows in the current groups; 10 ticked with 7
    /// shown adds " (3 not shown by the search)", and nothing is added when it is zero.
    /// </summary>
    public string SelectionSummary => $"{SelectedCount} of {_rows.Count} selected"
        + (SelectedCount - Groups.Sum(g => g.Leaves.Count(l => l.IsSelected)) is > 0 and var hidden ? $" ({hidden} not shown by the search)" : "");
    public string ToolCountText => $"{SelectedCount} / {BridgeManifestReader.MaxTools} tools";
    /// <summary>
    /// One optional decimal, so 1536 bytes shows as 1.5; the cap is whole KB by integer division.
    /// </summary>
    public string SizeText => $"≈ {EstimatedBytes / 1024.0:0.#} KB / {BridgeManifestReader.MaxBytes / 1024} KB";
    public bool IsOverToolCap => SelectedCount > BridgeManifestReader.MaxTools;
    public bool IsOverSizeCap => EstimatedBytes > BridgeManifestReader.MaxBytes;
    public bool IsOverCap => IsOverToolCap || IsOverSizeCap;

    /// <summary>Ticks or clears <paramref name="leaves"/> at once, then refreshes every count.</summary>
    internal void SetSelection(IEnumerable<OpenApiOperationRowViewModel> leaves, bool isSelected)
    {
        // Cleared in finally so a throwing setter cannot leave notifications silenced.
        IsBulkUpdating = true;
        try
        {
            foreach (var leaf in leaves)
                leaf.IsSelected = isSelected;
        }
        finally
        {
            IsBulkUpdating = false;
        }
        // Group counts already moved during the loop; this pass only announces the new IsSelected
        // values.
        foreach (var group in Groups)
            group.RefreshSelectionState();
        RaiseCounts();
    }

    /// <summary>Whether a row matches the search: a plain word anywhere, a pattern with * or ? the whole field.</summary>
    public static bool Matches(OpenApiOperationSummary operation, string search)
    {
        // Trimmed, so a search of only spaces matches everything.
        var term = search.Trim();
        if (term.Length == 0)
            return true;
        // Each tag is searched as its own field alongside method, path, operation ID and summary.
        string[] fields = [operation.Method, operation.Path, operation.OperationId, operation.Summary, .. operation.Tags];
        if (term.IndexOfAny(['*', '?']) < 0)
            return fields.Any(f => f.Contains(term, StringComparison.OrdinalIgnoreCase));
        // Escape turns * and ? into \* and \?, which become .* and .; the anchors make the pattern
        // cover a whole field, so "get*" matches "GET" but not "/get", and Singleline lets the
        // wildcards cross newlines.
        var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(term).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return fields.Any(f => System.Text.RegularExpressions.Regex.IsMatch(f, pattern,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline));
    }

    [RelayCommand]
    private void SelectAll() => SetSelection(Groups.SelectMany(g => g.Leaves), true);

    [RelayCommand]
    private void SelectNone() => SetSelection(Groups.SelectMany(g => g.Leaves), false);

    [RelayCommand]
    private void Import() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    partial void OnSearchTextChanged(string value) => Rebuild();

    partial void OnSelectedGroupingChanged(OpenApiGroupingOption value) => Rebuild();

    private void Rebuild()
    {
        // The index pairs each row with its summary so matching runs on the source operation.
        var visible = _rows.Where((_, i) => Matches(Operations[i], SearchText));
        // A null selection falls back to one bucket.
        var mode = SelectedGrouping?.Mode ?? OpenApiGroupingMode.None;
        Groups = visible
            .GroupBy(row => mode switch
            {
                OpenApiGroupingMode.Tag => row.Tags.Count > 0 ? row.Tags[0] : "(untagged)",
                OpenApiGroupingMode.PathSegment => "/" + row.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                OpenApiGroupingMode.Method => row.Method,
                _ => "All operations",
            })
            .Select(g => new OpenApiOperationGroupViewModel(this, g.Key, g.ToList<OpenApiPickerNodeViewModel>()) { IsExpanded = true })
            .ToList();
        // The Groups setter announces only Groups, so the values computed from it are raised here.
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(FilterSummary));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    private void RaiseCounts()
    {
        // Every value that depends on which rows are ticked.
        foreach (var name in new[] { nameof(SelectedCount), nameof(EstimatedBytes), nameof(SelectionSummary), nameof(ToolCountText),
                     nameof(SizeText), nameof(IsOverToolCap), nameof(IsOverSizeCap), nameof(IsOverCap), nameof(SelectedOperations) })
            OnPropertyChanged(name);
    }
}
