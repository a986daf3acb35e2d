using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Templates;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

public partial class CredentialsView : UserControl
{
    public CredentialsView()
    {
        InitializeComponent();

        // The grid's cells and row actions are built in code (CredentialsView.RowActions.cs, CredentialsView.Cells.cs);
        // the XAML columns show them through these templates.
        Resources["StatusBrush"] = CreateStatusBrushConverter();
        // The status cell reads StatusBrush with FindResource when it is built, so the converter
        // has to be registered before any cell exists. Each template matches only
        // CredentialItemViewModel items.
        Resources["CredentialNameCell"] = new FuncDataTemplate<CredentialItemViewModel>((_, _) => BuildRowText());
        Resources["CredentialStatusCell"] = new FuncDataTemplate<CredentialItemViewModel>((_, _) => BuildStatusCell("Status", "StatusDisplay"));
        Resources["CredentialTestCell"] = new FuncDataTemplate<CredentialItemViewModel>((_, _) => BuildTextCell("TestResult", true));
        Resources["CredentialRowActions"] = new FuncDataTemplate<CredentialItemViewModel>((_, _) => BuildRowActions());
    }
}
