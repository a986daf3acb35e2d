using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Session;

public interface IRavenSession
{
    Task<byte[]> GetVaultKeyAsync(VaultId vaultId, CancellationToken cancellationToken = default);
    DateTimeOffset? LastActivityUtc { get; }
    bool IsUnlocked();
    /// <summary>
    /// The idleTimeout given here is the span InvalidateIfIdleAsync measures against the vault's
    /// last activity.
    /// </summary>
    Task UnlockVaultAsync(VaultId vaultId, string password, TimeSpan idleTimeout, CancellationToken cancellationToken = default);
    /// <summary>
    /// A vaultId may be omitted, and the result is a list, so one call can report several vaults.
    /// </summary>
    Task<IReadOnlyList<VaultId>> LockVaultAsync(VaultId? vaultId = null, CancellationToken cancellationToken = default);
    Task<bool> TouchAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Purges cached vault keys whose idle timeout has elapsed since their last activity. (Atomic)
    /// </summary>
    /// <returns>
    /// True if a cached key was purged, otherwise false
    /// </returns>
    Task<bool> InvalidateIfIdleAsync(CancellationToken cancellationToken = default);
    Task<byte[]> CreateVaultAsync(VaultId vaultId, string password, VaultKdfOptions? kdfOptions = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VaultInUseEntry>> GetVaultInUseListAsync(CancellationToken cancellationToken = default);
}
