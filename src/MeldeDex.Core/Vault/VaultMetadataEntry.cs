namespace MeldeDex.Core.Vault;

/// <summary>What the program remembers about a vault it has seen: where it is and when it was last opened.</summary>
public sealed record VaultMetadataEntry(VaultId Id, string Path, DateTimeOffset? LastOpenedUtc);
