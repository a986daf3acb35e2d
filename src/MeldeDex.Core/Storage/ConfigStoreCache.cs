using MeldeDex.Core.Models;

namespace MeldeDex.Core.Storage;

/// <summary>The configuration every screen reads and edits. <see cref="SaveAsync"/> writes it to the
/// connected vault; in single use (no vault) it is kept in memory only.</summary>
public sealed class ConfigStoreCache
{
    private IConfigVault? vault;

    /// <summary>The configuration in use.</summary>
    public ConfigStore Current { get; private set; } = new();

    /// <summary>True when changes are kept in memory only.</summary>
    public bool IsSingleUse => vault is null;

    /// <summary>Raised after <see cref="Current"/> was replaced (a vault connected or disconnected).</summary>
    public event EventHandler? Reloaded;

    /// <summary>Raised after every successful save.</summary>
    public event EventHandler? Saved;

    /// <summary>Uses <paramref name="store"/> as the configuration, saved to <paramref name="target"/>
    /// (null: single use).</summary>
    public void Attach(ConfigStore store, IConfigVault? target)
    {
        Current = store;
        vault = target;
        Reloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes the configuration to the vault; throws when the vault is locked.</summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (vault is not null)
            await vault.WriteAsync(Current, cancellationToken).ConfigureAwait(false);
        Saved?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Where a <see cref="ConfigStoreCache"/> keeps its configuration.</summary>
public interface IConfigVault
{
    Task WriteAsync(ConfigStore store, CancellationToken cancellationToken = default);
}
