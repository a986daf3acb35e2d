/*
 * Exercises the Settings tab's view model through SettingsKit, which wires a file vault, the
 * config cache and a recording launcher onto a fresh temp data folder for each test. Each test
 * drives commands the way a button would, by awaiting ExecuteAsync or calling Execute, and then
 * reads StatusMessage, VaultMessage or the cached store to see the outcome. Tests that need a real
 * vault first create and connect one with WithVaultAsync, while tests that only need an open store
 * use InSingleUse. Because the kit repoints the static ActivityLog.DataFolder, the class joins the
 * non-parallel ActivityLog collection.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;
using Xunit;

namespace MeldeDex.Tests.Settings;

/// <summary>
/// Without this collection two tests could repoint ActivityLog.DataFolder under each other and read
/// each other's log lines.
/// </summary>
[Collection("ActivityLog")]
public sealed class SettingsViewModelTests
{
    [Fact]
    public async Task ListenPort_OutOfRangeOrText_IsRefused_AValidOne_IsSavedWithRestartNote()
    {
        var kit = await new SettingsKit().WithVaultAsync();
        var settings = kit.Settings;
        // Built on the same cache as the Settings view model, so a saved port has to show up in
        // its endpoint help after Reload.
        var routes = new MeldeDex.UI.ViewModels.RoutesViewModel(kit.Cache);
        // Collects the property names the routes view raises, so the test can prove EndpointHelp
        // was announced and not only changed.
        var raised = new List<string?>();
        routes.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Zero and 65536 sit just outside 1 to 65535, -1 is negative and "port" does not parse;
        // each must name the valid range and leave the cached port at 5559.
        foreach (var bad in new[] { "0", "65536", "-1", "port" })
        {
            settings.ListenPort = bad;
            await settings.SavePortCommand.ExecuteAsync(null);
            Assert.Contains("1 to 65535", settings.StatusMessage);
            Assert.Equal(5559, kit.Cache.Current.ListenPort);
        }

        // A valid port is written to the cache at once, and the status asks for a restart.
        settings.ListenPort = "6000";
        await settings.SavePortCommand.ExecuteAsync(null);
        Assert.Equal(6000, kit.Cache.Current.ListenPort);
        Assert.Contains("Restart", settings.StatusMessage);
        // Reinitialising reloads the store from the saved vault, so the port surviving it shows
        // the save reached the vault and not only the cache.
        await kit.Vault.ReinitialiseAsync();
        Assert.Equal(6000, kit.Cache.Current.ListenPort);
        routes.Reload();
        Assert.Contains(nameof(routes.EndpointHelp), raised);
        // The trailing < makes the match end right after the port, so a longer port such as 60000
        // would not satisfy it.
        Assert.Contains("127.0.0.1:6000<", routes.EndpointHelp);
    }

    [Fact]
    public void ProxyKeys_Summary_CountsExpiredAndNearExpiry()
    {
        var kit = new SettingsKit().InSingleUse();
        var now = DateTimeOffset.UtcNow;
        var store = kit.Cache.Current;
        // The keys are spread over two routes, one funnel and one bridge: a expired a day ago, b
        // expires in 3 days, c has no expiry and d expires in 90 days.
        store.Routes.Add(new RouteMapping { ProxyKey = new ProxyKeyRecord { Key = "a", CreatedUtc = now.AddDays(-40), ExpiresUtc = now.AddDays(-1) } });
        store.Routes.Add(new RouteMapping { ProxyKey = new ProxyKeyRecord { Key = "b", CreatedUtc = now, ExpiresUtc = now.AddDays(3) } });
        store.McpFunnels.Add(new McpFunnelRecord { ProxyKey = new ProxyKeyRecord { Key = "c", CreatedUtc = now, ExpiresUtc = null } });
        store.ApiBridges.Add(new ApiBridgeRecord { ProxyKey = new ProxyKeyRecord { Key = "d", CreatedUtc = now, ExpiresUtc = now.AddDays(90) } });

        // Reload recomputes the summary from the cache after the records were added.
        kit.Settings.Reload();

        // Of the four keys only a counts as expired and only b falls inside 14 days; c with no
        // expiry and d at 90 days count in neither.
        Assert.Equal("4 proxy keys (2 routes, 1 funnel, 1 bridge): 1 expired, 1 expire within 14 days.", kit.Settings.ProxyKeysSummary);
    }

    [Fact]
    public async Task Mtls_RequireIsSavedWithRestartNote_GenerateAsksPassword_ExportWritesThreeFiles()
    {
        var kit = await new SettingsKit().WithVaultAsync();
        var settings = kit.Settings;

        // Setting IsMtlsEnabled writes RequireMtls to the cache straight away; turning it back off
        // clears IsMtlsConfigChanged, so the flag tracks a difference from the starting value
        // rather than any edit.
        settings.IsMtlsEnabled = true;
        Assert.True(kit.Cache.Current.RequireMtls);
        Assert.True(settings.IsMtlsConfigChanged);
        settings.IsMtlsEnabled = false;
        Assert.False(settings.IsMtlsConfigChanged);

        // Exporting before any certificate exists is refused with a hint to generate one.
        await settings.ExportClientCertCommand.ExecuteAsync(null);
        Assert.Contains("generate one first", settings.StatusMessage);

        // Generating takes two steps: the first call only sets GenerateCertPending, and the
        // confirming call still refuses while CertPassword is empty, leaving the store without a
        // certificate.
        await settings.GenerateCertCommand.ExecuteAsync(null);
        Assert.True(settings.GenerateCertPending);
        await settings.GenerateCertCommand.ExecuteAsync(null);
        Assert.Contains("password", settings.StatusMessage);
        Assert.Null(kit.Cache.Current.ClientCertificate);

        // With a password set, the confirming call creates the certificate, clears the pending
        // state and reports a validity date that is not yet urgent.
        settings.CertPassword = "s3cret";
        await settings.GenerateCertCommand.ExecuteAsync(null);
        Assert.False(settings.GenerateCertPending);
        Assert.NotNull(kit.Cache.Current.ClientCertificate);
        Assert.Contains("valid until", settings.CertStatus);
        Assert.False(settings.IsCertStatusUrgent);

        var folder = Directory.CreateTempSubdirectory("meldedex-cert-").FullName;
        // The save picker in the kit returns SavePath, so the export goes to cert.pfx in a fresh
        // folder, and the CA files are looked for beside it.
        kit.SavePath = Path.Combine(folder, "cert.pfx");
        await settings.ExportClientCertCommand.ExecuteAsync(null);

        // The PFX has to open with the certificate password and carry the private key.
        using var client = X509CertificateLoader.LoadPkcs12FromFile(kit.SavePath, "s3cret");
        Assert.True(client.HasPrivateKey);
        // The .cer and .pem files must hold the same CA certificate, compared by thumbprint.
        using var ca = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(folder, "meldedex.cer"));
        using var caPem = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(folder, "meldedex.pem")));
        Assert.Equal(ca.Thumbprint, caPem.Thumbprint);
        // Trusting only the exported CA, with revocation checks off, the client certificate must
        // build a chain to it.
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(client));
        // A wrong password must fail to open the PFX.
        Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12FromFile(kit.SavePath, "wrong"));
    }

    [Fact]
    public void Mtls_CertificateCloseToExpiry_IsUrgent()
    {
        var kit = new SettingsKit().InSingleUse();
        // A real certificate is generated and then its expiry is moved to five days out to reach
        // the near-expiry case.
        kit.Cache.Current.ClientCertificate = ClientCertificates.Generate("pw");
        kit.Cache.Current.ClientCertificate.ExpiresUtc = DateTimeOffset.UtcNow.AddDays(5);
        kit.Settings.Reload();
        // Five days left is flagged urgent and spelled out in CertStatus.
        Assert.True(kit.Settings.IsCertStatusUrgent);
        Assert.Contains("5 days left", kit.Settings.CertStatus);
        // Generate refuses an empty password with ArgumentException.
        Assert.Throws<ArgumentException>(() => ClientCertificates.Generate(""));
    }

    [Fact]
    public async Task RecentActivity_ShowsLast20Lines_OpenFailuresAreShown_PruneKeepsCurrent()
    {
        var kit = new SettingsKit().InSingleUse();
        var settings = kit.Settings;
        // 25 lines are written so the log holds more than the 20 the view shows; the last shown
        // line must be the newest.
        for (var i = 1; i <= 25; i++)
            ActivityLog.Write($"line {i}");
        settings.RefreshActivity();
        var lines = settings.RecentActivity.Split(Environment.NewLine);
        Assert.Equal(20, lines.Length);
        Assert.EndsWith("line 25", lines[^1]);

        // No error has been logged yet, so the error log file is absent and RecordingLauncher
        // throws; the view model has to turn that into a status message.
        await settings.OpenErrorLogCommand.ExecuteAsync(null);
        Assert.StartsWith("Could not open the error log", settings.StatusMessage);
        await settings.OpenActivityLogCommand.ExecuteAsync(null);
        await settings.OpenLogFolderCommand.ExecuteAsync(null);
        // Only the two successful opens are recorded, in order: the current activity log, then the
        // log folder.
        Assert.Equal([ActivityLog.CurrentLogPath, ActivityLog.LogFolder], kit.Launcher.Opened);

        // After an error entry and an extra file named like a rotated log, pruning must leave only
        // the current log in the folder and report two removed files.
        ActivityLog.Error("boom");
        File.WriteAllText(Path.Combine(ActivityLog.LogFolder, "activity-20261101-000000.log"), "old");
        settings.PruneLogsCommand.Execute(null);
        Assert.Equal([ActivityLog.CurrentLogPath], Directory.GetFiles(ActivityLog.LogFolder));
        Assert.Contains("2 old log files", settings.StatusMessage);
    }

    [Fact]
    public void ActivityLog_RotatesAfterTwoDays_AndDropsFilesOlderThanTenDays()
    {
        // The kit is built only to point ActivityLog at a fresh temp folder.
        _ = new SettingsKit();
        Directory.CreateDirectory(ActivityLog.LogFolder);
        var started = DateTime.Now.AddDays(-3);
        // The current log's first line carries a timestamp three days back, older than the two-day
        // rotation limit.
        File.WriteAllText(ActivityLog.CurrentLogPath, $"{started:yyyy-MM-dd HH:mm:ss}  old start\n");
        var ancient = Path.Combine(ActivityLog.LogFolder, "activity-20200101-000000.log");
        File.WriteAllText(ancient, "ancient");
        // The ancient file's write time is set 11 days back, past the ten-day limit.
        File.SetLastWriteTime(ancient, DateTime.Now.AddDays(-11));

        // A single write has to trigger both steps: the old current log is renamed after its first
        // timestamp and files past ten days are deleted.
        ActivityLog.Write("fresh");

        Assert.False(File.Exists(ancient));
        // The rotated name is the start time from the first line, formatted yyyyMMdd-HHmmss.
        Assert.Contains("old start", File.ReadAllText(Path.Combine(ActivityLog.LogFolder, $"activity-{started:yyyyMMdd-HHmmss}.log")));
        // The fresh line lands exactly once, in a new current log.
        Assert.Single(File.ReadAllLines(ActivityLog.CurrentLogPath), l => l.EndsWith("fresh"));
    }

    [Fact]
    public async Task PasswordManager_SyncCheckRepairAndDisconnect()
    {
        var kit = await new SettingsKit().WithVaultAsync();
        var settings = kit.Settings;
        // A connected file vault reports Connected and can be managed.
        Assert.Contains("Connected", settings.VaultStatus);
        Assert.True(settings.CanManageVault);
        Assert.False(settings.CanSignOutOfProton);

        // This route is synced into the vault and then removed from the config, so the vault holds
        // an item the config lacks.
        var route = new RouteMapping { Name = "gone" };
        kit.Cache.Current.Routes.Add(route);
        await settings.SyncNowCommand.ExecuteAsync(null);
        Assert.StartsWith("Synced", settings.VaultMessage);
        kit.Cache.Current.Routes.Remove(route);
        // kept is added after the sync, so the config holds an item the vault lacks.
        var kept = new RouteMapping { Name = "kept" };
        kit.Cache.Current.Routes.Add(kept);

        // The check sorts the difference into orphans (vault only) and missing items (config
        // only), with OtherItems left empty.
        await settings.CheckVaultCommand.ExecuteAsync(null);
        Assert.Equal("gone", Assert.Single(settings.OrphanItems).Name);
        Assert.Equal("kept", Assert.Single(settings.MissingItems).Name);
        Assert.Empty(settings.OtherItems);
        Assert.Contains("Last integrity check", settings.VaultCheckedAt);

        // Deleting orphans and writing missing items empties both lists, after which the summary
        // reads Clean.
        await settings.DeleteOrphansCommand.ExecuteAsync(null);
        await settings.WriteMissingItemsCommand.ExecuteAsync(null);
        Assert.False(settings.HasOrphanItems || settings.HasMissingItems);
        Assert.StartsWith("Clean", settings.IntegritySummary);

        // unsaved exists only in the cache; the first reinitialise call only arms it, and the
        // confirmed call reloads from the vault, dropping unsaved and keeping kept.
        kit.Cache.Current.Routes.Add(new RouteMapping { Name = "unsaved" });
        await settings.ReinitialiseVaultCommand.ExecuteAsync(null);
        Assert.True(settings.ReinitialisePending);
        await settings.ReinitialiseVaultCommand.ExecuteAsync(null);
        Assert.Equal(["kept"], kit.Cache.Current.Routes.Select(r => r.Name));
        // Reinitialising also discards the integrity result, so no summary shows and the check
        // time resets.
        Assert.False(settings.HasIntegritySummary);
        Assert.Contains("Not checked", settings.VaultCheckedAt);

        // Disconnect asks first, and cancelling leaves the vault open.
        await settings.DisconnectCommand.ExecuteAsync(null);
        settings.CancelDisconnectCommand.Execute(null);
        Assert.True(kit.Vault.IsOpen);
        // The first call arms the confirmation again and the second disconnects, which also
        // empties the cached routes.
        await settings.DisconnectCommand.ExecuteAsync(null);
        await settings.DisconnectCommand.ExecuteAsync(null);
        Assert.False(kit.Vault.IsOpen);
        Assert.Empty(kit.Cache.Current.Routes);
    }

    [Fact]
    public async Task PasswordManager_RemoveFromConfig_DropsTheRecord()
    {
        var kit = await new SettingsKit().WithVaultAsync();
        // An upstream added only to the cache shows up as missing from the vault.
        kit.Cache.Current.Upstreams.Add(new UpstreamRecord { Name = "never saved" });
        await kit.Settings.CheckVaultCommand.ExecuteAsync(null);
        // RemoveFromConfig takes the missing item as its parameter and deletes the record from the
        // config instead of writing it to the vault.
        await kit.Settings.RemoveFromConfigCommand.ExecuteAsync(Assert.Single(kit.Settings.MissingItems));
        Assert.Empty(kit.Cache.Current.Upstreams);
        Assert.False(kit.Settings.HasMissingItems);
    }

    [Fact]
    public async Task PasswordManager_IdleLock_IsShownAndSavingSaysLocked()
    {
        var kit = await new SettingsKit().WithVaultAsync();
        // Moving the kit's clock 16 minutes passes the 15-minute idle span given to VaultService.
        kit.Now = kit.Now.AddMinutes(16);
        // CheckIdleAsync returns true once the idle span has run out, and the status then starts
        // with Locked.
        Assert.True(await kit.Vault.CheckIdleAsync());
        Assert.StartsWith("Locked", kit.Settings.VaultStatus);

        // Sync while locked does not fail the command; the view model shows
        // VaultConfigVault.LockedMessage.
        await kit.Settings.SyncNowCommand.ExecuteAsync(null);
        Assert.Equal(VaultConfigVault.LockedMessage, kit.Settings.VaultMessage);
    }

    [Fact]
    public void PasswordManager_SingleUse_GreysVaultActions_KeepsDisconnect()
    {
        // A single-use store counts as connected but cannot be managed, and its disconnect warning
        // says everything is lost.
        var settings = new SettingsKit().InSingleUse().Settings;
        Assert.True(settings.IsSingleUse);
        Assert.False(settings.CanManageVault);
        Assert.True(settings.IsVaultConnected);
        Assert.Contains("All of it goes", settings.DisconnectWarning);
    }
}
