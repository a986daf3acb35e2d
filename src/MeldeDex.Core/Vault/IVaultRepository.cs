namespace MeldeDex.Core.Vault;

/// <summary>Where vault files are kept.</summary>
public interface IVaultRepository
{
    /// <summary>Reads a vault; throws <see cref="FileNotFoundException"/> when there is none.</summary>
    Task<VaultEnvelope> LoadAsync(VaultId vaultId, CancellationToken cancellationToken = default);

    /// <summary>Writes a new vault; throws <see cref="IOException"/> when one with that id exists.</summary>
    Task CreateAsync(VaultEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>Replaces an existing vault's contents.</summary>
    Task SaveAsync(VaultEnvelope envelope, CancellationToken cancellationToken = default);
}
