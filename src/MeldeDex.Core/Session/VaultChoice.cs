using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Session;

/// <summary>
/// Pairs a choice kind with its optional path, vault id and cached entry.
/// </summary>
public sealed record VaultChoice(VaultChoiceType Type, string? Path, VaultId? Id, VaultMetadataEntry? Cache);
