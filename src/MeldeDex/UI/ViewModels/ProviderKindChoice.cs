using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One entry of the embedding kind picker: the kind and what it costs and where it runs.</summary>
public sealed record ProviderKindChoice(EmbeddingProviderKind Kind, string Label)
{
    /// <summary>
    /// Pickers without an item template show the label.
    /// </summary>
    public override string ToString() => Label;
}
