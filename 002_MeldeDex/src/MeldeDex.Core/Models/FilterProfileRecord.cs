namespace MeldeDex.Core.Models;

/// <summary>A named filter profile.</summary>
public sealed partial class FilterProfileRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
