using System.Collections.ObjectModel;
using MeldeDex.Core.Session;

namespace MeldeDex.UI.ViewModels;

/// <summary>One button on the Setup screen: a vault to open, "Open file…" or a new vault.</summary>
public sealed class VaultChoiceViewModel(VaultChoice choice, string label)
{
    public VaultChoice Choice { get; } = choice;

    public string Label { get; } = label;
}

/// <summary>A group of vault buttons on the Setup screen (current, recent, found in the data folder);
/// a group with no buttons but a <see cref="Fallback"/> shows one "Use {Title}" button instead.</summary>
public sealed class VaultChoiceGroupViewModel(string title, IEnumerable<VaultChoiceViewModel> choices, VaultChoice? fallback = null)
{
    public string Title { get; } = title;

    /// <summary>
    /// The sequence is copied once here, so a lazy query passed in is evaluated at construction.
    /// </summary>
    public ObservableCollection<VaultChoiceViewModel> Choices { get; } = new(choices);

    public VaultChoice? Fallback { get; } = fallback;

    public bool HasChoices => Choices.Count > 0;

    /// <summary>
    /// A group with no choices and no fallback is hidden, for example an empty "Recent vaults".
    /// </summary>
    public bool IsVisible => HasChoices || Fallback is not null;
}
