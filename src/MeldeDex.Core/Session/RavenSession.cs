/*
 * Caches unwrapped vault keys per vault id and drops them on lock or after idle time. Unlock and
 * create derive a key-encryption key from the password with PBKDF2, using the vault header's salt
 * and KDF settings. They unwrap the header's wrapped vault key with it and store both in keyCache;
 * later calls read only from that cache. Every async method runs under a one-slot semaphore, so
 * cache reads, writes and touches never interleave. Callers always receive copies of key bytes,
 * never the cached arrays.
 */
using System.Security.Cryptography;
using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Session;

/// <summary>
/// now replaces DateTime.UtcNow as the clock for activity stamps and idle checks, so tests can move
/// time by hand.
/// </summary>
public sealed class RavenSession(IVaultRepository repository, Func<DateTime>? now = null) : IRavenSession
{
    private readonly IVaultRepository repository = repository ?? throw new ArgumentNullException(nameof(repository));
    /// <summary>
    /// Serializes every async operation on keyCache. Each method releases it in finally, so an
    /// exception after the wait does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Keyed by VaultId.Value with ordinal comparison, so ids that differ only in case are separate
    /// vaults, and unlocking the same id again replaces its entry.
    /// </summary>
    private readonly Dictionary<string, CachedKey> keyCache = new(StringComparer.Ordinal);
    private readonly Func<DateTime> utcNow = now ?? (() => DateTime.UtcNow);

    public DateTimeOffset? LastActivityUtc { get; private set; }

    public bool IsUnlocked() => keyCache.Count > 0;

    public async Task<byte[]> GetVaultKeyAsync(VaultId vaultId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(vaultId);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A vault that was never unlocked, was locked, or was purged as idle all end up here
            // the same way.
            if (!keyCache.TryGetValue(vaultId.Value, out CachedKey? cached))
            {
                throw new InvalidOperationException("Session is locked. Unlock the session before using vault keys.");
            }

            // A fresh array, so a caller that edits or clears it cannot change the cached key.
            byte[] cachedCopy = new byte[cached.ActiveVaultKey.Length];
            Buffer.BlockCopy(cached.ActiveVaultKey, 0, cachedCopy, 0, cachedCopy.Length);
            return cachedCopy;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task UnlockVaultAsync(VaultId vaultId, string password, TimeSpan idleTimeout, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(vaultId);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        // InvalidateIfIdleAsync skips entries whose timeout is not positive, so an entry stored
        // with such a timeout would never expire.
        if (idleTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(idleTimeout), "Idle timeout must be greater than zero.");
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            VaultEnvelope envelope = await repository.LoadAsync(vaultId, cancellationToken).ConfigureAwait(false);
            VaultHeader header = envelope.Header;
            byte[] kek = DeriveKey(password, header);

            byte[] vaultKey;
            try
            {
                // Any CryptographicException from unwrapping is rethrown with one message that
                // does not tell a bad password from a damaged header, and the original is not kept
                // as the inner exception.
                vaultKey = VaultCrypto.UnwrapDataKey(kek, header.WrappedVaultKey);
            }
            catch (CryptographicException)
            {
                throw new CryptographicException("Invalid vault password or corrupted vault header.");
            }

            // The entry is stored only after a successful unwrap, so a failed unlock leaves the
            // cache as it was.
            keyCache[vaultId.Value] = new CachedKey(vaultId, vaultKey, kek, idleTimeout);
            // Stamps the new entry and also restarts the idle time of every other cached vault.
            TouchCore();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<VaultId>> LockVaultAsync(VaultId? vaultId = null, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (vaultId is null)
            {
                // The ids are rebuilt from the string keys before clearing, so the returned
                // VaultId objects are new instances.
                VaultId[] clearedVaults = keyCache.Keys.Select(v => new VaultId(v)).ToArray();
                keyCache.Clear();
                return clearedVaults;
            }

            // Locking an id that is not cached is not an error, and the empty result shows that
            // nothing changed.
            bool changed = keyCache.Remove(vaultId.Value);
            if (!changed)
            {
                return [];
            }

            return [vaultId];
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<bool> TouchAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return TouchCore();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<bool> InvalidateIfIdleAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset nowUtc = utcNow();
            // An entry expires once the elapsed time reaches its timeout. With a 100 ms timeout
            // and last activity at T, a check at T+99 ms keeps it and a check at T+100 ms removes
            // it. The keys are collected into a list first because removing from a Dictionary
            // while enumerating it throws.
            var expired = keyCache.Where(kvp => kvp.Value.IdleTimeout > TimeSpan.Zero && nowUtc.Subtract(kvp.Value.LastActivityUtc) >= kvp.Value.IdleTimeout).Select(kvp => kvp.Key).ToList();
            foreach (string key in expired)
            {
                keyCache.Remove(key);
            }

            return expired.Count > 0;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<byte[]> CreateVaultAsync(VaultId vaultId, string password, VaultKdfOptions? kdfOptions = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(vaultId);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The chosen settings are written into the header, so DeriveKey reads the same ones at
            // every later unlock.
            VaultKdfOptions effectiveKdf = kdfOptions ?? VaultKdfCalibrator.Calibrate();

            VaultHeader header = VaultCrypto.CreateHeader(
                vaultId,
                Array.Empty<byte>(),
                kdfOptions: effectiveKdf);

            // The vault is stored before any key is derived or cached, so if the repository call
            // throws, the session cache stays unchanged.
            await repository.CreateAsync(new VaultEnvelope(header, Array.Empty<byte>()), cancellationToken).ConfigureAwait(false);

            byte[] kek = DeriveKey(password, header);
            byte[] vaultKey = VaultCrypto.UnwrapDataKey(kek, header.WrappedVaultKey);
            // No idle timeout is passed here, unlike in UnlockVaultAsync.
            keyCache[vaultId.Value] = new CachedKey(vaultId, vaultKey, kek);
            TouchCore();
            return vaultKey.ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<VaultInUseEntry>> GetVaultInUseListAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Both key arrays are copied for each entry, so clearing a returned key leaves the
            // session's key untouched.
            return keyCache.Values.Select(v => new VaultInUseEntry(v.VaultId, v.VaultKey.ToArray(), v.ActiveVaultKey.ToArray())).ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    private static byte[] DeriveKey(string password, VaultHeader header)
    {
        var kdfOptions = header.Kdf;
        // The same password and header always yield the same bytes, which lets unlock rebuild the
        // KEK from the header alone.
        return Rfc2898DeriveBytes.Pbkdf2(password, header.Salt, kdfOptions.Iterations, HashAlgorithmName.SHA256, kdfOptions.KeyLengthBytes);
    }

    private bool TouchCore()
    {
        // With nothing cached, LastActivityUtc keeps its old value and the caller gets false.
        if (keyCache.Count == 0)
        {
            return false;
        }

        DateTimeOffset nowUtc = utcNow();
        // All cached vaults share one touch time, so activity on any vault keeps every other vault
        // from going idle.
        foreach (CachedKey cached in keyCache.Values)
        {
            cached.Kek = SHA512.HashData(cached.Kek);
            cached.LastActivityUtc = nowUtc;
        }

        LastActivityUtc = nowUtc;
        return true;
    }
}
