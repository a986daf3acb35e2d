namespace MeldeDex.Core.Vault;

/// <summary>How a vault's password is stretched into its key-encryption key.</summary>
public sealed record VaultKdfOptions(int Iterations = 100_000, int KeyLengthBytes = 32, int MemoryCostKiB = 0, int Parallelism = 1)
{
    /// <summary>
    /// An init property, so positional construction always gives 16. CreateHeader may still make
    /// the salt longer.
    /// </summary>
    public int SaltLengthBytes { get; init; } = 16;
}
