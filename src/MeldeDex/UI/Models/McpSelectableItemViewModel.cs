using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.UI.Models;

namespace MeldeDex.UI.Models
{
    /// <summary>A tool, resource or prompt as a funnel shows it: its key, and its name with the source's prefix.</summary>
    public sealed record McpOfferedItem(string Key, string Title, string? Description)
    {
        /// <summary>The title; shown as plain text, so the "__" of the prefix is not read as an access key.</summary>
        public override string ToString() => Title;
    }
}

namespace MeldeDex.UI.ViewModels
{
    /// <summary>One tick of a selection group.</summary>
    public sealed partial class McpSelectableItemViewModel(McpOfferedItem item, bool isSelected, Action<McpSelectableItemViewModel> onToggled) : ObservableObject
    {
        private bool _isSelected = isSelected;

        public McpOfferedItem Item { get; } = item;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                    onToggled(this);
            }
        }
    }
}
