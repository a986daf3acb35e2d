namespace MeldeDex.Core.Models;

/// <summary>A named filter profile.</summary>
public sealed partial class FilterProfileRecord
{
    /// <summary>
    /// The id that FilterProfileId on bridges refers to.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>The profile's steps; a step not listed is off.</summary>
    public List<FunnelFilter> Filters { get; set; } = [];
}
