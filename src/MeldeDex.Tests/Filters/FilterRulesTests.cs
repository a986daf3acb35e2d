using System.Text.Json;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using Xunit;

namespace MeldeDex.Tests.Filters;

[Collection("ActivityLog")]
public sealed class FilterRulesTests
{
    [Theory]
    [InlineData(PatternCheck.Luhn, "4111 1111 1111 1111", true)]
    [InlineData(PatternCheck.Luhn, "4111 1111 1111 1112", false)]
    [InlineData(PatternCheck.Mod97, "DE89 3704 0044 0532 0130 00", true)]
    [InlineData(PatternCheck.Mod97, "DE88 3704 0044 0532 0130 00", false)]
    [InlineData(PatternCheck.TaxId, "86095742719", true)]
    [InlineData(PatternCheck.TaxId, "86095742718", false)]
    [InlineData(PatternCheck.SocialSecurity, "65 170839 J 003", true)]
    [InlineData(PatternCheck.SocialSecurity, "65 170839 J 004", false)]
    [InlineData(PatternCheck.IpAddress, "127.0.0.1", true)]
    [InlineData(PatternCheck.IpAddress, "256.0.0.1", false)]
    public void Checks_tell_real_numbers_from_look_alikes(PatternCheck check, string value, bool passes) =>
        Assert.Equal(passes, PersonalPatterns.Passes(check, value));

    [Fact]
    public void Built_ins_follow_their_default_unless_switched_and_overrides_keep_the_check()
    {
        var filter = new FunnelFilter { Category = FilterCategory.PersonalData, Level = FilterLevel.Balanced };
        Assert.DoesNotContain(PersonalPatterns.Active(filter), p => p.Name == "IP address");
        filter.EnabledDetectors.Add("IP address");
        filter.DisabledDetectors.Add("Email");
        filter.RegexOverrides["IBAN"] = @"\bDE\d{20}\b";
        var active = PersonalPatterns.Active(filter);
        Assert.Contains(active, p => p.Name == "IP address");
        Assert.DoesNotContain(active, p => p.Name == "Email");
        Assert.Equal((@"\bDE\d{20}\b", PatternCheck.Mod97), (active.Single(p => p.Name == "IBAN").Regex, active.Single(p => p.Name == "IBAN").Check));
    }

    [Fact]
    public void The_shipped_rules_all_compile_and_find_their_secrets()
    {
        var rules = new SecretScanner(SecretRuleSet.OriginalJson, SecretRuleSet.OriginOf);
        Assert.Empty(rules.SkippedRules);
        Assert.Equal(new[] { "gitleaks", "MeldeDex", "strict" }, rules.Rules.Select(r => r.Origin).Distinct());
        var found = rules.Scan("key AKIAIOSFODNN7EXAMPLE and ghp_" + new string('a', 36), []).Select(m => m.Rule.Id);
        Assert.Equal(new[] { "aws-access-token", "github-pat" }, found);
        Assert.Empty(rules.Scan("key AKIAIOSFODNN7EXAMPLE", ["aws-access-token"]));
    }

    private sealed class FakeModels : IFilterModels
    {
        public string Call = "";

        public IEmbeddingClient Get(EmbeddingProviderRecord provider) => throw new InvalidOperationException("not used");
        public EntityFinder GetEntityModel(EntityModelRecord record) => throw new InvalidOperationException("not used");

        public DecisionScorer GetDecisionModel(DecisionModelRecord record) => (call, statements) =>
        {
            Call = call;
            return Task.FromResult(statements.Select(_ => 0.8).ToArray());
        };
    }

    [Theory]
    [InlineData(FilterLevel.Balanced, true)]   // 0.8 reaches 0.75
    [InlineData(FilterLevel.Relaxed, false)]   // 0.8 stays under 0.90
    public async Task Decision_reads_the_call_after_personal_data_was_replaced(FilterLevel level, bool blocked)
    {
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-filters-").FullName;
        var store = new ConfigStore();
        var model = new DecisionModelRecord { Name = "zero-shot" };
        store.DecisionModels.Add(model);
        var models = new FakeModels();
        List<FunnelFilter> filters =
        [
            new() { Category = FilterCategory.Decision, Level = level, DecisionModelId = model.Id, DenyInstructions = ["This text is about mailing someone."] },
            new() { Category = FilterCategory.PersonalData, Level = FilterLevel.Balanced, Action = FilterAction.Watch },
        ];
        var outcome = await new FilterService(() => store, models).RunAsync(filters, "mail",
            [new("to", JsonSerializer.SerializeToElement("jane.doe@example.org"))]);

        Assert.Equal("tool: mail\nto: [Email]", models.Call);
        Assert.Equal(blocked, outcome.Blocked);
        Assert.Equal(blocked ? 2 : 1, outcome.Hits.Count);
        Assert.Equal($"Decision: \"This text is about mailing someone.\" 0.80 (acts at {(blocked ? 0.75 : 0.90):0.00})", Assert.Single(outcome.Scores!));
    }
}
