using MeldeDex.Core.Session;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;
using MeldeDex.UI.Services;
using MeldeDex.UI.ViewModels;
using Xunit;

namespace MeldeDex.Tests.Settings;

/// <summary>Settings tests touch the one activity log (ActivityLog.DataFolder): they run alone.</summary>
[CollectionDefinition("ActivityLog", DisableParallelization = true)]
public sealed class ActivityLogCollection;

/// <summary>The Settings tab as the composition root joins it, on a temp data folder.</summary>
public sealed class SettingsKit
{
    public DateTime Now = DateTime.UtcNow;
    public readonly ConfigStoreCache Cache = new();
    public readonly VaultService Vault;
    public readonly RecordingLauncher Launcher = new();
    public readonly SettingsViewModel Settings;
    public string? SavePath;

    public SettingsKit()
    {
        // ActivityLog.DataFolder is static and set anew by every kit. This is why the ActivityLog
        // collection runs its tests alone.
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-settings-").FullName;
        var repository = new FileVaultRepository(Path.Combine(ActivityLog.DataFolder, "vaults"));
        // The session reads Now at each call, so a test that moves kit.Now moves the session past
        // its 15-minute timeout.
        Vault = new VaultService(new RavenSession(repository, () => Now), repository, Cache, TimeSpan.FromMinutes(15));
        // The save prompt returns SavePath as it stands when asked, which is null until a test
        // sets it.
        Settings = new SettingsViewModel(Cache, Vault, Launcher, _ => Task.FromResult(SavePath));
    }

    public async Task<SettingsKit> WithVaultAsync()
    {
        // Creates a vault with this password and connects it, so vault actions are available.
        Vault.Connect(await Vault.CreateVaultAsync("right password"));
        return this;
    }

    public SettingsKit InSingleUse()
    {
        Vault.Connect(Vault.SingleUse());
        return this;
    }
}

/// <summary>Records what the Settings tab asks the system to open; a path that does not exist fails as it does for real.</summary>
public sealed class RecordingLauncher : IPlatformLauncher
{
    public readonly List<string> Opened = [];

    public Task OpenPathAsync(string path)
    {
        // A missing path throws before it is recorded, so a failed open never appears in Opened.
        // URLs are always recorded.
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException($"{path} does not exist.", path);
        Opened.Add(path);
        return Task.CompletedTask;
    }

    public Task OpenUrlAsync(string url)
    {
        Opened.Add(url);
        return Task.CompletedTask;
    }
}
