using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

public abstract partial class OpenApiPickerNodeViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;
}

public sealed partial class OpenApiOperationRowViewModel : OpenApiPickerNodeViewModel
{
    internal OpenApiOperationGroupViewModel? Parent { get; set; }

    public OpenApiOperationRowViewModel(OpenApiOperationSummary summary)
    {
        Path = summary.Path;
        Method = summary.Method;
        OperationId = summary.OperationId;
        Summary = summary.Summary;
        Tags = summary.Tags;
        EstimatedBytes = summary.EstimatedBytes;
        TagsDisplay = summary.Tags.Count > 0
            ? string.Join(", ", summary.Tags)
            : "(untagged)";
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
}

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
        Leaves = children
            .SelectMany(child => child is OpenApiOperationGroupViewModel group
                ? group.Leaves
                : [(OpenApiOperationRowViewModel)child])
            .ToList();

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

        _selectedLeafCount = Leaves.Count(leaf => leaf.IsSelected);
    }

    public string Label { get; }

    public IReadOnlyList<OpenApiPickerNodeViewModel> Children { get; }

    public IReadOnlyList<OpenApiOperationRowViewModel> Leaves { get; }

    public string CountLabel => Leaves.Count == 1 ? "1 operation" : $"{Leaves.Count} operations";

    internal OpenApiOperationGroupViewModel? Parent { get; set; }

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
        set => _owner.SetSelection(Leaves, value ?? false);
    }

    internal void OnLeafSelectionChanged(bool isSelected)
    {
        _selectedLeafCount += isSelected ? 1 : -1;
        if (!_owner.IsBulkUpdating)
        {
            OnPropertyChanged(nameof(IsSelected));
        }

        Parent?.OnLeafSelectionChanged(isSelected);
    }

    internal void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(IsSelected));
        foreach (OpenApiOperationGroupViewModel child in Children.OfType<OpenApiOperationGroupViewModel>())
        {
            child.RefreshSelectionState();
        }
    }

    internal void Expand(bool isExpanded)
    {
        IsExpanded = isExpanded;
        foreach (OpenApiOperationGroupViewModel child in Children.OfType<OpenApiOperationGroupViewModel>())
        {
            child.Expand(isExpanded);
        }
    }
}
