namespace MeldeDex.Core.Vault;

/// <summary>A whole vault file: the header, a check value sealed with the vault key
/// (empty until the first save; it tells a wrong password), and one encrypted item per record.</summary>
public sealed record VaultEnvelope(VaultHeader Header, byte[] Check)
{
    /// <summary>
    /// Not a constructor parameter: it stays empty when a file leaves it out, while an explicit
    /// null is refused by LoadAsync.
    /// </summary>
    public IReadOnlyList<VaultItem> Items { get; init; } = [];
}

/// <summary>One record of the configuration, sealed with the vault key.</summary>
public sealed record VaultItem(string Id, string Kind, byte[] Sealed);
