using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;
using MeldeDex.UI.ViewModels;
using Xunit;

namespace MeldeDex.Tests.Filters;

/// <summary>The Filters tab as the composition root joins it, on a temp data folder.</summary>
public sealed class FiltersKit : IPlatformLauncher
{
    public readonly ConfigStoreCache Cache = new();
    public readonly List<string> Opened = [];
    public readonly FiltersViewModel Vm;

    public FiltersKit()
    {
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-filters-").FullName;
        SecretRuleSet.Reload();
        var clients = new EmbeddingClientFactory(Cache);
        Vm = new FiltersViewModel(Cache, new FilterService(Cache, clients), clients, this);
    }

    public ProfileItemViewModel Add(string name)
    {
        Vm.NewProfileName = name;
        Vm.AddProfileCommand.Execute(null);
        return Profile(name);
    }

    public ProfileItemViewModel Profile(string name) => Vm.Profiles.Single(p => p.Name == name);

    public static McpFunnelFilterItemViewModel Step(ProfileItemViewModel profile, FilterCategory category) =>
        profile.Rows.Single(r => r.Category == category);

    public Task OpenPathAsync(string path)
    {
        Assert.True(File.Exists(path), path);
        Opened.Add(path);
        return Task.CompletedTask;
    }

    public Task OpenUrlAsync(string url) => throw new InvalidOperationException("The Filters tab opens no web page.");
}

[Collection("ActivityLog")]
public sealed class FiltersViewModelTests
{
    [Fact]
    public void Profiles_are_added_renamed_duplicated_and_removed_only_when_unused()
    {
        var kit = new FiltersKit();
        var vm = kit.Vm;
        vm.NewProfileName = " ";
        vm.AddProfileCommand.Execute(null);
        Assert.NotEmpty(vm.NewProfileError);
        var strict = kit.Add("Strict");
        vm.NewProfileName = "strict";
        vm.AddProfileCommand.Execute(null);
        Assert.Equal("A profile with that name already exists.", vm.NewProfileError);

        var other = kit.Add("Other");
        other.NameText = "Strict";
        Assert.Equal("Another profile already has that name.", other.NameError);
        other.NameText = "Relaxed";
        Assert.Equal(("", "Relaxed"), (other.NameError, other.Record.Name));

        kit.Profile("Strict").DuplicateCommand.Execute(null);
        kit.Profile("Strict").DuplicateCommand.Execute(null);
        Assert.NotNull(kit.Profile("Strict copy"));
        Assert.NotNull(kit.Profile("Strict copy 2"));

        var route = new RouteMapping { Name = "openai", FilterProfileId = strict.Record.Id };
        kit.Cache.Current.Routes.Add(route);
        vm.Reload();
        Assert.Equal("Used by route 'openai'", kit.Profile("Strict").UsedBySummary);
        kit.Profile("Strict").RemoveCommand.Execute(null);
        Assert.Contains("route 'openai'", vm.StatusMessage);
        route.FilterProfileId = null;
        var source = new McpSourceRecord { Name = "git" };
        kit.Cache.Current.McpSources.Add(source);
        kit.Cache.Current.McpFunnels.Add(new McpFunnelRecord { Name = "Tools", Sources = [new McpFunnelSource { SourceId = source.Id, FilterProfileId = strict.Record.Id }] });
        vm.Reload();
        Assert.Equal("Used by funnel source 'git' in 'Tools'", kit.Profile("Strict").UsedBySummary);
        kit.Cache.Current.McpFunnels.Clear();
        vm.Reload();
        kit.Profile("Strict").RemoveCommand.Execute(null);
        Assert.DoesNotContain(vm.Profiles, p => p.Name == "Strict");
    }

    [Fact]
    public void A_decision_model_folder_without_its_files_is_refused_with_the_reason()
    {
        var vm = new FiltersKit().Vm;
        vm.NewDecisionName = "Tiny";
        vm.NewDecisionPath = Directory.CreateTempSubdirectory().FullName;
        vm.AddDecisionModelCommand.Execute(null);
        Assert.StartsWith("No model.onnx", vm.NewDecisionError);
        Assert.Empty(vm.DecisionModels);
    }

    [Fact]
    public void A_funnels_own_filters_become_a_profile_when_the_tab_opens()
    {
        var kit = new FiltersKit();
        var funnel = new McpFunnelRecord { Name = "Tools", Filters = [new FunnelFilter { Category = FilterCategory.Secrets, Level = FilterLevel.Balanced }] };
        kit.Cache.Current.McpFunnels.Add(funnel);
        kit.Vm.Reload();
        var profile = Assert.Single(kit.Vm.Profiles);
        Assert.Equal(("Tools", profile.Record.Id), (profile.Name, funnel.FilterProfileId));
        Assert.Empty(funnel.Filters);
        Assert.Equal("Used by funnel 'Tools'", profile.UsedBySummary);
    }

    [Fact]
    public void Steps_store_level_action_rules_patterns_labels_and_threshold()
    {
        var kit = new FiltersKit();
        var profile = kit.Add("Strict");
        FunnelFilter Stored(FilterCategory c) => profile.Record.Filters.Single(f => f.Category == c);

        var secrets = FiltersKit.Step(profile, FilterCategory.Secrets);
        secrets.SecretRuleSearch = "a";
        Assert.Empty(secrets.SecretRuleMatches);
        secrets.SecretRuleSearch = "aws";
        secrets.SecretRuleMatches.Single(c => c.Name == "aws-access-token").ToggleCommand.Execute(null);
        Assert.Contains("aws-access-token", Stored(FilterCategory.Secrets).DisabledDetectors);
        secrets.SecretRulesOff.Single().ToggleCommand.Execute(null);
        Assert.Empty(Stored(FilterCategory.Secrets).DisabledDetectors);

        var pii = FiltersKit.Step(profile, FilterCategory.PersonalData);
        pii.SelectedLevelChoice = pii.LevelChoices.Single(c => c.Level == FilterLevel.Balanced);
        pii.Action = FilterAction.Watch;
        Assert.Equal((FilterLevel.Balanced, FilterAction.Watch), (Stored(FilterCategory.PersonalData).Level, Stored(FilterCategory.PersonalData).Action));
        Assert.StartsWith("Watch", pii.ActionExplained);
        pii.Chips.Single(c => c.Name == "Card number").ToggleCommand.Execute(null);
        pii.Chips.Single(c => c.Name == "IP address").ToggleCommand.Execute(null);
        Assert.Equal(new[] { "Card number" }, Stored(FilterCategory.PersonalData).DisabledDetectors);
        Assert.Equal(new[] { "IP address" }, Stored(FilterCategory.PersonalData).EnabledDetectors);

        var email = pii.PatternRows.Single(r => r.Name == "Email");
        email.Regex = "([a-z";
        Assert.Contains("([a-z", email.Error);
        email.Regex = @"\b\w+@example\.org\b";
        Assert.Equal(@"\b\w+@example\.org\b", Stored(FilterCategory.PersonalData).RegexOverrides["Email"]);
        email.ResetCommand.Execute(null);
        Assert.Empty(Stored(FilterCategory.PersonalData).RegexOverrides);

        pii.NewPatternName = "Customer id";
        pii.NewPatternRegex = "KD-(";
        pii.AddPatternCommand.Execute(null);
        Assert.NotEmpty(pii.PatternError);
        pii.NewPatternName = "Email";
        pii.NewPatternRegex = @"KD-\d{6}";
        pii.AddPatternCommand.Execute(null);
        Assert.Equal("A pattern with that name already exists here.", pii.PatternError);
        pii.NewPatternName = "Customer id";
        pii.AddPatternCommand.Execute(null);
        Assert.Equal("Customer id", Stored(FilterCategory.PersonalData).Patterns.Single().Name);
        pii.PatternRows.Single(r => r.Name == "Customer id").ResetCommand.Execute(null);
        Assert.Empty(Stored(FilterCategory.PersonalData).Patterns);

        var entities = FiltersKit.Step(profile, FilterCategory.Entities);
        entities.UseSuggestedLabelsCommand.Execute(null);
        Assert.Contains("person", Stored(FilterCategory.Entities).EntityLabels);
        entities.ThresholdText = "1.5";
        Assert.NotEmpty(entities.ThresholdError);
        entities.ThresholdText = "0.3";
        Assert.Equal(("", 0.3), (entities.ThresholdError, Stored(FilterCategory.Entities).Threshold));

        FiltersKit.Step(profile, FilterCategory.Decision).DenyInstructionsText = "This text is about deleting files.\n\n";
        Assert.Equal(new[] { "This text is about deleting files." }, Stored(FilterCategory.Decision).DenyInstructions);
    }

    [Fact]
    public async Task Secret_rules_file_is_written_reloaded_with_reasons_and_reset_with_a_backup()
    {
        var kit = new FiltersKit();
        var shipped = SecretRuleSet.Current.RuleCount;
        await kit.Vm.OpenRulesFileCommand.ExecuteAsync(null);
        Assert.Equal(SecretRuleSet.UserFilePath, Assert.Single(kit.Opened));
        Assert.True(SecretRuleSet.UsingOriginal);

        File.WriteAllText(SecretRuleSet.UserFilePath, """
            {"rules": [{"id": "aws-access-token", "regex": "AKIA[A-Z0-9]{16}"}, {"id": "broken", "regex": "(["},
                       {"id": "mine", "description": "Our tokens", "regex": "tok_[0-9]{8}"}]}
            """);
        kit.Vm.ReloadRulesCommand.Execute(null);
        Assert.Contains("Not used: broken:", kit.Vm.RulesStatus);
        Assert.Equal(2, SecretRuleSet.Current.RuleCount);
        Assert.Equal(("gitleaks", "yours"), (SecretRuleSet.OriginOf("aws-access-token"), SecretRuleSet.OriginOf("mine")));

        kit.Vm.ResetRulesCommand.Execute(null);
        Assert.Contains("tok_[0-9]{8}", File.ReadAllText(SecretRuleSet.BackupFilePath));
        Assert.True(SecretRuleSet.UsingOriginal);
        Assert.Equal(shipped, SecretRuleSet.Current.RuleCount);
    }

    [Fact]
    public async Task Try_it_blocks_a_key_and_watches_card_numbers_and_ibans()
    {
        var kit = new FiltersKit();
        var profile = kit.Add("Strict");
        FiltersKit.Step(profile, FilterCategory.Secrets).Level = FilterLevel.Balanced;
        var pii = FiltersKit.Step(profile, FilterCategory.PersonalData);
        pii.Level = FilterLevel.Balanced;
        pii.Action = FilterAction.Watch;
        var vm = kit.Vm;
        Assert.Same(profile, vm.TestProfile);

        vm.TestInput = "deploy with AKIAIOSFODNN7EXAMPLE please";
        await vm.RunTestCommand.ExecuteAsync(null);
        Assert.True(vm.TestBlocked);
        Assert.Contains("aws-access-token", vm.TestResult);

        vm.TestInput = "Card 4111 1111 1111 1111, IBAN DE89 3704 0044 0532 0130 00 SEPA.";
        await vm.RunTestCommand.ExecuteAsync(null);
        Assert.True(vm.TestAllowed);
        Assert.Contains("Card number", vm.TestResult);
        Assert.Contains("IBAN", vm.TestResult);

        pii.Chips.Single(c => c.Name == "Card number").ToggleCommand.Execute(null);
        await vm.RunTestCommand.ExecuteAsync(null);
        Assert.True(vm.TestAllowed);
        Assert.DoesNotContain("Card number", vm.TestResult);
        Assert.Contains("IBAN", vm.TestResult);
        Assert.Contains("blocked a call to 'test': AWS access key ID", File.ReadAllText(ActivityLog.CurrentLogPath));
    }
}
