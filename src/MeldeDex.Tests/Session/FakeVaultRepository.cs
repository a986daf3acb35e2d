using MeldeDex.Core.Vault;

namespace MeldeDex.Tests.Session;

/// <summary>Keeps vaults in memory for the session tests.</summary>
public sealed class FakeVaultRepository : IVaultRepository
{
    /// <summary>
    /// Ordinal comparison: vault ids match only byte for byte, case included.
    /// </summary>
    private readonly Dictionary<string, VaultEnvelope> vaults = new(StringComparer.Ordinal);

    /// <summary>While set and not done, reads wait for it: a write can be caught in flight.</summary>
    public TaskCompletionSource? Hold;

    public async Task<VaultEnvelope> LoadAsync(VaultId vaultId, CancellationToken cancellationToken = default)
    {
        // A held read waits until Hold completes. It then returns whatever the last SaveAsync
        // stored.
        if (Hold is { } hold) await hold.Task;
        return vaults.TryGetValue(vaultId.Value, out var envelope) ? envelope : throw new FileNotFoundException($"No vault {vaultId}.");
    }

    public Task CreateAsync(VaultEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // A second create with the same id throws IOException, as the duplicate-id test expects.
        if (!vaults.TryAdd(envelope.Header.Id.Value, envelope))
            throw new IOException($"Vault {envelope.Header.Id} already exists.");
        return Task.CompletedTask;
    }

    public Task SaveAsync(VaultEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // Save adds or overwrites without checking that the vault exists.
        vaults[envelope.Header.Id.Value] = envelope;
        return Task.CompletedTask;
    }
}
