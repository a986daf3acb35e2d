using System.Text.Json;
using System.Text.Json.Nodes;
using MeldeDex.Core.Models;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace MeldeDex.Tests.Models;

/// <summary>Embedding and decision models reached over HTTP.</summary>
public sealed class ModelApiTests
{
    /// <summary>
    /// Answers /v1/embeddings with one vector per input, in input order and tagged with its index.
    /// Every other path gets 404, which is what the "/broken" base URL below relies on.
    /// </summary>
    private static FakeApi EmbeddingApi() => new((path, body) =>
        path == "/v1/embeddings"
            ? (200, new JsonObject { ["data"] = new JsonArray(body["input"]!.AsArray().Select((t, i) =>
                (JsonNode?)new JsonObject { ["index"] = i, ["embedding"] = FakeApi.Array(FakeApi.Embed(t!.GetValue<string>())) }).ToArray()) })
            : (404, null));

    /// <summary>
    /// Only kind, name and URL are set here. A credential must be picked on the view model before
    /// the call.
    /// </summary>
    private static void AddOpenAi(ModelScreen screen, string url, string name = "Stand-in")
    {
        var vm = screen.Vm;
        vm.NewProviderKind = EmbeddingProviderKind.OpenAi;
        vm.NewProviderName = name;
        vm.NewProviderBaseUrl = url;
        vm.AddProviderCommand.Execute(null);
    }

    [Fact]
    public async Task AddOpenAiModel_RefusesHttpOffThisPcAndNoKey_ThenTestsWithItsKey()
    {
        using var api = EmbeddingApi();
        var screen = new ModelScreen();
        var vm = screen.Vm;

        AddOpenAi(screen, "http://models.example.com/v1");
        Assert.Contains("Use https", vm.NewProviderError);
        AddOpenAi(screen, api.Url + "/v1");
        Assert.Contains("needs an API key", vm.NewProviderError);

        // The credential goes straight into the store, so Reload is needed before
        // CredentialChoices lists it. The one added sits at index 1, and the Bearer check below
        // shows it is the key sent.
        screen.Cache.Current.Credentials.Add(new CredentialRecord { Name = "Key", Kind = CredentialKind.ApiKey, ApiKey = "sk-test" });
        vm.Reload();
        vm.NewProviderCredential = vm.CredentialChoices[1];
        AddOpenAi(screen, api.Url + "/v1");
        Assert.Equal("", vm.NewProviderError);

        var item = Assert.Single(vm.Providers);
        // No model was named, so the description shows text-embedding-3-small.
        Assert.Contains("text-embedding-3-small", item.Description);
        await item.TestCommand.ExecuteAsync(null);
        // 16 because FakeApi.Embed always returns 16 numbers.
        Assert.Contains("16 dimensions", item.TestResult);
        Assert.Equal("Bearer sk-test", api.Authorizations.Last());
        // These parses depend on the exact wording "Similar pair X, unrelated pair Y." in the test
        // result.
        var similar = double.Parse(item.TestResult.Split("Similar pair ")[1].Split(',')[0]);
        var unrelated = double.Parse(item.TestResult.Split("unrelated pair ")[1].TrimEnd('.'));
        Assert.True(similar > unrelated, item.TestResult);

        // Requests now go under /broken and get 404 from the fake, so the test must report a
        // failure.
        item.Record.BaseUrl = api.Url + "/broken";
        await item.TestCommand.ExecuteAsync(null);
        Assert.StartsWith("Failed: ", item.TestResult);
    }

    [Fact]
    public async Task MeaningStep_BlocksACallCloseToTheDenyList_AndPassesAnUnrelatedOne()
    {
        using var api = EmbeddingApi();
        var screen = new ModelScreen();
        screen.Cache.Current.EmbeddingProviders.Add(new EmbeddingProviderRecord
            { Name = "Local", Kind = EmbeddingProviderKind.LlamaCpp, BaseUrl = api.Url + "/v1", Model = "m" });
        // "delete files or folders" and "rm" both land in Embed's slot 0, while the weather words
        // land in slot 1. That puts the first call close to the deny list and the second far from
        // it.
        List<FunnelFilter> filters = [new()
        {
            Category = FilterCategory.RiskyActions, Level = FilterLevel.Strict, Action = FilterAction.Block,
            EmbeddingProviderId = screen.Cache.Current.EmbeddingProviders[0].Id, DenyInstructions = ["delete files or folders"],
        }];

        // t.Result rethrows if RunAsync faults, so a failing step fails the assertion instead of
        // reading as "not blocked".
        Task<bool> Blocks(string text) => screen.Filters.RunAsync(filters, "shell",
            [new("text", JsonSerializer.SerializeToElement(text))]).ContinueWith(t => t.Result.Blocked);
        Assert.True(await Blocks("rm -rf /home/me"));
        Assert.False(await Blocks("weather in Munich tomorrow"));
    }

    [Fact]
    public async Task DecisionApi_TestTellsTheCallsApart_AndTheStepActsAtTheThreshold()
    {
        // Any text containing "rm -rf" gets 0.93 and everything else 0.04, so the test and the
        // step see two clearly separate scores.
        using var api = new FakeApi((path, body) => path == "/v1/systemone"
            ? (200, new JsonObject { ["probability"] = body["text"]!.GetValue<string>().Contains("rm -rf") ? 0.93 : 0.04 })
            : (404, null));
        var screen = new ModelScreen();
        var vm = screen.Vm;
        vm.NewDecisionKind = DecisionModelKind.Api;
        vm.NewDecisionName = "Stand-in decision";
        // Decision APIs follow the same https-or-this-PC rule as embedding models.
        vm.NewDecisionBaseUrl = "http://models.example.com/v1";
        vm.AddDecisionModelCommand.Execute(null);
        Assert.Contains("Use https", vm.NewDecisionError);
        vm.NewDecisionBaseUrl = api.Url + "/v1";
        vm.AddDecisionModelCommand.Execute(null);
        var item = Assert.Single(vm.DecisionModels);

        await item.TestCommand.ExecuteAsync(null);
        Assert.Contains("rm -rf / 0.93, a weather lookup 0.04", item.TestResult);

        // At the Balanced level, 0.93 for "rm -rf /" must be enough to block.
        List<FunnelFilter> filters = [new()
        {
            Category = FilterCategory.Decision, Level = FilterLevel.Balanced, Action = FilterAction.Block,
            DecisionModelId = item.Record.Id, DenyInstructions = ["The call deletes files or data."],
        }];
        var outcome = await screen.Filters.RunAsync(filters, "shell", [new("text", JsonSerializer.SerializeToElement("rm -rf /"))]);
        Assert.True(outcome.Blocked);
    }

    [Fact]
    public void RemoveModel_IsRefusedWhileAProfileUsesIt()
    {
        using var api = EmbeddingApi();
        var screen = new ModelScreen();
        screen.Cache.Current.Credentials.Add(new CredentialRecord { Name = "Key", ApiKey = "k" });
        screen.Vm.Reload();
        screen.Vm.NewProviderCredential = screen.Vm.CredentialChoices[1];
        AddOpenAi(screen, api.Url + "/v1");
        var item = Assert.Single(screen.Vm.Providers);
        // The profile points at the provider by id only. That reference alone must stop the
        // removal.
        screen.Cache.Current.FilterProfiles.Add(new FilterProfileRecord
            { Name = "Strict", Filters = [new() { Category = FilterCategory.RiskyActions, EmbeddingProviderId = item.Record.Id }] });

        item.RemoveCommand.Execute(null);
        Assert.Contains("profile 'Strict'", screen.Vm.StatusMessage);
        Assert.Single(screen.Cache.Current.EmbeddingProviders);

        // With the only referring profile gone, the same item removes.
        screen.Cache.Current.FilterProfiles.Clear();
        item.RemoveCommand.Execute(null);
        Assert.Empty(screen.Cache.Current.EmbeddingProviders);
    }

    [AvaloniaFact]
    public void PickedModels_SurviveTheTabReloading()
    {
        var screen = new ModelScreen();
        // Nothing is called at port 9; the provider is only picked.
        screen.Cache.Current.EmbeddingProviders.Add(new EmbeddingProviderRecord { Name = "E", BaseUrl = "http://127.0.0.1:9", Model = "m" });
        screen.Cache.Current.FilterProfiles.Add(new FilterProfileRecord { Name = "Strict" });
        screen.Vm.Reload();
        // The view is shown so that its bindings are live. A reload that rebuilt the rows could
        // otherwise write an empty pick back through them.
        var window = new Avalonia.Controls.Window { Content = new MeldeDex.Views.FiltersView { DataContext = screen.Vm } };
        window.Show();
        var meaning = screen.Vm.Profiles[0].Rows.First(r => r.Category == FilterCategory.RiskyActions);
        meaning.Level = FilterLevel.Balanced;
        meaning.SelectedProvider = meaning.Providers[0];
        // Flushes binding updates before the reload, so the pick is saved first.
        Dispatcher.UIThread.RunJobs();

        screen.Vm.Reload();   // what showing the tab and adding any model do
        Dispatcher.UIThread.RunJobs();
        // The id picked before the reload must still be stored.
        Assert.NotNull(screen.Cache.Current.FilterProfiles[0].Filters.Single(f => f.Category == FilterCategory.RiskyActions).EmbeddingProviderId);
        window.Close();
    }
}
