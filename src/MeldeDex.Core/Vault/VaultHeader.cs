namespace MeldeDex.Core.Vault;

/// <summary>The clear part of a vault file: which vault, the password's salt and KDF settings,
/// and the vault key as wrapped by the password.</summary>
public sealed record VaultHeader(VaultId Id, byte[] Salt, VaultKdfOptions Kdf, byte[] WrappedVaultKey, DateTimeOffset CreatedUtc);
