using Avalonia.Controls;

namespace MeldeDex.Views;

public partial class FiltersView : UserControl
{
    public FiltersView() => InitializeComponent();
}
