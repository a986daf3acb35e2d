namespace MeldeDex.Core.Models;

/// <summary>A decision model.</summary>
public sealed partial class DecisionModelRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
