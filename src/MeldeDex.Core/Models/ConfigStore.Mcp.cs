namespace MeldeDex.Core.Models;

/// <summary>The MCP Funnel tab's part of the configuration.</summary>
public sealed partial class ConfigStore
{
    /// <summary>Whether MCP funnels are served at all; off by default.</summary>
    public bool McpFunnelEnabled { get; set; }
}
