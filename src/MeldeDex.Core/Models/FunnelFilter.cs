namespace MeldeDex.Core.Models;

/// <summary>The five steps a call passes, in the order they run.</summary>
public enum FilterCategory { Secrets, PersonalData, Entities, RiskyActions, Decision }

/// <summary>How strict a step is; Off skips it.</summary>
public enum FilterLevel { Off, Relaxed, Balanced, Strict }

/// <summary>What a step does on a match: stop the call, or let it through and log the match.</summary>
public enum FilterAction { Block, Watch }

/// <summary>A pattern the user added to the Personal data step.</summary>
public sealed class CustomPattern
{
    public string Name { get; set; } = "";
    public string Regex { get; set; } = "";
}

/// <summary>One step of a profile (or of a funnel's own filters) and its settings.</summary>
public sealed class FunnelFilter
{
    public FilterCategory Category { get; set; }
    /// <summary>
    /// A new step is Off, the first value, so it does nothing until a level is chosen.
    /// </summary>
    public FilterLevel Level { get; set; }
    /// <summary>
    /// A new step blocks on a match, Block being the first value.
    /// </summary>
    public FilterAction Action { get; set; }

    /// <summary>Secret rules or patterns switched off, by id or name.</summary>
    public List<string> DisabledDetectors { get; set; } = [];

    /// <summary>Built-in patterns that are off by default, switched on.</summary>
    public List<string> EnabledDetectors { get; set; } = [];

    /// <summary>Built-in pattern name → the regex used instead of the shipped one.</summary>
    public Dictionary<string, string> RegexOverrides { get; set; } = [];

    /// <summary>
    /// Own patterns run after the built-ins and without a check. RegexOverrides keys that are not
    /// built-in names have no effect.
    /// </summary>
    public List<CustomPattern> Patterns { get; set; } = [];

    public Guid? EmbeddingProviderId { get; set; }
    public Guid? EntityModelId { get; set; }
    public Guid? DecisionModelId { get; set; }

    /// <summary>Meaning: what to deny, in plain words. Decision: the statements.</summary>
    public List<string> DenyInstructions { get; set; } = [];
    public List<string> DenyExamples { get; set; } = [];
    public List<string> AllowExamples { get; set; } = [];
    public List<string> EntityLabels { get; set; } = [];

    /// <summary>The step's own threshold; null follows the level's preset.</summary>
    public double? Threshold { get; set; }
}
