using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeDex.Core.Models;
using Xunit;

namespace MeldeDex.Tests.Screens;

/// <summary>The guard for every screen: the main window as the program joins it, in single use, on a
/// configuration with one record of each kind; every tab opened and a row selected where a grid or list
/// has details, records added on tabs seen before, then Settings' Disconnect back to the Setup screen. Fails on any binding error Avalonia logs.</summary>
public sealed class ScreensGuardTests
{
    /// <summary>
    /// Each Take below collects what was logged since the previous Take, tagged with the screen it
    /// came from. So every error is tied to the step that caused it.
    /// </summary>
    [AvaloniaFact]
    public async Task EveryTab_DrawsWithoutBindingErrors()
    {
        var app = new Composition();
        var window = new MainWindow(app);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<Views.SetupView>(window.Content);
        // The Setup screen is checked before any store exists, so its errors are gathered on their
        // own.
        var seen = TestApp.BindingErrors.Take().Select(e => "Setup: " + e).ToList();

        var singleUse = app.Vault.SingleUse();
        // The store is filled before Connect, so every tab first draws with one record of each
        // kind.
        Fill(singleUse.Store);
        app.Vault.Connect(singleUse);
        Dispatcher.UIThread.RunJobs();

        var tabs = Assert.IsType<TabControl>(window.Content);
        Assert.Equal(["Routes", "Credentials", "MCP Funnel", "API to MCP", "Filters", "Settings"],
            tabs.Items.Cast<TabItem>().Select(t => (string)t.Header!));

        // Errors logged between connecting and the first tab are dropped. Only the per-tab pass
        // below collects them.
        TestApp.BindingErrors.Take();
        for (int i = 0; i < tabs.ItemCount; i++)
        {
            tabs.SelectedIndex = i;
            Dispatcher.UIThread.RunJobs();
            var view = (Control)((TabItem)tabs.Items[i]!).Content!;
            // ToList takes the grids first, because selecting a row can change the visual tree
            // being walked.
            foreach (var grid in view.GetVisualDescendants().OfType<DataGrid>().ToList())
            {
                // Row 0 exists because Fill gave every kind one record.
                grid.SelectedIndex = 0;
                Dispatcher.UIThread.RunJobs();
            }
            foreach (var list in view.GetVisualDescendants().OfType<ListBox>().ToList())
            {
                list.SelectedIndex = 0;
                Dispatcher.UIThread.RunJobs();
            }
            // Layout and pending jobs are run so that the bindings of any details shown resolve
            // before the errors are taken.
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            seen.AddRange(TestApp.BindingErrors.Take().Select(e => $"{((TabItem)tabs.Items[i]!).Header}: {e}"));
        }

        // Back on a tab once left, a grid re-uses its rows: for a record added there, and on API to MCP when shown again.
        tabs.SelectedIndex = 0;
        // Each add happens with its tab selected, so a grid already drawn gets a row for the new
        // record.
        app.Routes.NewUpstreamName = "Second";
        app.Routes.NewUpstreamBaseUrl = "https://second.example.org";
        await app.Routes.AddUpstreamCommand.ExecuteAsync(null);
        tabs.SelectedIndex = 1;
        app.Credentials.Name = "Second key";
        app.Credentials.ApiKey = "sk-second";
        await app.Credentials.SaveCommand.ExecuteAsync(null);
        tabs.SelectedIndex = 2;
        app.McpFunnel.NewFunnelName = "Second";
        await app.McpFunnel.AddFunnelCommand.ExecuteAsync(null);
        tabs.SelectedIndex = 3;
        Dispatcher.UIThread.RunJobs();
        seen.AddRange(TestApp.BindingErrors.Take().Select(e => "Added on a tab seen before: " + e));

        // Settings' Disconnect, asked and confirmed, goes back to the Setup screen.
        await app.Settings.DisconnectCommand.ExecuteAsync(null);
        await app.Settings.DisconnectCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<Views.SetupView>(window.Content);
        seen.AddRange(TestApp.BindingErrors.Take().Select(e => "Disconnect: " + e));
        // A second single-use store is filled and connected after the disconnect, to catch errors
        // from screens built on a second connect.
        var again = app.Vault.SingleUse();
        Fill(again.Store);
        app.Vault.Connect(again);
        Dispatcher.UIThread.RunJobs();
        seen.AddRange(TestApp.BindingErrors.Take().Select(e => "Connect again: " + e));

        // The message lists every error with its screen, so one failing run shows all of them.
        Assert.True(seen.Count == 0, string.Join(Environment.NewLine, seen));
    }

    /// <summary>One record of each kind, linked the way the screens link them.</summary>
    private static void Fill(ConfigStore store)
    {
        var credential = new CredentialRecord { Name = "Key", ApiKey = "sk-test", TestEndpoint = "http://127.0.0.1:9/ok" };
        var upstream = new UpstreamRecord { Name = "Api", BaseUrl = "https://api.example.org" };
        var profile = new FilterProfileRecord { Name = "Strict", Filters = [new FunnelFilter { Category = FilterCategory.Secrets, Level = FilterLevel.Balanced }] };
        // Records refer to one another by Id, so every record linked here is also added to the
        // store below.
        var route = new RouteMapping { Name = "api", PathPrefix = "/api", UpstreamId = upstream.Id, FilterProfileId = profile.Id };
        route.Credentials.Add(new RouteCredential { CredentialId = credential.Id, Placement = credential.DefaultPlacement });
        var bridge = new ApiBridgeRecord { Name = "Bridge", Slug = "bridge", RouteId = route.Id, ManifestJson = Core.Bridges.BridgeManifestReader.SampleJson };
        var source = new McpSourceRecord { Name = "Tools", Prefix = "tools", Kind = McpSourceKind.Url, Url = "http://127.0.0.1:9/mcp" };
        var funnel = new McpFunnelRecord { Name = "Funnel", Slug = "funnel" };
        funnel.Sources.Add(new McpFunnelSource { SourceId = source.Id });

        store.Credentials.Add(credential);
        store.Upstreams.Add(upstream);
        store.Routes.Add(route);
        store.FilterProfiles.Add(profile);
        store.ApiBridges.Add(bridge);
        store.McpSources.Add(source);
        store.McpFunnels.Add(funnel);
        store.EmbeddingProviders.Add(new EmbeddingProviderRecord { Name = "Embed", Kind = EmbeddingProviderKind.Ollama, BaseUrl = "http://127.0.0.1:11434", Model = "nomic-embed-text" });
        store.EntityModels.Add(new EntityModelRecord { Name = "Gliner", ModelPath = "/models/gliner" });
        store.DecisionModels.Add(new DecisionModelRecord { Name = "Decide", Kind = DecisionModelKind.Api, BaseUrl = "http://127.0.0.1:5600/v1", Model = "jev-latest" });
    }
}
