using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>One entry of a step's level picker: the level and the word shown for it.</summary>
public sealed record LevelChoice(FilterLevel Level, string Label)
{
    /// <summary>
    /// Replaces the record's generated member listing so text displays show only Label.
    /// </summary>
    public override string ToString() => Label;
}
