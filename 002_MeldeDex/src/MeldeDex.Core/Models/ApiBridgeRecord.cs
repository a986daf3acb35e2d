namespace MeldeDex.Core.Models;

/// <summary>An API bridge: a route served as MCP tools by its manifest.</summary>
public sealed partial class ApiBridgeRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
