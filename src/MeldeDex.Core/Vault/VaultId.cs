namespace MeldeDex.Core.Vault;

/// <summary>Names one vault: its file name without extension.</summary>
public sealed record VaultId(string Value)
{
    /// <summary>
    /// Messages such as $"vault '{Id}'" show the bare file name rather than the record's member
    /// list.
    /// </summary>
    public override string ToString() => Value;
}
