using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeDex.ViewModels;

namespace MeldeDex.Views;

public partial class CredentialsView : UserControl
{
    public CredentialsView()
    {
        InitializeComponent();
    }
}
