namespace MeldeDex.Core.Models;

/// <summary>A server that routes forward to.</summary>
public sealed partial class UpstreamRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
