using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using MeldeDex.UI.ViewModels;

#pragma warning disable CS8618 // Set by InitializeComponent()

namespace MeldeDex.Views
{
    public partial class FiltersView : UserControl
    {
    }
}
#pragma warning restore CS8618
