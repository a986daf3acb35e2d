namespace MeldeDex.Core.Models;

/// <summary>An MCP funnel: one endpoint over several sources.</summary>
public sealed partial class McpFunnelRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
