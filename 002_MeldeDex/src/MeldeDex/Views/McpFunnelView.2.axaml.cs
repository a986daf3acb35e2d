using Avalonia.Controls;

namespace MeldeDex.Views;

/// <summary>
/// The MCP sources in the multi-tool catalog: one row per source, each with a Refresh
/// (re-read its tools, resources and prompts) and a Delete action.
/// </summary>
public partial class McpFunnelView : UserControl
{
    public McpFunnelView()
    {
        InitializeComponent();
    }
}
