namespace MeldeDex.Core.Models;

/// <summary>The API to MCP tab's part of the configuration.</summary>
public sealed partial class ConfigStore
{
    /// <summary>Whether API bridges are served at all; off by default, separate from the MCP funnel switch.</summary>
    public bool ApiBridgesEnabled { get; set; }
}
