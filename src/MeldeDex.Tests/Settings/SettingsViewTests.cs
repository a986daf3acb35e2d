/*
 * Renders the Settings views on Avalonia's headless platform and drives them as a user would. The
 * tests check that the integrity rows come from the XAML templates and bind to SettingsViewModel,
 * that the activity text refreshes on its timer, and that project links get one button each, with
 * a failed open written to the error log. Dispatcher.UIThread.RunJobs runs after each change so
 * queued layout and binding work is done before the tree is searched.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.Helpers;
using MeldeDex.Views;
using Xunit;

namespace MeldeDex.Tests.Settings;

[Collection("ActivityLog")]
public sealed class SettingsViewTests
{
    [AvaloniaFact]
    public async Task IntegrityRows_AreTheXamlTemplates_AndTheirButtonsAct()
    {
        var kit = await new SettingsKit().WithVaultAsync();
        var orphan = new UpstreamRecord { Name = "left behind" };
        kit.Cache.Current.Upstreams.Add(orphan);
        // Syncing and then removing the upstream leaves it in the vault only, so the check lists
        // it as an orphan row.
        await kit.Vault.SyncAsync();
        kit.Cache.Current.Upstreams.Remove(orphan);
        await kit.Settings.CheckVaultCommand.ExecuteAsync(null);

        var window = new Window { Content = new SettingsView { DataContext = kit.Settings } };
        window.Show();
        // The integrity rows sit inside the Vault integrity expander, which is opened and given a
        // job run so the rows are laid out before the search.
        window.GetVisualDescendants().OfType<Expander>().First(e => (string?)e.Header == "Vault integrity").IsExpanded = true;
        Dispatcher.UIThread.RunJobs();

        var name = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "left behind");
        // The Delete button is found as the only button in the DockPanel around the name, which
        // ties the button to that row.
        var delete = name.GetVisualAncestors().OfType<DockPanel>().First().Children.OfType<Button>().Single();
        Assert.Equal("Delete", delete.Content);
        // Running the button's own command and parameter means a wrong CommandParameter binding
        // would delete nothing.
        await ((IAsyncRelayCommand)delete.Command!).ExecuteAsync(delete.CommandParameter);
        Assert.False(kit.Settings.HasOrphanItems);
        // Take drains the collected binding errors; none of them may mention Settings.
        Assert.Empty(TestApp.BindingErrors.Take().Where(e => e.Contains("Settings")));
    }

    [AvaloniaFact]
    public async Task RecentActivity_RefreshesEveryTwoSeconds()
    {
        var kit = new SettingsKit().InSingleUse();
        ActivityLog.Write("just done");
        // Waits past one two-second refresh, then runs jobs so the timer's update reaches
        // RecentActivity.
        await Task.Delay(2500);
        Dispatcher.UIThread.RunJobs();
        Assert.EndsWith("just done", kit.Settings.RecentActivity);
    }

    [AvaloniaFact]
    public void ProjectLinks_OneButtonPerLink_AFailedOpenIsShown()
    {
        var view = new ProjectLinksView();
        var buttons = view.GetLogicalDescendants().OfType<Button>().ToList();
        Assert.Equal(ProjectLinks.All.Select(l => l.Label), buttons.Select(b => (string)b.Content!));
        Assert.Equal(ProjectLinks.All.Select(l => l.Uri), buttons.Select(b => (string)ToolTip.GetTip(b)!));

        _ = new SettingsKit();
        // Opening the first link with a null first argument fails, and the failure must be written
        // to the error log with the link's address.
        ProjectLinks.Open(null, ProjectLinks.All[0].Uri);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(ProjectLinks.All[0].Uri, File.ReadAllText(ActivityLog.ErrorLogPath));
    }
}
