using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One entry of the decision model kind picker.</summary>
public sealed record DecisionKindChoice(DecisionModelKind Kind, string Label)
{
    /// <summary>
    /// A picker with no item template shows this text for the entry.
    /// </summary>
    public override string ToString() => Label;
}
