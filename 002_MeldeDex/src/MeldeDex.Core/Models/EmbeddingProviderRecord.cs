namespace MeldeDex.Core.Models;

/// <summary>An embedding model.</summary>
public sealed partial class EmbeddingProviderRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
