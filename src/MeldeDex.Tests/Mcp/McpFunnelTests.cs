using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.Stubs;
using MeldeDex.UI.Models;
using MeldeDex.UI.ViewModels;
using MeldeDex.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace MeldeDex.Tests.Mcp;

/// <summary>The MCP stand-in of stubs/, hosted in-process on a free loopback port.</summary>
public sealed class McpStandInHost : IAsyncLifetime
{
    private WebApplication? app;
    public string Url { get; private set; } = "";

    public async ValueTask InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddMcpStandIn();
        app = builder.Build();
        app.MapMcpStandIn();
        app.MapOAuthStandIn();
        await app.StartAsync();
        Url = app.Urls.First() + "/mcp";
    }

    public async ValueTask DisposeAsync() => await app!.DisposeAsync();
}

[Collection("ActivityLog")]
public sealed class McpFunnelTests(McpStandInHost standIn) : IClassFixture<McpStandInHost>, IConfigVault
{
    private string json = "";
    private ConfigStoreCache cache = new();
    private McpFunnelViewModel vm = null!;

    public Task WriteAsync(ConfigStore store, CancellationToken cancellationToken = default)
    {
        json = JsonSerializer.Serialize(store);
        return Task.CompletedTask;
    }

    private McpFunnelViewModel Start(ConfigStore? store = null)
    {
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-mcp-").FullName;
        cache.Attach(store ?? new ConfigStore(), this);
        return vm = new McpFunnelViewModel(cache);
    }

    /// <summary>A new tab on what was saved last, as after a restart from the vault.</summary>
    private McpFunnelViewModel Restart()
    {
        cache = new ConfigStoreCache();
        return Start(JsonSerializer.Deserialize<ConfigStore>(json));
    }

    private async Task<McpSourceItemViewModel> AddSource(string name, McpSourceKind kind, string url = "", string alias = "")
    {
        (vm.NewSourceName, vm.NewSourceAlias, vm.NewSourceUrl) = (name, alias, url);
        vm.NewSourceKind = vm.SourceKinds.Single(k => k.Value == kind);
        await vm.AddSourceCommand.ExecuteAsync(null);
        return vm.Sources.LastOrDefault()!;
    }

    private async Task<McpSourceItemViewModel> Refresh(McpSourceItemViewModel row)
    {
        var index = vm.Sources.IndexOf(row);
        await vm.RefreshSourceCommand.ExecuteAsync(row);
        return vm.Sources[index];
    }

    [Fact]
    public void EnableSwitch_IsSaved()
    {
        Start().IsFunnelEnabled = true;
        Assert.True(Restart().IsFunnelEnabled);
    }

    [Fact]
    public async Task AddSource_RefusesMissingOrWrongFields()
    {
        Start();
        foreach (var (name, kind, url, why) in new[]
        {
            ("", McpSourceKind.Url, "https://x.test/mcp", "Give the source a name"),
            ("Remote", McpSourceKind.Url, "http://x.test/mcp", "only allowed on localhost"),
            ("Ftp", McpSourceKind.Url, "ftp://x.test", "not an http"),
            ("Routed", McpSourceKind.Route, "", "Pick the route"),
            ("Bridged", McpSourceKind.ApiBridge, "", "Pick one of the API to MCP tab's bridges"),
        })
        {
            await AddSource(name, kind, url);
            Assert.Contains(why, vm.StatusText);
        }
        Assert.Empty(vm.Sources);

        var ok = await AddSource("Stand In", McpSourceKind.Url, "http://localhost:1/mcp");
        Assert.Equal("stand_in__", ok.Prefix);
        await AddSource("Other", McpSourceKind.Url, "https://x.test/mcp", alias: "stand_in");
        Assert.Contains("already used by source 'Stand In'", vm.StatusText);
        await AddSource("Other", McpSourceKind.Url, "https://x.test/mcp", alias: "Bad Prefix");
        Assert.Contains("e.g. 'bad_prefix'", vm.StatusText);
        Assert.Single(Restart().Sources);
    }

    [Fact]
    public async Task Refresh_ReadsTheStandIn_ReportsWrongUrlAndMissingRouteOrBridge()
    {
        var upstream = new UpstreamRecord { Name = "local", BaseUrl = standIn.Url };
        var token = new CredentialRecord { Kind = CredentialKind.ClientCredentials, ClientId = "c", ClientSecret = "stand-in-secret", AccessToken = "old",
            AccessTokenExpiresUtc = DateTimeOffset.UtcNow, TokenEndpoint = standIn.Url.Replace("/mcp", "/oauth/token") };
        var route = new RouteMapping { Name = "mcp", PathPrefix = "/mcp-local", UpstreamId = upstream.Id, Credentials = [new() { CredentialId = token.Id }] };
        var bridge = new ApiBridgeRecord { Name = "Issues", Slug = "issues", ManifestJson = BridgeManifestReader.SampleJson };
        Start(new ConfigStore { Credentials = [token], Upstreams = [upstream], Routes = [route], ApiBridges = [bridge] });

        var url = await Refresh(await AddSource("Stand-in", McpSourceKind.Url, standIn.Url));
        Assert.Equal("Found 4 tools · 1 resource · 1 prompt", url.StatusLine);
        Assert.Contains("stand_in__echo", url.ToolSummary);
        Assert.Equal("standin://notes/readme", url.Record.Resources.Single().Uri);

        var wrong = await Refresh(await AddSource("Wrong", McpSourceKind.Url, standIn.Url.Replace("/mcp", "/nothing")));
        Assert.Equal("Failed", wrong.StatusLine);
        Assert.Contains("404", wrong.Subtitle);
        Assert.True(wrong.IsNotFound);

        vm.NewSourceRoute = route;
        var routed = await AddSource("Routed", McpSourceKind.Route);
        vm.NewSourceBridge = bridge;
        var bridged = await AddSource("Bridged", McpSourceKind.ApiBridge);
        await vm.RefreshAllSourcesCommand.ExecuteAsync(null);
        Assert.Contains("4 sources, 1 failed", vm.StatusText);
        Assert.Equal(4, vm.Sources.Single(s => s.Record == routed.Record).Record.Tools.Count);
        Assert.Contains(bridged.Record.Tools, t => t.Name == "create_issue");
        Assert.NotEqual("old", token.AccessToken);

        cache.Current.Routes.Clear();
        cache.Current.ApiBridges.Clear();
        vm.Reload();
        routed = await Refresh(vm.Sources.Single(s => s.Record.Name == "Routed"));
        Assert.Equal("Not found", routed.StatusLine);
        Assert.Contains("Its route is gone", routed.Subtitle);
        Assert.Contains("Its API bridge is gone", vm.Sources.Single(s => s.Record.Name == "Bridged").OrphanText);

        routed.Enabled = false;
        await vm.DeleteSourceCommand.ExecuteAsync(vm.Sources.Single(s => s.Record.Name == "Wrong"));
        var after = Restart();
        Assert.Equal(["Stand-in", "Routed", "Bridged"], after.Sources.Select(s => s.Title));
        Assert.False(after.Sources[1].Enabled);
        Assert.Equal(4, after.Sources[0].Record.Tools.Count);
    }

    [Fact]
    public async Task AddFunnel_DerivesSlug_RefusesBadOrTakenSlugs_Deletes()
    {
        Start();
        vm.NewFunnelName = "Coding Agent";
        vm.NewFunnelProxyKeyExpiry = ProxyKeyExpiryOption.All.Single(o => o.Validity is null);
        await vm.AddFunnelCommand.ExecuteAsync(null);
        var funnel = vm.Funnels.Single();
        Assert.Equal("/mcp/coding-agent", funnel.Record.Endpoint);
        Assert.EndsWith(":5559/mcp/coding-agent", funnel.Endpoint);
        Assert.Null(funnel.Record.ProxyKey.ExpiresUtc);
        Assert.Equal("nothing yet", funnel.PoolsText);

        foreach (var (name, slug, why) in new[] { ("Again", "coding-agent", "already taken"), ("Bad", "Bad Slug", "e.g. 'bad-slug'"), ("", "x", "Give the funnel a name") })
        {
            (vm.NewFunnelName, vm.NewFunnelSlug) = (name, slug);
            await vm.AddFunnelCommand.ExecuteAsync(null);
            Assert.Contains(why, vm.StatusText);
        }
        await vm.DeleteFunnelCommand.ExecuteAsync(funnel);
        Assert.Empty(Restart().Funnels);
    }

    [Fact]
    public async Task FunnelDetails_PoolIncludeTwoTools_ClientEntryShowsKey_SurvivesRestart()
    {
        Start();
        cache.Current.FilterProfiles.Add(new FilterProfileRecord { Name = "Strict" });
        await Refresh(await AddSource("Stand-in", McpSourceKind.Url, standIn.Url, alias: "si"));
        vm.NewFunnelName = "Agent";
        await vm.AddFunnelCommand.ExecuteAsync(null);

        vm.SelectedFunnel = vm.Funnels.Single();
        Assert.Equal("Agent — /mcp/agent", vm.SelectedFunnelTitle);
        var source = vm.SelectedFunnelSources.Single();
        source.IsPooled = true;
        source.FilterProfile.Selected = source.FilterProfile.Options[1];
        var tools = source.Groups[0];
        tools.CurrentSelectionMode = McpSelectionMode.Include;
        Assert.Equal("0 of 4 exposed", tools.CountLabel);
        tools.Members.Single(m => m.Item.Title == "si__echo").IsSelected = true;
        tools.Members.Single(m => m.Item.Title == "si__add").IsSelected = true;
        Assert.Equal("Exposes: si__echo, si__add", tools.Preview);
        Assert.Equal("1 source", vm.SelectedFunnel.PoolsText);

        var funnel = vm.SelectedFunnel;
        var key = funnel.Record.ProxyKey.Key;
        Assert.DoesNotContain(key, funnel.McpClientEntry);
        funnel.ProxyKey.ToggleRevealCommand.Execute(null);
        using (var entry = JsonDocument.Parse(funnel.McpClientEntry))
        {
            var server = entry.RootElement.GetProperty("mcpServers").GetProperty("agent");
            Assert.Equal(funnel.Endpoint, server.GetProperty("url").GetString());
            Assert.Equal(key, server.GetProperty("headers").GetProperty("X-Proxy-Key").GetString());
        }

        var again = Restart();
        again.SelectedFunnel = again.Funnels.Single();
        var kept = again.SelectedFunnelSources.Single();
        Assert.True(kept.IsPooled);
        Assert.Equal("Strict", kept.FilterProfile.Selected?.Name);
        Assert.Equal(McpSelectionMode.Include, kept.Groups[0].CurrentSelectionMode);
        Assert.Equal("2 of 4 exposed", kept.Groups[0].CountLabel);
        Assert.Equal("1 of 1 exposed", kept.Groups[1].CountLabel);
    }

    [Fact]
    public async Task OpenFunnelDetails_FollowAnAddedThenRefreshedSource()
    {
        Start();
        vm.NewFunnelName = "Agent";
        await vm.AddFunnelCommand.ExecuteAsync(null);
        vm.SelectedFunnel = vm.Funnels.Single();
        await Refresh(await AddSource("Stand-in", McpSourceKind.Url, standIn.Url));
        var shown = vm.SelectedFunnelSources.Single();
        Assert.False(shown.HasHint);
        Assert.Equal("4 of 4 exposed", shown.Groups[0].CountLabel);
    }

    [Theory]
    [InlineData("https://mcp.example.test/mcp", null)]
    [InlineData("http://127.0.0.1:5600/mcp", null)]
    [InlineData("http://[::1]:5600/mcp", null)]
    [InlineData("http://localhost/mcp", null)]
    [InlineData("http://10.0.0.5/mcp", "only allowed on localhost")]
    [InlineData("mcp.example.test", "not an http")]
    [InlineData(" ", "Enter the server's URL")]
    public void UrlRule_HttpsOrLocalHttp(string url, string? why)
    {
        var error = McpSourceRecord.CheckUrl(url);
        if (why is null) Assert.Null(error); else Assert.Contains(why, error);
    }

    [AvaloniaFact]
    public async Task View_ShowsFunnelAndSourceRows_WithEveryBindingResolved()
    {
        Start();
        await Refresh(await AddSource("Stand-in", McpSourceKind.Url, standIn.Url));
        vm.NewFunnelName = "Agent";
        await vm.AddFunnelCommand.ExecuteAsync(null);
        TestApp.BindingErrors.Take();

        var window = new Window { Width = 1200, Height = 1400, Content = new McpFunnelView { DataContext = vm } };
        window.Show();
        vm.SelectedFunnel = vm.Funnels.Single();
        vm.SelectedFunnelSources.Single().IsPooled = true;
        vm.SelectedFunnelSources.Single().Groups[0].IsExpanded = true;
        Dispatcher.UIThread.RunJobs();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Found 4 tools · 1 resource · 1 prompt", texts);
        Assert.Contains("Agent — /mcp/agent", texts);
        Assert.Contains(window.GetVisualDescendants().OfType<CheckBox>(), c => c.Content is McpOfferedItem { Title: "stand_in__echo" });
        // Paths through SelectedFunnel are null until a funnel is selected; every other warning is a broken path.
        var errors = TestApp.BindingErrors.Take().Where(e => !e.Contains("at SelectedFunnel: Value is null")).ToList();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        window.Close();
    }
}
