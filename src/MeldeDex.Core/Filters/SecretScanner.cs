using System.Text.Json;
using System.Text.RegularExpressions;

namespace MeldeDex.Core.Filters;

/// <summary>One rule of the rules file: an id, what it finds, and its regex.</summary>
public sealed record SecretRule(string Id, string Description, string Regex, string Origin);

/// <summary>A rule's match in a text.</summary>
public sealed record SecretMatch(SecretRule Rule, int Start, int Length);

/// <summary>The rules of one rules file, compiled; rules that could not be used are listed with the reason.</summary>
public sealed class SecretScanner
{
    private readonly List<(SecretRule Rule, Regex Regex)> compiled = [];

    public IReadOnlyList<SecretRule> Rules { get; }
    public int RuleCount => Rules.Count;

    /// <summary>"id: why" for every rule left out.</summary>
    public IReadOnlyList<string> SkippedRules { get; }

    private sealed record FileRule(string? Id, string? Origin, string? Description, string? Regex);
    private sealed record RulesFile(List<FileRule>? Rules);

    /// <summary>Reads a rules file's JSON. <paramref name="originOf"/> names the origin of a rule id.</summary>
    public SecretScanner(string json, Func<string, string> originOf)
    {
        List<SecretRule> rules = [];
        List<string> skipped = [];
        RulesFile? file = null;
        try
        {
            // Comments and trailing commas are allowed, and names match in any case. Unreadable
            // JSON is recorded as skipped rather than thrown, leaving a scanner with no rules.
            file = JsonSerializer.Deserialize<RulesFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            skipped.Add("the whole file: " + ex.Message);
        }
        var number = 0;
        // The number counts every entry, skipped ones too, so "rule 3" is the third entry in the
        // file.
        foreach (var r in file?.Rules ?? [])
        {
            number++;
            var id = r.Id?.Trim() ?? "";
            if (id.Length == 0) { skipped.Add($"rule {number}: it has no id"); continue; }
            // Ids are compared after trimming, and the first rule with an id wins.
            if (rules.Any(x => x.Id == id)) { skipped.Add($"{id}: the id is used twice"); continue; }
            if (string.IsNullOrWhiteSpace(r.Regex)) { skipped.Add($"{id}: it has no regex"); continue; }
            try
            {
                // The rule is added only after its regex compiles, keeping Rules and compiled in
                // the same order and count.
                var rule = new SecretRule(id, r.Description?.Trim() ?? "", r.Regex, originOf(id));
                // Each match run over one text may take at most one second before it times out.
                compiled.Add((rule, new Regex(r.Regex, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))));
                rules.Add(rule);
            }
            catch (ArgumentException ex)
            {
                skipped.Add($"{id}: {ex.Message}");
            }
        }
        Rules = rules;
        SkippedRules = skipped;
    }

    /// <summary>Every match of every rule not in <paramref name="disabled"/>.</summary>
    public List<SecretMatch> Scan(string text, IReadOnlyCollection<string> disabled)
    {
        List<SecretMatch> found = [];
        foreach (var (rule, regex) in compiled)
        {
            // Disabled ids match exactly, case included.
            if (disabled.Contains(rule.Id)) continue;
            try
            {
                // Empty matches mark nothing and are dropped.
                foreach (Match m in regex.Matches(text))
                    if (m.Length > 0) found.Add(new SecretMatch(rule, m.Index, m.Length));
            }
            catch (RegexMatchTimeoutException)
            {
                // Matches found before the timeout stay in the list, followed by this zero-length
                // marker at 0.
                found.Add(new SecretMatch(rule, 0, 0)); // too slow to tell: treated as found
            }
        }
        return found;
    }
}
