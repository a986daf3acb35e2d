namespace MeldeDex.Core.Models;

/// <summary>An entity (GLiNER) model.</summary>
public sealed partial class EntityModelRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
