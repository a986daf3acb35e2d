using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MeldeDex.Views;

public partial class RoutesView : UserControl
{
    public RoutesView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
