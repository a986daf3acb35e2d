/*
 * Loads the control's XAML markup, then passes the control to PopulateLayout.
 */
using Avalonia.Controls;

namespace MeldeDex.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        PopulateLayout(new ViewServices(this), this);
    }
}
