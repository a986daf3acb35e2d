using Avalonia.Controls;

namespace MeldeDex.Views
{
    public partial class McpFunnelView : UserControl
    {
        public McpFunnelView()
        {
            InitializeComponent();
        }
    }
}
