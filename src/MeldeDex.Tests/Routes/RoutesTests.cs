/*
 * Tests the Routes tab through its view model, and once through its Avalonia view, against a
 * configuration saved to a vault that keeps the last save as JSON. Each test starts from a store
 * with two credentials and one filter profile, then adds upstreams and routes with the helper
 * methods. It checks status messages and grid items, and uses JsonVault.Restart to show that the
 * change was written and survives a reload. xUnit builds a new instance for each test, so the
 * vault, cache and view model are never shared between tests.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeDex.Behaviors;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.ViewModels;
using MeldeDex.Views;
using Xunit;

namespace MeldeDex.Tests.Routes;

/// <summary>Keeps what was saved as the vault would: the configuration as JSON.</summary>
public sealed class JsonVault : IConfigVault
{
    /// <summary>
    /// Holds the last serialized store. Restart can read it back only after a save has filled it.
    /// </summary>
    public string Json = "";
    public Task WriteAsync(ConfigStore store, CancellationToken cancellationToken = default)
    {
        // The whole store is serialized on every write, so Json always matches the latest save.
        Json = JsonSerializer.Serialize(store);
        return Task.CompletedTask;
    }

    /// <summary>A fresh Routes tab on what was saved last, as after a restart.</summary>
    public RoutesViewModel Restart()
    {
        // A new cache is attached to the deserialized copy with this same vault, so the restarted
        // tab sees only what was saved, and its own saves replace Json again.
        var cache = new ConfigStoreCache();
        cache.Attach(JsonSerializer.Deserialize<ConfigStore>(Json)!, this);
        return new RoutesViewModel(cache);
    }
}

/// <summary>
/// Tests in one xUnit collection do not run in parallel, which matters because the constructor
/// changes the static log folder.
/// </summary>
[Collection("ActivityLog")]
public sealed class RoutesTests
{
    private readonly JsonVault vault = new();
    private readonly ConfigStoreCache cache = new();
    /// <summary>
    /// GitHub has its own default placement, the X-Api-Key header. Mail has none, and the tests
    /// show it falling back to an Authorization header.
    /// </summary>
    private readonly CredentialRecord apiKey = new() { Name = "GitHub", ApiKey = "k1", DefaultPlacement = CredentialPlacement.ApiKeyHeader() };
    private readonly CredentialRecord mail = new() { Name = "Mail", ApiKey = "k2" };
    private readonly RoutesViewModel vm;

    public RoutesTests()
    {
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-routes-").FullName;
        var store = new ConfigStore { Credentials = [apiKey, mail] };
        store.FilterProfiles.Add(new FilterProfileRecord { Name = "Strict" });
        // Attaching the vault is what sends every saved change to vault.Json.
        cache.Attach(store, vault);
        vm = new RoutesViewModel(cache);
    }

    private async Task AddUpstream(string name, string url)
    {
        vm.NewUpstreamName = name;
        vm.NewUpstreamBaseUrl = url;
        await vm.AddUpstreamCommand.ExecuteAsync(null);
    }

    private async Task<RouteItemViewModel> AddRoute(string prefix, CredentialRecord? credential = null)
    {
        vm.NewPathPrefix = prefix;
        vm.SelectedCredential = credential;
        await vm.AddRouteCommand.ExecuteAsync(null);
        // The typed prefix is normalized before the lookup, so /app/gh/ finds the route stored as
        // /app/gh. Single throws if the add was refused.
        return vm.Routes.Single(r => r.Route.PathPrefix == RouteMapping.Normalize(prefix));
    }

    [Fact]
    public async Task Upstreams_AddedToGridAndPicker_BadOnesRefused_DeleteRefusedWhileUsed()
    {
        // The trailing slash is dropped from the base URL, and the first upstream added stays
        // selected.
        await AddUpstream("api", "https://api.example.test/v1/");
        await AddUpstream("local", "http://localhost:8080");
        Assert.Equal(["api", "local"], vm.Upstreams.Select(u => u.Name));
        Assert.Equal("https://api.example.test/v1", vm.SelectedUpstream!.BaseUrl);
        Assert.Contains("\"local\"", vault.Json);

        // Each bad input must be refused with its reason. The cases are an empty name, a name
        // differing only in case from one in use, a non-HTTP scheme, and a URL with no scheme.
        foreach (var (name, url, why) in new[] { ("", "https://x.test", "enter a name"), ("API", "https://x.test", "is taken"),
                     ("ftp", "ftp://x.test", "not an http"), ("rel", "x.test/path", "not an http") })
        {
            await AddUpstream(name, url);
            Assert.Contains(why, vm.StatusMessage);
        }
        Assert.Equal(2, vm.Upstreams.Count);

        // The route takes the selected upstream, api. Deleting api is therefore refused, while
        // local, which nothing uses, is removed and the removal is saved.
        await AddRoute("/gh");
        await vm.DeleteUpstreamCommand.ExecuteAsync(vm.Upstreams[0]);
        Assert.Contains("used by route /gh", vm.StatusMessage);
        await vm.DeleteUpstreamCommand.ExecuteAsync(vm.Upstreams[1]);
        Assert.Equal(["api"], vm.Store.Upstreams.Select(u => u.Name));
        Assert.Equal(["api"], vault.Restart().Upstreams.Select(u => u.Name));
    }

    [Fact]
    public async Task AddRoute_WithCredentialPlacement_ShowsInGrid_PrefixRulesRefuse()
    {
        await AddUpstream("api", "https://api.example.test");
        // Selecting a credential copies its default placement into the form. Clearing it does not
        // stop AddRoute from passing apiKey again below.
        vm.SelectedCredential = apiKey;
        Assert.Equal((CredentialPlacementLocation.Header, "X-Api-Key", ""), (vm.SelectedPlacement, vm.PlacementName, vm.ValuePrefix));
        Assert.StartsWith("X-Api-Key: <secret>", vm.PlacementPreview);
        vm.ClearCredentialCommand.Execute(null);
        Assert.False(vm.HasSelectedCredential);

        // The first expiry option gives a 30-day key. Strip prefix turned off here carries into
        // the new route.
        vm.SelectedProxyKeyExpiry = ProxyKeyExpiryOption.All[0];
        vm.StripPrefix = false;
        var route = await AddRoute("/app/gh/", apiKey);
        Assert.Equal("http://127.0.0.1:5559/app/gh", route.LocalEndpoint);
        Assert.Equal("api", route.UpstreamName);
        Assert.Equal("X-Api-Key (GitHub)", route.TokensSent);
        Assert.False(route.StripPrefix);
        Assert.Equal(TimeSpan.FromDays(30), route.Route.ProxyKey.ExpiresUtc - route.Route.ProxyKey.CreatedUtc);
        // While the key is hidden, the display must not contain the real key.
        Assert.DoesNotContain(route.Route.ProxyKey.Key, route.ProxyKey.DisplayKey);

        // /app/gh is refused as taken because /app/gh/ was normalized to it. The route count stays
        // at one.
        foreach (var (prefix, why) in new[] { ("app", "must start with \"/\""), ("/app/gh", "already taken"), ("/", "needs a name"), ("/a b", "spaces") })
        {
            vm.NewPathPrefix = prefix;
            await vm.AddRouteCommand.ExecuteAsync(null);
            Assert.Contains(why, vm.StatusMessage);
        }
        Assert.Single(vm.Routes);

        // Emptying the upstreams behind the view model and reloading flags the route and raises a
        // warning.
        vm.Store.Upstreams.Clear();
        vm.Reload();
        Assert.True(vm.Routes[0].UpstreamMissing);
        Assert.Contains("upstream was deleted", vm.Warning);
    }

    [Fact]
    public async Task RouteDetails_ProxyKey_Credentials_FilterProfile_SurviveRestart()
    {
        await AddUpstream("api", "https://api.example.test");
        var route = await AddRoute("/gh", apiKey);

        var raised = new List<string?>();
        // Collects the property names the route raises, to be checked once the credential is
        // added.
        route.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        route.NewEntry.SelectedCredential = mail;
        // Mail has no placement of its own, so the entry form defaults to the Authorization
        // header.
        Assert.Equal("Authorization", route.NewEntry.PlacementName);
        route.NewEntry.SelectedPlacement = CredentialPlacementLocation.Body;
        route.NewEntry.PlacementName = "api_key";
        route.NewEntry.ValuePrefix = "";
        await route.AddCredentialCommand.ExecuteAsync(null);
        Assert.Equal("X-Api-Key (GitHub) · body api_key (Mail)", route.TokensSent);
        Assert.Contains(nameof(route.Summary), raised); // the route card above the grid shows it

        // x-api-key clashes with GitHub's X-Api-Key, so header names are compared without regard
        // to case. The clash is refused and the count stays at two.
        route.NewEntry.SelectedCredential = mail;
        route.NewEntry.SelectedPlacement = CredentialPlacementLocation.Header;
        route.NewEntry.PlacementName = "x-api-key";
        await route.AddCredentialCommand.ExecuteAsync(null);
        Assert.Contains("same header 'X-Api-Key'", vm.StatusMessage);
        Assert.Equal(2, route.Credentials.Count);

        var oldKey = route.Route.ProxyKey.Key;
        route.ProxyKey.RegenerateCommand.Execute(null);
        Assert.NotEqual(oldKey, route.Route.ProxyKey.Key);
        route.ProxyKey.SelectedExpiry = ProxyKeyExpiryOption.All[2];
        Assert.Contains("validity: 1 year", vm.StatusMessage);
        route.ProxyKey.ToggleRevealCommand.Execute(null);
        Assert.Equal(route.Route.ProxyKey.Key, route.ProxyKey.DisplayKey);
        // Options[1] is the Strict profile. Disabling the route is the last change before the
        // restart.
        route.FilterProfile.Selected = route.FilterProfile.Options[1];
        route.Enabled = false;

        // Everything set above is read back from the saved JSON by a fresh view model.
        var after = vault.Restart().Routes.Single();
        Assert.Equal(route.Route.ProxyKey.Key, after.Route.ProxyKey.Key);
        Assert.Equal("1 year", after.ProxyKey.SelectedExpiry!.Label);
        Assert.Equal("Strict", after.FilterProfile.Selected!.Name);
        Assert.Equal(route.TokensSent, after.TokensSent);
        Assert.False(after.Enabled);

        // Removing the GitHub entry on the restarted route leaves only Mail's body placement.
        await after.Credentials[0].RemoveCommand.ExecuteAsync(null);
        Assert.Equal("body api_key (Mail)", after.TokensSent);
    }

    [Fact]
    public async Task ExpiredKey_Says403()
    {
        await AddUpstream("api", "https://api.example.test");
        var route = await AddRoute("/old");
        // The creation date is pushed back 40 days before the 30-day option is chosen, so the
        // recomputed state is expired (40 > 30).
        route.Route.ProxyKey.CreatedUtc = DateTimeOffset.UtcNow.AddDays(-40);
        route.ProxyKey.SelectedExpiry = ProxyKeyExpiryOption.All[0];
        Assert.True(route.ProxyKey.IsExpired);
        Assert.Contains("answers 403", route.ProxyKey.StateText);
        Assert.Contains("/old: proxy key expired", vm.Warning);
    }

    [Fact]
    public async Task Toggles_Delete_Refresh_AreSavedAndReported()
    {
        await AddUpstream("api", "https://api.example.test");
        var route = await AddRoute("/gh");
        // Each toggle is saved as it changes, as the restart right after shows, and the endpoint
        // note follows it.
        route.StripPrefix = false;
        Assert.Contains("strip prefix off — saved", vm.StatusMessage);
        Assert.Equal("path forwarded as it came", route.EndpointNote);
        Assert.False(vault.Restart().Routes[0].StripPrefix);
        route.Enabled = false;
        Assert.Contains("disabled", vm.StatusMessage);
        Assert.Equal("disabled — not served", route.EndpointNote);

        // A route added straight to the store shows in the grid only after Refresh re-reads it.
        vm.Store.Routes.Add(new RouteMapping { PathPrefix = "/other", UpstreamId = vm.Upstreams[0].Id });
        vm.RefreshCommand.Execute(null);
        Assert.Equal(2, vm.Routes.Count);
        Assert.StartsWith("Re-read 2 route(s)", vm.StatusMessage);

        // An API bridge pointing at the route blocks deletion. Once the bridge is gone, the same
        // command deletes the route and saves.
        vm.Store.ApiBridges.Add(new ApiBridgeRecord { Name = "gh tools", RouteId = route.Route.Id });
        await vm.Routes[0].DeleteCommand.ExecuteAsync(null);
        Assert.Contains("API bridge gh tools calls through it", vm.StatusMessage);
        vm.Store.ApiBridges.Clear();
        await vm.Routes[0].DeleteCommand.ExecuteAsync(null);
        Assert.Equal(["/other"], vault.Restart().Routes.Select(r => r.Route.PathPrefix));
        Assert.Contains("Route /gh deleted — saved", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task View_RowDetailsOpenAndCloseOnSelection_BindingsResolve()
    {
        // Drains binding errors logged earlier, so the final check sees only this view's errors.
        TestApp.BindingErrors.Take();
        await AddUpstream("api", "https://api.example.test");
        await AddRoute("/gh", apiKey);
        var window = new Window { Width = 1200, Height = 900, Content = new RoutesView { DataContext = vm } };
        window.Show();
        var grid = window.GetVisualDescendants().OfType<DataGrid>().First(g => g.ItemsSource == vm.Routes);
        // RunJobs lets the dispatcher apply the selection and layout before the visual tree is
        // searched.
        grid.SelectedItem = vm.Routes[0];
        Dispatcher.UIThread.RunJobs();
        var details = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Text == "Credentials attached to this route");
        Assert.True(details.Single().IsEffectivelyVisible);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == vm.Routes[0].ProxyKey.DisplayKey);

        var cell = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "X-Api-Key (GitHub)");
        // Toggling from a cell of the selected row reports true and clears the selection.
        Assert.True(RowSelectionToggle.Toggle(grid, cell));
        Assert.Null(grid.SelectedItem);
        // Only binding errors that mention the route, proxy key or filter profile count.
        Assert.Empty(TestApp.BindingErrors.Take().Where(e => e.Contains("Route") || e.Contains("ProxyKey") || e.Contains("FilterProfile")));
    }
}
