namespace MeldeDex.Core.Models;

/// <summary>An MCP server whose tools a funnel pools.</summary>
public sealed partial class McpSourceRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
