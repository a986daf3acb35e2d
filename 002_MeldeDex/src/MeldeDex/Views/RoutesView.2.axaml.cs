using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MeldeDex.Views;

public partial class RoutesView : UserControl
{
    public RoutesView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
