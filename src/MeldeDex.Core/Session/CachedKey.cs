namespace MeldeDex.Core.Session;

using MeldeDex.Core.Vault;

/// <summary>A vault's keys while the session holds them.</summary>
public sealed class CachedKey(VaultId vaultId, byte[] vaultKey, byte[] kek, TimeSpan idleTimeout = default)
{
    public VaultId VaultId { get; } = vaultId;
    public byte[] VaultKey { get; set; } = vaultKey;
    public byte[] ActiveVaultKey { get; set; } = vaultKey;
    public byte[] Kek { get; set; } = kek;
    public TimeSpan IdleTimeout { get; } = idleTimeout;
    public DateTimeOffset LastActivityUtc { get; set; }
}
