using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Models;
using MeldeDex.Core.Session;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;

namespace MeldeDex.UI.Services;

/// <summary>A configuration read from a vault (or a fresh one for single use), not yet in use.</summary>
public sealed record VaultConnection(ConfigStore Store, VaultConfigVault? Vault, VaultMetadataEntry? Entry);

/// <summary>The vault in use, for the Setup screen and Settings' password-manager card. An action on the
/// vault in use throws InvalidOperationException when none is connected, with
/// VaultConfigVault.LockedMessage when it is locked.</summary>
public sealed partial class VaultService : ObservableObject
{
    private static readonly TimeSpan TimerPeriod = TimeSpan.FromSeconds(15);

    private readonly IRavenSession session;
    private readonly FileVaultRepository repository;
    private readonly ConfigStoreCache cache;
    /// <summary>
    /// This is captured at construction, so the service must be built on the UI thread for Post to
    /// run there. With no context, Post runs actions inline.
    /// </summary>
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;
    private VaultConfigVault? vault;
    private Timer? idleTimer;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSingleUse), nameof(IsConnected))] private bool _isOpen;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string? _vaultName;
    [ObservableProperty] private string? _vaultPath;
    [ObservableProperty] private int _itemCount;
    [ObservableProperty] private DateTimeOffset? _lastCheckedUtc;
    [ObservableProperty] private VaultIntegrityReport? _lastReport;
    [ObservableProperty] private string _status = "Not connected.";

    public VaultService(IRavenSession session, FileVaultRepository repository, ConfigStoreCache cache, TimeSpan? idleTimeout = null)
    {
        this.session = session;
        this.repository = repository;
        this.cache = cache;
        IdleTimeout = idleTimeout ?? TimeSpan.FromMinutes(15);
        DataFolder = Path.GetDirectoryName(Path.GetFullPath(repository.Folder))!;
        Known = new KnownVaults(DataFolder, repository.Folder);
        // Every save writes the vault: its item count and the status follow.
        cache.Saved += (_, _) => Post(() =>
        {
            ItemCount = vault?.ItemCount ?? 0;
            UpdateStatus();
        });
    }

    public event EventHandler? OpenChanged;

    public TimeSpan IdleTimeout { get; }

    /// <summary>The program's data folder (where the vaults folder lies).</summary>
    public string DataFolder { get; }

    public KnownVaults Known { get; }

    /// <summary>Asks for a locked vault's password (name in; null = cancelled): the Setup screen wires its
    /// password dialog, so Settings' vault actions unlock the vault again before they run.</summary>
    public Func<string, Task<string?>>? AskUnlockPassword { get; set; }

    public bool IsSingleUse => IsOpen && vault is null;

    public bool IsConnected => IsOpen && vault is not null;

    public async Task<VaultConnection> CreateVaultAsync(string password, string? name = null, CancellationToken ct = default)
    {
        name ??= FreeName();
        var id = new VaultId(name);
        var created = new VaultConfigVault(session, repository, id);
        var store = new ConfigStore();
        await created.CreateAsync(password, IdleTimeout, store, ct);
        ActivityLog.Write($"Vault '{name}' created at {repository.PathOf(id)}.");
        return new VaultConnection(store, created, Entry(id));
    }

    public async Task<VaultConnection> OpenVaultAsync(string path, string password, CancellationToken ct = default)
    {
        // The path is registered before the open, so a wrong password still leaves it registered.
        var id = repository.Register(path);
        var opened = new VaultConfigVault(session, repository, id);
        var store = await opened.OpenAsync(password, IdleTimeout, ct);
        return new VaultConnection(store, opened, Entry(id));
    }

    public VaultConnection SingleUse() => new(new ConfigStore(), null, null);

    /// <summary>Puts a connection in use: every screen now reads it, and saving writes to its vault.</summary>
    public void Connect(VaultConnection connection)
    {
        vault = connection.Vault;
        cache.Attach(connection.Store, vault);
        if (connection.Entry is not null)
            Known.Remember(connection.Entry);
        VaultName = connection.Entry?.Id.Value;
        VaultPath = connection.Entry?.Path;
        ItemCount = vault?.ItemCount ?? 0;
        LastReport = null;
        LastCheckedUtc = null;
        IsLocked = false;
        idleTimer?.Dispose();
        // The timer thread only posts. The idle check runs on the UI thread, first after 15 s and
        // then every 15 s, and only for a vault connection.
        idleTimer = vault is null ? null : new Timer(_ => Post(() => _ = TickAsync()), null, TimerPeriod, TimerPeriod);
        ActivityLog.Write(vault is null ? "Started in single use." : $"Connected to vault '{VaultName}'.");
        // This comes last, so OpenChanged handlers see the name, count and timer already set.
        SetOpen(true);
    }

    public async Task UnlockAsync(string password, CancellationToken ct = default)
    {
        var current = Require();
        await current.UnlockAsync(password, IdleTimeout, ct);
        IsLocked = false;
        ActivityLog.Write($"Vault '{VaultName}' unlocked again.");
        UpdateStatus();
    }

    /// <summary>
    /// Answers true only when this call found the vault newly locked; single use or a vault already
    /// locked answers false.
    /// </summary>
    public async Task<bool> CheckIdleAsync(CancellationToken ct = default)
    {
        if (vault is null || IsLocked)
            return false;
        // A save may already have found the key purged; either way the vault is locked now.
        await vault.LockIfIdleAsync(ct);
        if (!vault.IsLocked)
            return false;
        IsLocked = true;
        ActivityLog.Write($"Vault '{VaultName}' locked after {IdleTimeout.TotalMinutes:0.#} idle minutes.");
        UpdateStatus();
        return true;
    }

    public Task SyncAsync(CancellationToken ct = default) => UseAsync(async v =>
    {
        await cache.SaveAsync(ct);
        ActivityLog.Write($"Vault '{VaultName}' synced.");
    });

    public Task RewriteAllAsync(CancellationToken ct = default) => UseAsync(async v =>
    {
        await v.RewriteAllAsync(cache.Current, ct);
        ActivityLog.Write($"Vault '{VaultName}': every item rewritten.");
    });

    public Task ReinitialiseAsync(CancellationToken ct = default) => UseAsync(async v =>
    {
        var store = await v.ReadAsync(ct);
        cache.Attach(store, v);
        LastReport = null;
        LastCheckedUtc = null;
        ActivityLog.Write($"Configuration re-read from vault '{VaultName}'.");
    });

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // The timer stops first, so no idle tick starts while the vault is being closed.
        idleTimer?.Dispose();
        idleTimer = null;
        if (vault is not null)
            await vault.LockAsync(ct);
        await session.LockVaultAsync(null, ct);
        // This is logged before vault is cleared, because the message depends on it.
        ActivityLog.Write(vault is null ? "Single use ended; its configuration was discarded." : $"Disconnected from vault '{VaultName}'.");
        vault = null;
        cache.Attach(new ConfigStore(), null);
        VaultName = VaultPath = null;
        ItemCount = 0;
        LastReport = null;
        IsLocked = false;
        SetOpen(false);
    }

    public async Task<VaultIntegrityReport> CheckIntegrityAsync(CancellationToken ct = default)
    {
        VaultIntegrityReport? report = null;
        await UseAsync(async v => report = await v.CheckAsync(cache.Current, ct));
        LastReport = report;
        // UseAsync throws when the check fails, so report is set here.
        LastCheckedUtc = report!.CheckedUtc;
        ActivityLog.Write($"Vault '{VaultName}' checked: {report.Orphans.Count} unreferenced, {report.Missing.Count} missing, {report.Matching} fine.");
        return report;
    }

    public async Task DeleteItemsAsync(IEnumerable<VaultItemInfo> items, CancellationToken ct = default)
    {
        var list = items.ToList();
        await UseAsync(v => v.DeleteItemsAsync(list, ct));
        ActivityLog.Write($"Vault '{VaultName}': {list.Count} item(s) deleted.");
        // The check runs again so LastReport reflects the deletion.
        await CheckIntegrityAsync(ct);
    }

    public async Task WriteMissingItemsAsync(CancellationToken ct = default)
    {
        await UseAsync(v => v.WriteMissingAsync(cache.Current, ct));
        await CheckIntegrityAsync(ct);
    }

    public async Task RemoveFromConfigAsync(IEnumerable<VaultItemInfo> missing, CancellationToken ct = default)
    {
        Require();
        var removed = VaultConfigVault.RemoveRecords(cache.Current, missing);
        cache.Attach(cache.Current, vault);
        ActivityLog.Write($"{removed} record(s) missing from vault '{VaultName}' removed from the configuration.");
        await CheckIntegrityAsync(ct);
    }

    private VaultConfigVault Require() =>
        vault ?? throw new InvalidOperationException(IsSingleUse ? "Single use keeps no vault." : "No vault is connected.");

    private async Task UseAsync(Func<VaultConfigVault, Task> action)
    {
        var current = Require();
        await CheckIdleAsync();
        // It unlocks only when the vault is locked, a dialog is wired and a non-empty password
        // comes back. Otherwise the action runs on the locked vault and its error surfaces.
        if (current.IsLocked && AskUnlockPassword is { } ask && await ask(VaultName ?? "") is { Length: > 0 } password)
            await UnlockAsync(password);
        try
        {
            await action(current);
        }
        catch (InvalidOperationException) when (current.IsLocked)
        {
            IsLocked = true;
            UpdateStatus();
            throw;
        }
        ItemCount = current.ItemCount;
        UpdateStatus();
    }

    private async Task TickAsync()
    {
        // The timer starts this without awaiting it, so every exception must end here and not be
        // lost.
        try
        {
            await CheckIdleAsync();
        }
        catch (Exception e)
        {
            ActivityLog.Error($"Idle check of vault '{VaultName}' failed: {e.Message}");
        }
    }

    private void SetOpen(bool open)
    {
        IsOpen = open;
        UpdateStatus();
        OpenChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The checks come in order: not open, then single use, then locked, then connected.
    /// </summary>
    private void UpdateStatus() => Status =
        !IsOpen ? "Not connected."
        : vault is null ? "Single use: nothing is saved anywhere."
        : IsLocked ? $"Locked: vault '{VaultName}' was idle too long. Sync now asks for its password and saves the changes."
        : $"Connected to vault '{VaultName}' ({VaultPath}), {ItemCount} item(s).";

    private void Post(Action action)
    {
        if (ui is null) action();
        else ui.Post(_ => action(), null);
    }

    private VaultMetadataEntry Entry(VaultId id) => new(id, repository.PathOf(id), DateTimeOffset.UtcNow);

    private string FreeName()
    {
        var name = "MeldeDex";
        var known = Known.List().Select(c => c.Id?.Value).ToHashSet();
        // Tries "MeldeDex", then "MeldeDex-2", "MeldeDex-3" and so on, skipping names that have a
        // file or a known entry.
        for (int n = 2; File.Exists(repository.PathOf(new VaultId(name))) || known.Contains(name); n++)
            name = $"MeldeDex-{n}";
        return name;
    }
}
