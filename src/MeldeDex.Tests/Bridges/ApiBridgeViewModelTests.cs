/*
 * Tests drive the API bridge view model through its commands against a JSON vault and scripted
 * dialogs, then check status text, the manifest editor and what comes back when the vault is
 * reopened. Create wires a fresh store into the shared cache and vault, optionally with one route
 * so that saving a bridge can succeed. A second class renders the bridge tab and the OpenAPI
 * operation picker in a headless Avalonia window and checks that switching bridges logs nothing
 * and that bindings of these views report no errors.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.ViewModels;
using MeldeDex.Views;
using Xunit;

namespace MeldeDex.Tests.Bridges;

/// <summary>
/// Tests in one xUnit collection run one at a time, which matters because each one repoints the
/// static ActivityLog.DataFolder.
/// </summary>
[Collection("ActivityLog")]
public sealed class ApiBridgeViewModelTests
{
    private readonly JsonVault vault = new();
    private readonly FakeDialogs dialogs = new();
    private readonly ConfigStoreCache cache = new();

    /// <summary>
    /// A new temporary folder per test instance keeps one test's log lines out of another's count.
    /// </summary>
    public ApiBridgeViewModelTests() =>
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-bridges-").FullName;

    /// <summary>
    /// Without withRoute the store has no route, so saving a bridge is refused.
    /// </summary>
    internal ApiBridgeViewModel Create(bool withRoute = true)
    {
        var store = new ConfigStore { FilterProfiles = [new FilterProfileRecord { Name = "Strict" }] };
        if (withRoute)
            store.Routes.Add(new RouteMapping { Name = "shop", PathPrefix = "/shop" });
        cache.Attach(store, vault);
        return new ApiBridgeViewModel(cache, dialogs.Dialogs);
    }

    /// <summary>
    /// Single throws unless exactly one bridge carries the name.
    /// </summary>
    internal static async Task<ApiBridgeItemViewModel> SaveSampleBridge(ApiBridgeViewModel vm, string name = "My Shop API")
    {
        vm.LoadSampleCommand.Execute(null);
        vm.NewBridgeName = name;
        await vm.SaveCommand.ExecuteAsync(null);
        return vm.Bridges.Single(b => b.Name == name);
    }

    [Fact]
    public void EnableSwitch_IsSavedToTheVault()
    {
        var vm = Create();
        Assert.False(vm.BridgesEnabled);
        vm.BridgesEnabled = true;
        // Reading the reopened vault, not the live cache, shows the switch was written as soon as
        // it was set.
        Assert.True(vault.Reopen().Current.ApiBridgesEnabled);
    }

    [Fact]
    public async Task ManifestEditor_LoadsImportsSavesAndChecksEveryEdit()
    {
        var vm = Create();
        vm.LoadSampleCommand.Execute(null);
        Assert.True(vm.ManifestIsValid);
        Assert.StartsWith("Valid — would serve 3 tools, 1 prompt and 1 skill", vm.ManifestStatus);
        Assert.Contains(vm.ManifestPreview, l => l.StartsWith("tool    search — by kind: issues → GET /search/issues"));
        Assert.Contains(vm.ManifestPreview, l => l.StartsWith("skill"));

        // Dropping the leading slash of the first tool's path must make the manifest invalid, and
        // the status must name the field by its JSON path.
        vm.ManifestText = vm.ManifestText.Replace("\"path\": \"/issues/{number}\"", "\"path\": \"issues\"");
        Assert.False(vm.ManifestIsValid);
        Assert.Contains("tools[0] (\"get_issue\").request.path", vm.ManifestStatus);

        // Saving the sample must write exactly SampleJson, and importing that file must give a
        // valid manifest again.
        dialogs.SavePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sample.json");
        await vm.SaveSampleCommand.ExecuteAsync(null);
        Assert.Equal(BridgeManifestReader.SampleJson, File.ReadAllText(dialogs.SavePath));

        dialogs.OpenPath = dialogs.SavePath;
        await vm.ImportManifestCommand.ExecuteAsync(null);
        Assert.True(vm.ManifestIsValid);

        // One character past MaxBytes, all ASCII so one byte each, must be refused rather than
        // parsed.
        dialogs.OpenPath = FakeDialogs.Temp("huge.json", new string('x', BridgeManifestReader.MaxBytes + 1));
        await vm.ImportManifestCommand.ExecuteAsync(null);
        Assert.StartsWith("Refused", vm.ManifestStatus);
    }

    [Fact]
    public async Task ImportOpenApi_PickerSearchGroupAndTickWritesADraft()
    {
        var vm = Create();
        dialogs.OpenPath = FakeDialogs.Temp("shop.yaml", FakeDialogs.ShopYaml);
        // The callback stands in for the picker dialog; returning true confirms the import.
        dialogs.Pick = picker =>
        {
            picker.SearchText = "user";
            Assert.Equal("showing 5 of 6", picker.FilterSummary); // listOrders matches by its summary
            picker.SelectedGrouping = picker.GroupingOptions.Single(o => o.Mode == OpenApiGroupingMode.Tag);
            Assert.Equal(["users", "orders"], picker.Groups.Select(g => g.Label));
            // Select none clears only the rows the search shows, so hidden getOrder stays ticked.
            picker.SelectNoneCommand.Execute(null);
            Assert.Equal("1 of 6 selected (1 not shown by the search)", picker.SelectionSummary); // getOrder is hidden and still ticked
            // Index 1 is the orders group, by the tag order asserted above.
            picker.Groups[1].IsSelected = true;
            picker.SearchText = "*User";
            picker.Groups[0].Leaves.Single(r => r.OperationId == "getUser").IsSelected = true;
            picker.SearchText = "";
            picker.Groups.Single(g => g.Label == "orders").Leaves.Single(r => r.OperationId == "getOrder").IsSelected = false;
            // After clearing the search and unticking getOrder, two operations remain, under the
            // cap of 64.
            Assert.Equal("2 / 64 tools", picker.ToolCountText);
            Assert.False(picker.IsOverCap);
            return true;
        };
        await vm.ImportOpenApiCommand.ExecuteAsync(null);
        Assert.True(vm.ManifestIsValid, vm.ManifestStatus);
        Assert.Equal(["getUser", "listOrders"], BridgeManifestReader.Check(vm.ManifestText).Manifest!.Tools.Select(t => t.Name));
        Assert.DoesNotContain("\\u0022", vm.ManifestText); // the title's quotes stay readable

        // A cancelled picker must leave the draft untouched.
        dialogs.Pick = _ => false;
        var before = vm.ManifestText;
        await vm.ImportOpenApiCommand.ExecuteAsync(null);
        Assert.Equal(before, vm.ManifestText);

        // A YAML syntax error is reported in StatusText and also leaves the draft as it was.
        dialogs.OpenPath = FakeDialogs.Temp("broken.yaml", "openapi: [3");
        await vm.ImportOpenApiCommand.ExecuteAsync(null);
        Assert.StartsWith("Could not import the OpenAPI document", vm.StatusText);
        Assert.Equal(before, vm.ManifestText);
    }

    [Fact]
    public async Task SaveBridge_NeedsARouteAndShowsInTheGrid()
    {
        // With no route the save is refused and nothing reaches the cache.
        var noRoute = Create(withRoute: false);
        Assert.True(noRoute.HasNoRoutes);
        noRoute.LoadSampleCommand.Execute(null);
        noRoute.NewBridgeName = "x";
        await noRoute.SaveCommand.ExecuteAsync(null);
        Assert.Contains("no routes yet", noRoute.StatusText);
        Assert.Empty(cache.Current.ApiBridges);

        var vm = Create();
        var bridge = await SaveSampleBridge(vm);
        // The name "My Shop API" gives the slug "my-shop-api" in the endpoint path.
        Assert.Equal("http://127.0.0.1:5559/api-mcp/my-shop-api", bridge.EndpointUrl);
        Assert.Equal("shop /shop", bridge.RouteName);
        Assert.Equal("3 tools · 1 prompt · 1 skill", bridge.Diagnostic);
        Assert.True(bridge.Enabled);
        // A successful save empties the editor.
        Assert.Equal("", vm.ManifestText);
        vm.LoadSampleCommand.Execute(null);
        vm.NewBridgeName = "other";
        // This slug reduces to the taken "my-shop-api", so the save is refused and the vault keeps
        // one bridge.
        vm.NewBridgeSlug = "My Shop API";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Contains("already taken", vm.StatusText);
        Assert.Single(vault.Reopen().Current.ApiBridges);
    }

    [Fact]
    public async Task BridgeDetails_HeadersEditAndDeleteSurviveARestart()
    {
        var vm = Create();
        var bridge = await SaveSampleBridge(vm);
        vm.SelectedBridge = bridge;
        Assert.Equal("My Shop API — /api-mcp/my-shop-api", vm.SelectedBridgeTitle);
        // The client entry hides the proxy key until the reveal toggle is used.
        Assert.DoesNotContain(bridge.Record.ProxyKey.Key, bridge.ClientEntry);
        bridge.ProxyKey.ToggleRevealCommand.Execute(null);
        Assert.Contains(bridge.Record.ProxyKey.Key, bridge.ClientEntry);

        // Two headers are added and the second removed, so only one header should be stored.
        bridge.AddHeaderCommand.Execute(null);
        bridge.AddHeaderCommand.Execute(null);
        bridge.Headers[0].Name = "User-Agent";
        bridge.Headers[0].Value = "MeldeDex";
        bridge.RemoveHeaderCommand.Execute(bridge.Headers[1]);
        // The key is kept to show it survives the manifest edit and the restart.
        var key = bridge.Record.ProxyKey.Key;

        vm.EditManifestCommand.Execute(bridge);
        Assert.True(vm.IsEditing);
        vm.CancelEditCommand.Execute(null);
        Assert.Equal("", vm.ManifestText);
        vm.EditManifestCommand.Execute(bridge);
        vm.ManifestText = """{ "tools": [ { "name": "ping", "inputSchema": { "type": "object" }, "request": { "method": "GET", "path": "/ping" } } ] }""";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(vm.IsEditing);

        // A new view model over the reopened vault acts as a restart.
        var restarted = new ApiBridgeViewModel(vault.Reopen(), dialogs.Dialogs);
        var reloaded = Assert.Single(restarted.Bridges);
        Assert.Equal(("My Shop API", "my-shop-api", key), (reloaded.Name, reloaded.Record.Slug, reloaded.Record.ProxyKey.Key));
        Assert.Equal("ping", BridgeManifestReader.Check(reloaded.Record.ManifestJson).Manifest!.Tools.Single().Name);
        Assert.Equal("User-Agent: MeldeDex", string.Join(",", reloaded.Headers.Select(h => $"{h.Name}: {h.Value}")));

        // Deleting must empty both the view and the stored vault.
        await restarted.DeleteManifestCommand.ExecuteAsync(reloaded);
        Assert.True(restarted.HasNoBridges);
        Assert.Empty(vault.Reopen().Current.ApiBridges);
    }
}

[Collection("ActivityLog")]
public sealed class ApiBridgeViewTests
{
    /// <summary>
    /// AvaloniaFact runs the test on the headless Avalonia UI thread, so windows can be shown
    /// without a screen.
    /// </summary>
    [AvaloniaFact]
    public async Task TabAndPicker_ResolveEveryBindingPath()
    {
        // Constructing the test class gives this test its own activity-log folder.
        var vm = new ApiBridgeViewModelTests().Create();
        var bridge = await ApiBridgeViewModelTests.SaveSampleBridge(vm);
        var other = await ApiBridgeViewModelTests.SaveSampleBridge(vm, "Other");
        vm.SelectedBridge = bridge;
        bridge.FilterProfile.Selected = bridge.FilterProfile.Options[1];
        bridge.AddHeaderCommand.Execute(null);
        vm.LoadSampleCommand.Execute(null);
        var window = new Window { Width = 1200, Height = 1600, Content = new ApiBridgeView { DataContext = vm } };
        window.Show();
        // RunJobs drains queued dispatcher work so layout and bindings are done before the visual
        // tree is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == bridge.EndpointUrl);
        // The line count before switching bridges lets the next assertion show the switch wrote no
        // log line.
        var logged = File.ReadAllLines(ActivityLog.CurrentLogPath).Length;
        vm.SelectedBridge = other; // the profile picker shown in place of Strict's saves nothing
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(logged, File.ReadAllLines(ActivityLog.CurrentLogPath).Length);

        var picker = new OpenApiOperationPickerViewModel(OpenApiImporter.Read(FakeDialogs.ShopYaml).Operations);
        var pickerWindow = new OpenApiOperationPickerWindow(picker);
        pickerWindow.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(pickerWindow.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "users");
        picker.ImportCommand.Execute(null);
        Assert.True(pickerWindow.Confirmed);
        // Only binding errors mentioning Bridge or OpenApi fail this test, so errors from other
        // views are ignored.
        Assert.DoesNotContain(TestApp.BindingErrors.Take(), e => e.Contains("Bridge") || e.Contains("OpenApi"));
    }
}
