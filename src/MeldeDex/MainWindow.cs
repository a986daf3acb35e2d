using Avalonia.Controls;
using Avalonia.Threading;
using MeldeDex.UI.ViewModels;
using MeldeDex.Views;

namespace MeldeDex;

/// <summary>The Setup screen until a vault is connected or single use is started, then the tabs.</summary>
public sealed class MainWindow : Window
{
    private readonly Composition app;
    private TabControl tabs = new();
    private readonly List<Action> reloads = [];

    public MainWindow(Composition app)
    {
        this.app = app;
        Title = "MeldeDex";
        Width = 1280;
        Height = 860;
        MinWidth = 900;
        MinHeight = 600;
        Background = App.Theme("BgBrush");

        app.Vault.OpenChanged += (_, _) => Dispatcher.UIThread.Post(ShowScreen);
        ShowScreen();
    }

    /// <summary>New views each time a configuration is opened, as for the Setup view: views shown again
    /// rebuild their rows while shown, losing their bindings' ancestor.</summary>
    private TabControl NewTabs()
    {
        tabs = new TabControl { Margin = new Avalonia.Thickness(8, 4, 8, 8) };
        reloads.Clear();
        AddTab("Routes", new RoutesView(), app.Routes, app.Routes.Reload);
        AddTab("Credentials", new CredentialsView(), app.Credentials, app.Credentials.Reload);
        AddTab("MCP Funnel", new McpFunnelView(), app.McpFunnel, app.McpFunnel.Reload);
        AddTab("API to MCP", new ApiBridgeView(), app.ApiBridges, app.ApiBridges.Reload);
        AddTab("Filters", new FiltersView(), app.FiltersScreen, app.FiltersScreen.Reload);
        AddTab("Settings", new SettingsView(), app.Settings, app.Settings.Reload);
        tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, tabs)) ReloadSelected(); };
        return tabs;
    }

    private void AddTab(string header, Control view, object viewModel, Action reload)
    {
        view.DataContext = viewModel;
        tabs.Items.Add(new TabItem { Header = header, Content = view });
        reloads.Add(reload);
    }

    private void ReloadSelected()
    {
        if (tabs.SelectedIndex >= 0 && tabs.SelectedIndex < reloads.Count)
            reloads[tabs.SelectedIndex]();
    }

    private void ShowScreen()
    {
        if (app.Vault.IsOpen)
        {
            Content = NewTabs();
            tabs.SelectedIndex = 0;
            ReloadSelected();
        }
        else
            Content = new SetupView { DataContext = app.Setup };
    }
}
