/*
 * Runs a profile's enabled filters over one tool call by first flattening the JSON arguments into
 * path/text leaves that every step shares. Steps 1–3 rewrite those leaves in place, so later
 * steps, the call text built from them, and the returned outcome all see markers instead of what
 * was found. Steps 4 and 5 read that call text and add their scores to one list, which is returned
 * for Try it. A step that throws is turned into a finding, so a broken model is handled like a
 * match.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;

namespace MeldeDex.Core.Filters;

/// <summary>One step's reaction to a call.</summary>
public sealed record FilterHit(FilterCategory Category, FilterAction Action, string Detector);

/// <summary>What the steps made of a call: blocked (with the message the agent gets) or passed,
/// every hit along the way, the call as steps 4 and 5 read it, and what steps 4 and 5 scored (for Try it).</summary>
public sealed record FilterOutcome(bool Blocked, string BlockingMessage, IReadOnlyList<FilterHit> Hits, string Call, IReadOnlyList<string>? Scores = null);

/// <summary>
/// Runs a profile's steps over a tool call, in order: Secrets, Personal data, Entities, Meaning,
/// Decision. Steps 1–3 replace what they found before the later steps read the call; a step set to
/// Block stops the call at its first match, one set to Watch logs the match and goes on.
/// </summary>
public sealed class FilterService
{
    /// <summary>
    /// A function rather than a snapshot, so every model lookup reads the configuration current at
    /// that moment.
    /// </summary>
    private readonly Func<ConfigStore> store;
    private readonly IFilterModels models;

    public FilterService(Func<ConfigStore> store, IFilterModels models)
    {
        this.store = store;
        this.models = models;
    }

    /// <summary>
    /// Each call to store() reads cache.Current anew, so a configuration change reaches calls that
    /// are already running.
    /// </summary>
    public FilterService(ConfigStoreCache cache, IFilterModels models) : this(() => cache.Current, models) { }

    /// <summary>The score a level acts at, for the steps that score (Entities, Meaning, Decision).</summary>
    public static double PresetThreshold(FilterLevel level, FilterCategory category) => (category, level) switch
    {
        (FilterCategory.Entities, FilterLevel.Relaxed) => 0.85,
        (FilterCategory.Entities, FilterLevel.Balanced) => 0.65,
        (FilterCategory.Entities, FilterLevel.Strict) => 0.45,
        (FilterCategory.RiskyActions, FilterLevel.Relaxed) => 0.55,
        (FilterCategory.RiskyActions, FilterLevel.Balanced) => 0.40,
        (FilterCategory.RiskyActions, FilterLevel.Strict) => 0.25,
        (FilterCategory.Decision, FilterLevel.Relaxed) => 0.90,
        (FilterCategory.Decision, FilterLevel.Balanced) => 0.75,
        (FilterCategory.Decision, FilterLevel.Strict) => 0.50,
        (_, FilterLevel.Off) => 1.0,
        _ => 0.0, // Secrets and Personal data do not score: a match is a match
    };

    /// <summary>
    /// Path never changes, but Text is settable because steps 1–3 replace spans in it and later
    /// steps must read the replaced text.
    /// </summary>
    private sealed class Leaf(string path, string text)
    {
        public string Path { get; } = path;
        public string Text { get; set; } = text;
    }

    public async Task<FilterOutcome> RunAsync(IReadOnlyList<FunnelFilter> filters, string tool,
        IEnumerable<KeyValuePair<string, JsonElement>> args, CancellationToken cancellationToken = default)
    {
        List<Leaf> leaves = [];
        foreach (var (name, value) in args) Flatten(value, name, leaves);
        List<FilterHit> hits = [];
        List<string> scores = [];

        // Sorting by category gives the step order only because the enum values follow it, the
        // same assumption StepOf makes when it adds one.
        foreach (var filter in filters.Where(f => f.Level != FilterLevel.Off).OrderBy(f => f.Category))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An explicit threshold wins over the level's preset; with no override, a Balanced
            // Entities filter acts at 0.65.
            var threshold = filter.Threshold ?? PresetThreshold(filter.Level, filter.Category);
            List<string> found;
            try
            {
                found = filter.Category switch
                {
                    FilterCategory.Secrets => Secrets(filter, leaves),
                    FilterCategory.PersonalData => PersonalData(filter, leaves),
                    FilterCategory.Entities => await EntitiesAsync(filter, leaves, threshold),
                    FilterCategory.RiskyActions => await MeaningAsync(filter, CallText(tool, leaves), threshold, scores, cancellationToken),
                    _ => await DecisionAsync(filter, CallText(tool, leaves), threshold, scores),
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A model that cannot answer does not wave the call through.
                ActivityLog.Error($"Filter step {FilterNames.StepOf(filter.Category)} ({FilterNames.Of(filter.Category)}) failed: {ex.Message}");
                // The failure becomes an ordinary finding, so a Block filter stops the call and a
                // Watch filter only logs it.
                found = [$"the model failed: {ex.Message}"];
            }
            if (found.Count == 0) continue;

            // Secrets always blocks, whatever action the filter is set to.
            var action = filter.Category == FilterCategory.Secrets ? FilterAction.Block : filter.Action;
            var step = $"step {FilterNames.StepOf(filter.Category)} ({FilterNames.Of(filter.Category)})";
            foreach (var detector in found)
            {
                hits.Add(new FilterHit(filter.Category, action, detector));
                ActivityLog.Write($"Filter {step} {(action == FilterAction.Block ? "blocked" : "watched")} a call to '{tool}': {detector}");
            }
            // The first blocking step returns at once, with the hits from earlier Watch steps and
            // the call as rewritten so far; later steps do not run.
            if (action == FilterAction.Block)
                return new FilterOutcome(true,
                    $"MeldeDex stopped this call to '{tool}' at filter {step}: {string.Join("; ", found)}. "
                    + "Leave that out of the call, or ask the user to change the filter profile.",
                    hits, CallText(tool, leaves), scores);
        }
        return new FilterOutcome(false, "", hits, CallText(tool, leaves), scores);
    }

    /// <summary>
    /// Only strings and numbers become leaves, so booleans and nulls are never scanned. Argument q
    /// = {"a":[1,"x"]} yields "q.a[0]" with "1" and "q.a[1]" with "x".
    /// </summary>
    private static void Flatten(JsonElement element, string path, List<Leaf> leaves)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String: leaves.Add(new Leaf(path, element.GetString() ?? "")); break;
            case JsonValueKind.Number: leaves.Add(new Leaf(path, element.GetRawText())); break;
            case JsonValueKind.Object:
                foreach (var p in element.EnumerateObject()) Flatten(p.Value, $"{path}.{p.Name}", leaves);
                break;
            case JsonValueKind.Array:
                var i = 0;
                foreach (var item in element.EnumerateArray()) Flatten(item, $"{path}[{i++}]", leaves);
                break;
        }
    }

    /// <summary>"tool: name" and one "path: value" line per value — what steps 4 and 5 read.</summary>
    private static string CallText(string tool, List<Leaf> leaves)
    {
        // Built fresh on each call, so it always reflects the replacements made up to that point.
        var text = new StringBuilder($"tool: {tool}");
        foreach (var leaf in leaves) text.Append('\n').Append(leaf.Path).Append(": ").Append(leaf.Text);
        return text.ToString();
    }

    /// <summary>Puts each marker in place of its span; overlapping spans keep the first.</summary>
    private static string Replace(string text, IEnumerable<(int Start, int Length, string Marker)> spans)
    {
        // Spans are indexes into text, taken in order of start. For "abcdef" with (1,2,"[X]") and
        // (2,2,"[Y]"), the second span starts before at = 3 and is dropped, giving "a[X]def".
        var result = new StringBuilder();
        var at = 0;
        foreach (var (start, length, marker) in spans.OrderBy(s => s.Start))
        {
            // Spans that are empty or that overlap an earlier span are skipped, so the copied
            // ranges never run backwards.
            if (start < at || length <= 0) continue;
            result.Append(text, at, start - at).Append(marker);
            at = start + length;
        }
        return result.Append(text, at, text.Length - at).ToString();
    }

    private static List<string> Secrets(FunnelFilter filter, List<Leaf> leaves)
    {
        // The rule set is read once per call, so all leaves are scanned with the same rules.
        var scanner = SecretRuleSet.Current;
        var disabled = filter.DisabledDetectors.ToHashSet(StringComparer.Ordinal);
        List<string> found = [];
        foreach (var leaf in leaves)
        {
            var matches = scanner.Scan(leaf.Text, disabled);
            // The marker names only the rule id, so the secret itself never reaches a later step
            // or the outcome.
            leaf.Text = Replace(leaf.Text, matches.Select(m => (m.Start, m.Length, $"[secret: {m.Rule.Id}]")));
            found.AddRange(matches.Select(m => $"{m.Rule.Description} ({m.Rule.Id})"));
        }
        // A rule that matches in several leaves is reported once.
        return found.Distinct().ToList();
    }

    private static List<string> PersonalData(FunnelFilter filter, List<Leaf> leaves)
    {
        List<string> found = [];
        foreach (var pattern in PersonalPatterns.Active(filter))
        {
            Regex regex;
            try
            {
                // The regex is built anew for every pattern on every call. The one-second limit
                // turns a runaway match into an exception that RunAsync turns into a finding.
                regex = new Regex(pattern.Regex, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                // Only a pattern that fails to compile is skipped; the other patterns still run.
                ActivityLog.Error($"Personal data pattern '{pattern.Name}' is not used: {ex.Message}");
                continue;
            }
            foreach (var leaf in leaves)
            {
                // Empty matches are dropped, and each match must also pass the pattern's extra
                // check before it counts.
                var matches = regex.Matches(leaf.Text).Where(m => m.Length > 0 && PersonalPatterns.Passes(pattern.Check, m.Value)).ToList();
                if (matches.Count == 0) continue;
                leaf.Text = Replace(leaf.Text, matches.Select(m => (m.Index, m.Length, $"[{pattern.Name}]")));
                found.Add(pattern.Name);
            }
        }
        return found.Distinct().ToList();
    }

    private async Task<List<string>> EntitiesAsync(FunnelFilter filter, List<Leaf> leaves, double threshold)
    {
        var record = store().EntityModels.FirstOrDefault(m => m.Id == filter.EntityModelId);
        // A missing model is reported as a finding rather than silently passing, while an empty
        // label list means the step has nothing to look for.
        if (record is null) return ["no entity model chosen"];
        if (filter.EntityLabels.Count == 0) return [];
        var find = models.GetEntityModel(record);
        List<string> found = [];
        foreach (var leaf in leaves)
        {
            var matches = await find(leaf.Text, filter.EntityLabels, threshold);
            // End is treated as exclusive, so the span length is End − Start.
            leaf.Text = Replace(leaf.Text, matches.Select(m => (m.Start, m.End - m.Start, $"[{m.Label}]")));
            found.AddRange(matches.Select(m => $"{m.Label} ({m.Score:0.00})"));
        }
        return found.Distinct().ToList();
    }

    private async Task<List<string>> MeaningAsync(FunnelFilter filter, string call, double threshold, List<string> scoresSeen, CancellationToken ct)
    {
        var provider = store().EmbeddingProviders.FirstOrDefault(p => p.Id == filter.EmbeddingProviderId);
        if (provider is null) return ["no embedding model chosen"];
        // The deny texts come first in the list to embed, so in scores the indexes below
        // deny.Count are deny scores and the rest are allow scores.
        List<string> deny = [.. filter.DenyInstructions, .. filter.DenyExamples];
        if (deny.Count == 0) return [];
        var client = models.Get(provider);
        // The call is embedded with the Query role and the stored examples with the Text role.
        var callVector = (await client.EmbedAsync([call], EmbeddingRole.Query, ct))[0];
        var vectors = await client.EmbedAsync([.. deny, .. filter.AllowExamples], EmbeddingRole.Text, ct);
        var scores = vectors.Select(v => Dot(callVector, v)).ToList();
        var best = Enumerable.Range(0, deny.Count).MaxBy(i => scores[i]);
        // With no allow examples the allow score is double.MinValue, so any deny score beats it.
        var allow = scores.Skip(deny.Count).DefaultIfEmpty(double.MinValue).Max();
        // Recorded whether or not the step acts, so Try it shows near misses. With deny scores
        // 0.62 and 0.48, allow 0.70 and threshold 0.40, 0.62 reaches the threshold but loses to
        // 0.70, so the call passes.
        scoresSeen.Add($"Meaning: closeness {scores[best]:0.00} to \"{deny[best]}\" (acts at {threshold:0.00})");
        // A call closer to an allowed look-alike than to anything denied always goes through.
        return scores[best] >= threshold && scores[best] > allow ? [$"closeness {scores[best]:0.00} to \"{deny[best]}\""] : [];
    }

    private async Task<List<string>> DecisionAsync(FunnelFilter filter, string call, double threshold, List<string> scoresSeen)
    {
        var record = store().DecisionModels.FirstOrDefault(m => m.Id == filter.DecisionModelId);
        if (record is null) return ["no decision model chosen"];
        // Only the first ten deny instructions are scored; any further ones are ignored by this
        // step.
        var statements = filter.DenyInstructions.Take(10).ToList();
        if (statements.Count == 0) return [];
        var probabilities = await models.GetDecisionModel(record)(call, statements);
        // Probabilities are matched to statements by index, so the scorer must return them in the
        // same order.
        scoresSeen.AddRange(statements.Select((s, i) => $"Decision: \"{s}\" {probabilities[i]:0.00} (acts at {threshold:0.00})"));
        return statements.Select((s, i) => (s, p: probabilities[i])).Where(x => x.p >= threshold)
            .Select(x => $"\"{x.s}\" {x.p:0.00}").ToList();
    }

    /// <summary>
    /// Zip stops at the shorter vector. For the normalised vectors the client returns, the sum is
    /// the cosine similarity.
    /// </summary>
    private static double Dot(float[] a, float[] b) => a.Zip(b, (x, y) => (double)x * y).Sum();
}
