using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Bridges;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>The Settings tab: the password manager, listen port, proxy keys, mTLS and the activity log.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>A proxy key this close to its expiry counts as near expiry.</summary>
    public static readonly TimeSpan KeyNearExpiry = TimeSpan.FromDays(14);

    /// <summary>A client certificate this close to its expiry is shown as urgent.</summary>
    public static readonly TimeSpan CertUrgentWithin = TimeSpan.FromDays(30);

    private readonly ConfigStoreCache _configStoreCache;
    private readonly VaultService _vault;
    private readonly IPlatformLauncher _launcher;
    private readonly Timer _activityTimer;
    private bool _mtlsAtStart;
    private bool _loading;

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _listenPort = "";
    [ObservableProperty] private string _proxyKeysSummary = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsMtlsConfigChanged))]
    private bool _isMtlsEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCertStatus))]
    private string _certStatus = "";
    [ObservableProperty] private bool _isCertStatusUrgent;
    [ObservableProperty] private string _certPassword = "";
    [ObservableProperty] private bool _generateCertPending;

    [ObservableProperty] private string _recentActivity = "";

    /// <param name="pickSavePath">Asks where to save a file (suggested file name in, chosen path or
    /// null out); the view fills it in with the window's save dialog when not given.</param>
    public SettingsViewModel(ConfigStoreCache configStoreCache, VaultService vault, IPlatformLauncher launcher,
        Func<string, Task<string?>>? pickSavePath = null)
    {
        _configStoreCache = configStoreCache;
        _vault = vault;
        _launcher = launcher;
        PickSavePath = pickSavePath;
        _mtlsAtStart = Store.RequireMtls;
        // A connected vault is a new start for the mTLS setting; the card follows the vault's state.
        _vault.OpenChanged += (_, _) =>
        {
            _mtlsAtStart = Store.RequireMtls;
            ResetPending();
            Reload();
        };
        _vault.PropertyChanged += (_, _) => RaiseVaultState();

        try
        {
            ActivityLog.Rotate();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = $"Could not rotate the logs: {ex.Message}";
        }
        RefreshActivity();
        _activityTimer = new Timer(_ =>
        {
            var text = ReadActivity();
            Dispatcher.UIThread.Post(() => RecentActivity = text);
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        Reload();
    }

    /// <summary>Asks where to save a file: suggested name in, chosen path (null = cancelled) out.</summary>
    public Func<string, Task<string?>>? PickSavePath { get; set; }

    private ConfigStore Store => _configStoreCache.Current;

    /// <summary>Re-reads the configuration (the tab was shown or a vault connected).</summary>
    public void Reload()
    {
        _loading = true;
        try
        {
            ListenPort = Store.ListenPort.ToString(CultureInfo.InvariantCulture);
            IsMtlsEnabled = Store.RequireMtls;
            OnPropertyChanged(nameof(IsMtlsConfigChanged));
            OnPropertyChanged(nameof(IsMtlsAvailable));
            ProxyKeysSummary = DescribeProxyKeys(Store, DateTimeOffset.UtcNow);
            UpdateCertStatus();
            RaiseVaultState();
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task<bool> SaveAsync(string message)
    {
        try
        {
            await _configStoreCache.SaveAsync();
            ActivityLog.Write(message);
            StatusMessage = message;
            RefreshActivity();
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Not saved: {ex.Message}";
            ActivityLog.Error($"Settings: not saved ({message}): {ex.Message}");
            return false;
        }
    }

    // ---- Listen port ----

    [RelayCommand]
    private async Task SavePortAsync()
    {
        if (!int.TryParse(ListenPort.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            StatusMessage = $"'{ListenPort}' is not a port: enter a whole number from 1 to 65535.";
            return;
        }
        if (port == Store.ListenPort)
        {
            StatusMessage = $"The listen port is already {port}.";
            return;
        }
        Store.ListenPort = port;
        await SaveAsync($"Listen port set to {port}. Restart MeldeDex to listen on it.");
    }

    // ---- Proxy keys ----

    /// <summary>"5 proxy keys (3 routes, 1 funnel, 1 bridge): 1 expired, 2 expire within 14 days."</summary>
    public static string DescribeProxyKeys(ConfigStore store, DateTimeOffset now)
    {
        var keys = store.Routes.Select(r => r.ProxyKey)
            .Concat(store.McpFunnels.Select(f => f.ProxyKey))
            .Concat(store.ApiBridges.Select(b => b.ProxyKey))
            .Where(k => k is not null)
            .ToList();
        if (keys.Count == 0)
            return "No proxy keys yet: each route, MCP funnel and API bridge gets its own when it is created.";

        var expired = keys.Count(k => k.IsExpiredAt(now));
        var near = keys.Count(k => !k.IsExpiredAt(now) && k.ExpiresUtc is { } at && at - now <= KeyNearExpiry);
        return $"{ManifestCheck.Count(keys.Count, "proxy key")} ({ManifestCheck.Count(store.Routes.Count, "route")}, {ManifestCheck.Count(store.McpFunnels.Count, "funnel")}, {ManifestCheck.Count(store.ApiBridges.Count, "bridge")}): "
            + $"{expired} expired, {near} expire within {KeyNearExpiry.TotalDays:0} days.";
    }

    // ---- mTLS ----

    /// <summary>The card shows while there is a configuration to keep the certificate in.</summary>
    public bool IsMtlsAvailable => _vault.IsOpen;

    /// <summary>"Require mTLS" differs from what the program started with: a restart is needed.</summary>
    public bool IsMtlsConfigChanged => IsMtlsEnabled != _mtlsAtStart;

    public bool HasCertStatus => CertStatus.Length > 0;

    partial void OnIsMtlsEnabledChanged(bool value)
    {
        if (_loading || Store.RequireMtls == value)
            return;
        Store.RequireMtls = value;
        UpdateCertStatus();
        _ = SaveAsync(value
            ? "mTLS required for all routes and funnels (after a restart)."
            : "mTLS no longer required (after a restart).");
    }

    /// <summary>First press: the warning and password; second press (Confirm Generate): a new CA and client certificate.</summary>
    [RelayCommand]
    private async Task GenerateCertAsync()
    {
        if (!GenerateCertPending)
        {
            CertPassword = "";
            GenerateCertPending = true;
            return;
        }
        if (string.IsNullOrEmpty(CertPassword))
        {
            StatusMessage = "Choose a password for the certificate first: every client loading it will need it.";
            return;
        }
        var password = CertPassword;
        try
        {
            Store.ClientCertificate = await Task.Run(() => ClientCertificates.Generate(password));
        }
        catch (Exception ex)
        {
            StatusMessage = $"No certificate made: {ex.Message}";
            ActivityLog.Error($"Settings: certificate generation failed: {ex.Message}");
            return;
        }
        CertPassword = "";
        GenerateCertPending = false;
        UpdateCertStatus();
        await SaveAsync($"New client certificate generated (valid until {Store.ClientCertificate.ExpiresUtc.ToLocalTime():yyyy-MM-dd}). Export it and reinstall it on your clients.");
    }

    [RelayCommand]
    private void CancelGenerateCert()
    {
        CertPassword = "";
        GenerateCertPending = false;
    }

    /// <summary>Writes the client .pfx where the save dialog says, and the CA's meldedex.cer / meldedex.pem beside it.</summary>
    [RelayCommand]
    private async Task ExportClientCertAsync()
    {
        if (Store.ClientCertificate is not { } cert)
        {
            StatusMessage = "There is no client certificate yet: generate one first.";
            return;
        }
        if (PickSavePath is null)
        {
            StatusMessage = "No save dialog is available.";
            return;
        }
        try
        {
            if (await PickSavePath("meldedex-client.pfx") is not { Length: > 0 } path)
            {
                StatusMessage = "Export cancelled.";
                return;
            }
            var written = ClientCertificates.Export(cert, path);
            StatusMessage = $"Exported {string.Join(", ", written)}.";
            ActivityLog.Write($"Client certificate exported to {Path.GetDirectoryName(path)}.");
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            ActivityLog.Error($"Settings: certificate export failed: {ex.Message}");
        }
    }

    private void UpdateCertStatus()
    {
        if (Store.ClientCertificate is not { } cert)
        {
            CertStatus = "No client certificate yet: generate one to use mTLS.";
            IsCertStatusUrgent = Store.RequireMtls;
            return;
        }
        var left = cert.ExpiresUtc - DateTimeOffset.UtcNow;
        var until = cert.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        IsCertStatusUrgent = left <= CertUrgentWithin;
        CertStatus = left <= TimeSpan.Zero
            ? $"The client certificate expired on {until}: generate a new one and reinstall it on your clients."
            : IsCertStatusUrgent
                ? $"The client certificate expires on {until} ({Math.Ceiling(left.TotalDays):0} days left): generate a new one soon."
                : $"Client certificate valid until {until} ({Math.Floor(left.TotalDays):0} days left), thumbprint {cert.Thumbprint}.";
    }

    // ---- Recent activity ----

    private static string ReadActivity()
    {
        try
        {
            var lines = ActivityLog.ReadLastLines(20);
            return lines.Count == 0 ? "(nothing logged yet)" : string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Could not read the activity log: {ex.Message}";
        }
    }

    /// <summary>Reads the last 20 lines of the activity log now (the timer does it every 2 s).</summary>
    public void RefreshActivity() => RecentActivity = ReadActivity();

    [RelayCommand]
    private Task OpenActivityLogAsync() => OpenAsync(ActivityLog.CurrentLogPath, "activity log");

    [RelayCommand]
    private Task OpenErrorLogAsync() => OpenAsync(ActivityLog.ErrorLogPath, "error log");

    [RelayCommand]
    private Task OpenLogFolderAsync()
    {
        Directory.CreateDirectory(ActivityLog.LogFolder);
        return OpenAsync(ActivityLog.LogFolder, "log folder");
    }

    private async Task OpenAsync(string path, string what)
    {
        try
        {
            await _launcher.OpenPathAsync(path);
            StatusMessage = $"Opened the {what}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open the {what}: {ex.Message}";
            ActivityLog.Error($"Settings: could not open {path}: {ex.Message}");
        }
    }

    [RelayCommand]
    private void PruneLogs()
    {
        try
        {
            var removed = ActivityLog.Prune();
            StatusMessage = removed == 0
                ? "Nothing to prune: there are no old logs."
                : $"Removed {ManifestCheck.Count(removed, "old log file")}; the current activity log stays.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = $"Could not prune the logs: {ex.Message}";
        }
        RefreshActivity();
    }

    // ---- Password manager (the vault in use) ----

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasVaultMessage))]
    private string _vaultMessage = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanManageVault))]
    private bool _isVaultLoading;
    [ObservableProperty] private bool _reinitialisePending;
    [ObservableProperty] private bool _disconnectPending;
    [ObservableProperty] private bool _signOutPending;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanManageVault))]
    private bool _isIntegrityCheckRunning;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasIntegritySummary))]
    private string _integritySummary = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasOrphanItems))]
    private IReadOnlyList<VaultItemInfo> _orphanItems = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasOtherItems))]
    private IReadOnlyList<VaultItemInfo> _otherItems = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMissingItems))]
    private IReadOnlyList<VaultItemInfo> _missingItems = [];

    public string VaultStatus => _vault.Status;

    public bool IsSingleUse => _vault.IsSingleUse;

    /// <summary>The vault actions row shows while a configuration is in use (Disconnect works in single use too).</summary>
    public bool IsVaultConnected => _vault.IsOpen;

    /// <summary>Sync, rewrite, re-read and check: only with a vault, and not while it is being read.</summary>
    public bool CanManageVault => _vault.IsConnected && !IsVaultLoading && !IsIntegrityCheckRunning;

    /// <summary>This program has no Proton Pass backend.</summary>
    public bool CanSignOutOfProton => false;

    public bool HasVaultMessage => VaultMessage.Length > 0;
    public bool HasIntegritySummary => IntegritySummary.Length > 0;
    public bool HasOrphanItems => OrphanItems.Count > 0;
    public bool HasOtherItems => OtherItems.Count > 0;
    public bool HasMissingItems => MissingItems.Count > 0;

    private int RecordCount =>
        Store.Credentials.Count + Store.Upstreams.Count + Store.Routes.Count + Store.McpSources.Count + Store.McpFunnels.Count
        + Store.ApiBridges.Count + Store.FilterProfiles.Count + Store.EmbeddingProviders.Count + Store.EntityModels.Count + Store.DecisionModels.Count;

    public string VaultItemsDetail =>
        _vault.IsConnected ? $"{ManifestCheck.Count(_vault.ItemCount, "item")} in the vault; {ManifestCheck.Count(RecordCount, "record")} in the configuration."
        : _vault.IsSingleUse ? $"{ManifestCheck.Count(RecordCount, "record")} held in memory only."
        : "";

    public string VaultCheckedAt =>
        !_vault.IsConnected ? ""
        : _vault.LastCheckedUtc is { } at ? $"Last integrity check: {at.ToLocalTime():yyyy-MM-dd HH:mm:ss}."
        : "Not checked since connecting.";

    /// <summary>What stops answering when the configuration is dropped.</summary>
    public string DisconnectWarning =>
        $"In use now: {ManifestCheck.Count(Store.Routes.Count, "route")}, {ManifestCheck.Count(Store.McpFunnels.Count, "MCP funnel")}, {ManifestCheck.Count(Store.ApiBridges.Count, "API bridge")} and {ManifestCheck.Count(Store.Credentials.Count, "credential")}."
        + (_vault.IsSingleUse ? " All of it goes." : "");

    public string UnattendedNote =>
        $"MeldeDex keeps the vault's key only while it is used: after {_vault.IdleTimeout.TotalMinutes:0.#} minutes without a save, sync or check, "
        + "the key is forgotten and the vault is locked. The configuration stays in memory, but nothing can be written to the vault until you connect to it again with its password; "
        + "changes made meanwhile are written by the next Sync now. On a machine left running unattended, nobody can read or change the vault without the password.";

    private void RaiseVaultState()
    {
        foreach (var name in new[]
                 {
                     nameof(VaultStatus), nameof(IsSingleUse), nameof(IsVaultConnected), nameof(CanManageVault), nameof(VaultItemsDetail),
                     nameof(VaultCheckedAt), nameof(DisconnectWarning), nameof(UnattendedNote), nameof(IsMtlsAvailable),
                 })
            OnPropertyChanged(name);
        ShowReport(_vault.LastReport);
    }

    private void ShowReport(VaultIntegrityReport? report)
    {
        OrphanItems = report?.Orphans ?? [];
        MissingItems = report?.Missing ?? [];
        OtherItems = report?.Others ?? [];
        IntegritySummary = report is null ? ""
            : report.IsClean ? $"Clean: every one of MeldeDex's {ManifestCheck.Count(report.Matching, "item")} belongs to the configuration, and no record is missing its item."
            : $"{ManifestCheck.Count(report.Orphans.Count, "item")} nothing refers to, {ManifestCheck.Count(report.Missing.Count, "record")} whose item is missing, {report.Matching} in order.";
    }

    private void ResetPending()
    {
        VaultMessage = StatusMessage = "";
        ReinitialisePending = DisconnectPending = SignOutPending = GenerateCertPending = false;
        CertPassword = "";
    }

    /// <summary>Runs a vault action; its outcome (or why it failed) is the card's message.</summary>
    private async Task<bool> RunVaultAsync(Func<Task> action, string done)
    {
        try
        {
            await action();
            VaultMessage = done;
            return true;
        }
        catch (Exception ex)
        {
            VaultMessage = ex.Message;
            ActivityLog.Error($"Settings: {done.TrimEnd('.')} failed: {ex.Message}");
            return false;
        }
        finally
        {
            RaiseVaultState();
            RefreshActivity();
        }
    }

    [RelayCommand]
    private Task SyncNowAsync() => RunVaultAsync(() => _vault.SyncAsync(), "Synced: the vault holds the configuration in memory.");

    [RelayCommand]
    private Task RewriteVaultAsync() => RunVaultAsync(() => _vault.RewriteAllAsync(), "Every item was rewritten to the vault.");

    /// <summary>First press asks; the confirm button (same command) re-reads everything from the vault.</summary>
    [RelayCommand]
    private async Task ReinitialiseVaultAsync()
    {
        if (!ReinitialisePending)
        {
            ReinitialisePending = true;
            return;
        }
        ReinitialisePending = false;
        IsVaultLoading = true;
        try
        {
            await RunVaultAsync(() => _vault.ReinitialiseAsync(), "The configuration was loaded again from the vault.");
        }
        finally
        {
            IsVaultLoading = false;
        }
        Reload();
    }

    [RelayCommand]
    private void CancelReinitialise() => ReinitialisePending = false;

    /// <summary>First press asks; the confirm button drops the configuration and goes back to the Setup screen.</summary>
    [RelayCommand]
    private async Task DisconnectAsync()
    {
        if (!DisconnectPending)
        {
            DisconnectPending = true;
            return;
        }
        DisconnectPending = false;
        await RunVaultAsync(() => _vault.DisconnectAsync(), "Disconnected: nothing is held in memory.");
    }

    [RelayCommand]
    private void CancelDisconnect() => DisconnectPending = false;

    /// <summary>There is no Proton Pass session here: signing out does what its warning says for the vault in use.</summary>
    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (!SignOutPending)
        {
            SignOutPending = true;
            return;
        }
        SignOutPending = false;
        await RunVaultAsync(() => _vault.DisconnectAsync(), "Signed out: the session forgot its keys and nothing is held in memory.");
    }

    [RelayCommand]
    private void CancelSignOut() => SignOutPending = false;

    [RelayCommand]
    private async Task CheckVaultAsync()
    {
        IsIntegrityCheckRunning = true;
        try
        {
            await RunVaultAsync(() => _vault.CheckIntegrityAsync(), "Integrity check done.");
        }
        finally
        {
            IsIntegrityCheckRunning = false;
        }
    }

    /// <summary>Deletes one item nothing refers to.</summary>
    [RelayCommand]
    private Task DeleteAsync(VaultItemInfo? item) => item is null ? Task.CompletedTask
        : RunVaultAsync(() => _vault.DeleteItemsAsync([item]), $"Deleted '{item.Name}' from the vault.");

    [RelayCommand]
    private Task DeleteOrphansAsync()
    {
        var orphans = OrphanItems.ToList();
        return RunVaultAsync(() => _vault.DeleteItemsAsync(orphans), $"Deleted {ManifestCheck.Count(orphans.Count, "unreferenced item")} from the vault.");
    }

    /// <summary>Deletes one of the other items of the vault (never in bulk).</summary>
    [RelayCommand]
    private Task DeleteEntryAsync(VaultItemInfo? item) => item is null ? Task.CompletedTask
        : RunVaultAsync(() => _vault.DeleteItemsAsync([item]), $"Deleted '{item.Name}' ({item.Kind}) from the vault.");

    [RelayCommand]
    private Task WriteMissingItemsAsync()
    {
        var count = MissingItems.Count;
        return RunVaultAsync(() => _vault.WriteMissingItemsAsync(), $"Wrote {ManifestCheck.Count(count, "missing item")} to the vault.");
    }

    /// <summary>Takes a record whose vault item is missing out of the configuration.</summary>
    [RelayCommand]
    private async Task RemoveFromConfigAsync(VaultItemInfo? item)
    {
        if (item is null)
            return;
        if (await RunVaultAsync(() => _vault.RemoveFromConfigAsync([item]), $"Removed '{item.Name}' ({item.Kind}) from the configuration."))
            Reload();
    }
}
