/*
 * Runs the program's start path through SetupRig: a FileVaultRepository in a temp data folder,
 * VaultService on a clock the test controls, and SetupViewModel whose password prompt and file
 * picker dequeue scripted answers. A test enqueues each answer before the command that asks for
 * it; a prompt that finds its queue empty throws from Dequeue. Restart builds a second rig on the
 * same folder to see what a later start finds, and PastPortCardAsync steps past the port card when
 * the default port is taken. The tests cover creating, opening, damaged files, single use, port
 * choice, the old store file, opened copies and idle locking.
 */
using System.Net;
using System.Net.Sockets;
using MeldeDex.Core.Models;
using MeldeDex.Core.Session;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;
using MeldeDex.UI.Services;
using MeldeDex.UI.ViewModels;
using Xunit;

namespace MeldeDex.Tests.Setup;

/// <summary>The program's start as the composition root joins it: one data folder, a session over
/// the file vaults, the vault service and the Setup screen, with scripted password answers.</summary>
internal sealed class SetupRig
{
    /// <summary>
    /// Password answers returned in order, one for each prompt the setup screen or vault raises.
    /// </summary>
    public readonly Queue<PasswordEntry?> Answers = new();
    /// <summary>
    /// File paths returned in order by the Open file… picker.
    /// </summary>
    public readonly Queue<string?> PickedFiles = new();
    public readonly ConfigStoreCache Cache = new();
    public readonly FileVaultRepository Repository;
    public readonly VaultService Vault;
    public readonly SetupViewModel Setup;
    /// <summary>
    /// Clock read by the session for idle timing; tests move it forward instead of waiting.
    /// </summary>
    public DateTime Now = DateTime.UtcNow;

    public SetupRig(string? dataFolder = null)
    {
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("meldedex-setup-").FullName;
        Repository = new FileVaultRepository(Path.Combine(DataFolder, "vaults"));
        // The five-minute idle span is what the idle-lock test counts against.
        Vault = new VaultService(new RavenSession(Repository, () => Now), Repository, Cache, TimeSpan.FromMinutes(5));
        Setup = new SetupViewModel(Vault, _ => Task.FromResult(Answers.Dequeue()), () => Task.FromResult(PickedFiles.Dequeue()));
    }

    public string DataFolder { get; }

    /// <summary>
    /// Single throws if no group, or more than one, has this exact title.
    /// </summary>
    public VaultChoiceGroupViewModel Group(string title) => Setup.Choices.Single(g => g.Title == title);

    public async Task NewVaultAsync(string password)
    {
        // The same text twice, so the confirmation matches.
        Answers.Enqueue(new PasswordEntry(password, password));
        await Setup.UseGroupCommand.ExecuteAsync(Group("a new vault"));
        await PastPortCardAsync();
    }

    /// <summary>Should something on this machine listen on the default port, goes on with a free one.</summary>
    public async Task PastPortCardAsync()
    {
        if (!Setup.PortInUse)
            return;
        // Binding port 0 makes the OS pick a free loopback port, which is read back and released
        // for the setup screen to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Setup.ChosenPort = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        // Submitting the port finishes the connect the port card held back.
        await Setup.UsePortCommand.ExecuteAsync(null);
    }

    /// <summary>A later start of the program on the same data folder.</summary>
    public SetupRig Restart() => new(DataFolder);
}

public sealed class SetupTests
{
    [Fact]
    public async Task NewVault_RefusesMismatch_ThenCreatesEncryptedVaultAndConnects()
    {
        var rig = new SetupRig();
        // On an empty data folder only the new-vault group is visible, and Open file… is the one
        // action.
        Assert.All(rig.Setup.Choices.Where(g => g.Title != "a new vault"), g => Assert.False(g.IsVisible));
        Assert.Equal("Open file…", Assert.Single(rig.Setup.Actions).Label);

        // A mismatch and then an empty password are each refused with a message, and neither opens
        // a vault.
        rig.Answers.Enqueue(new PasswordEntry("one", "two"));
        await rig.Setup.UseGroupCommand.ExecuteAsync(rig.Group("a new vault"));
        Assert.Contains("do not match", rig.Setup.Status);
        rig.Answers.Enqueue(new PasswordEntry("", ""));
        await rig.Setup.UseGroupCommand.ExecuteAsync(rig.Group("a new vault"));
        Assert.Contains("empty", rig.Setup.Status);
        Assert.False(rig.Vault.IsOpen);
        // The vault folder may not exist yet; either way it must hold no files.
        Assert.False(Directory.Exists(rig.Repository.Folder) && Directory.EnumerateFiles(rig.Repository.Folder).Any());

        await rig.NewVaultAsync("correct horse");
        Assert.True(rig.Vault.IsOpen);
        Assert.False(rig.Vault.IsSingleUse);
        // Saving the cache writes through to the open vault.
        rig.Cache.Current.Upstreams.Add(new UpstreamRecord { Id = Guid.NewGuid(), Name = "Upstream Alpha" });
        await rig.Cache.SaveAsync(TestContext.Current.CancellationToken);

        var file = Assert.Single(Directory.GetFiles(rig.Repository.Folder, "*.vault"));
        // The upstream name must not appear in the vault file's text, which shows the store is not
        // written as plain text.
        Assert.DoesNotContain("Upstream Alpha", await File.ReadAllTextAsync(file, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task OpenVault_ListsItOnce_RefusesWrongPassword_LoadsWithRightOne()
    {
        var first = new SetupRig();
        await first.NewVaultAsync("right");
        first.Cache.Current.Upstreams.Add(new UpstreamRecord { Id = Guid.NewGuid(), Name = "Upstream Alpha" });
        await first.Cache.SaveAsync(TestContext.Current.CancellationToken);

        // On restart the vault is listed once, under The current vault, and not again under the
        // found or recent groups.
        var rig = first.Restart();
        var current = Assert.Single(rig.Group("The current vault").Choices);
        Assert.Empty(rig.Group("Vaults found in the data folder").Choices);
        Assert.Empty(rig.Group("Recent vaults").Choices);

        // Opening asks for the password once, with no confirmation.
        rig.Answers.Enqueue(new PasswordEntry("wrong", null));
        await rig.Setup.SelectChoiceCommand.ExecuteAsync(current);
        // A wrong password leaves the vault closed and the cache empty.
        Assert.Contains("Wrong password", rig.Setup.Status);
        Assert.False(rig.Vault.IsOpen);
        Assert.Empty(rig.Cache.Current.Upstreams);

        rig.Answers.Enqueue(new PasswordEntry("right", null));
        await rig.Setup.SelectChoiceCommand.ExecuteAsync(current);
        // The right password can still stop at the port card if the default port is busy, so the
        // rig steps past it.
        await rig.PastPortCardAsync();
        Assert.True(rig.Vault.IsOpen);
        Assert.Equal("Upstream Alpha", Assert.Single(rig.Cache.Current.Upstreams).Name);
    }

    [Fact]
    public async Task OpenFile_DamagedVault_IsRefusedWithMessage()
    {
        var rig = new SetupRig();
        var path = Path.Combine(rig.DataFolder, "broken.vault");
        // The picked file is not valid JSON.
        await File.WriteAllTextAsync(path, "{ \"Header\": { not json", TestContext.Current.CancellationToken);
        rig.PickedFiles.Enqueue(path);
        rig.Answers.Enqueue(new PasswordEntry("whatever", null));

        // Actions[0] is Open file…, which takes the path from PickedFiles and the password from
        // Answers.
        await rig.Setup.SelectChoiceCommand.ExecuteAsync(rig.Setup.Actions[0]);

        Assert.Contains("damaged", rig.Setup.Status);
        Assert.False(rig.Vault.IsOpen);
    }

    [Fact]
    public async Task SingleUse_ShowsTabs_AndWritesNothing()
    {
        var rig = new SetupRig();
        await rig.Setup.StartSingleUseCommand.ExecuteAsync(null);
        await rig.PastPortCardAsync();
        Assert.True(rig.Vault.IsOpen);
        Assert.True(rig.Vault.IsSingleUse);

        // Saving the cache in single use succeeds, but syncing to a vault throws
        // InvalidOperationException.
        rig.Cache.Current.Upstreams.Add(new UpstreamRecord { Id = Guid.NewGuid(), Name = "Gone later" });
        await rig.Cache.SaveAsync(TestContext.Current.CancellationToken);
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Vault.SyncAsync(TestContext.Current.CancellationToken));

        // Nothing is written: the vault folder is never created and a later start finds no
        // choices.
        Assert.False(Directory.Exists(rig.Repository.Folder));
        Assert.Empty(rig.Restart().Setup.Choices.SelectMany(g => g.Choices));
    }

    [Fact]
    public async Task PortInUse_ShowsCard_RefusesBadPorts_StoresFreePort()
    {
        // A real loopback port is held busy for the whole test and saved as the vault's listen
        // port.
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        int busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
        var first = new SetupRig();
        await first.NewVaultAsync("pw");
        first.Cache.Current.ListenPort = busyPort;
        await first.Cache.SaveAsync(TestContext.Current.CancellationToken);

        var rig = first.Restart();
        rig.Answers.Enqueue(new PasswordEntry("pw", null));
        // Opening with the right password stops at the port card, and the vault stays closed until
        // a usable port is given.
        await rig.Setup.SelectChoiceCommand.ExecuteAsync(rig.Group("The current vault").Choices[0]);
        Assert.True(rig.Setup.PortInUse);
        Assert.False(rig.Vault.IsOpen);

        // Text, a number above 65535 and the busy port are each refused, keeping the card up.
        foreach (var bad in new[] { "abc", "70000", busyPort.ToString() })
        {
            rig.Setup.ChosenPort = bad;
            await rig.Setup.UsePortCommand.ExecuteAsync(null);
            Assert.True(rig.Setup.PortInUse);
        }

        await rig.PastPortCardAsync();
        int free = int.Parse(rig.Setup.ChosenPort);
        Assert.False(rig.Setup.PortInUse);
        Assert.True(rig.Vault.IsOpen);
        Assert.Equal(free, rig.Cache.Current.ListenPort);

        // Reopening the vault file from a fresh rig shows the chosen port was saved into the
        // vault, not only into the cache.
        var again = rig.Restart();
        var reread = await again.Vault.OpenVaultAsync(rig.Vault.VaultPath!, "pw", TestContext.Current.CancellationToken);
        Assert.Equal(free, reread.Store.ListenPort);
    }

    [Fact]
    public async Task CheckAgain_FindsNewVaults_AndEraseRemovesOldStore()
    {
        var rig = new SetupRig();
        Assert.False(rig.Setup.ShowCorruptStore);
        // A second rig on the same folder creates a vault after the first rig's screen was built,
        // and an old store file is then written.
        var other = new SetupRig(rig.DataFolder);
        await other.NewVaultAsync("pw");
        await File.WriteAllTextAsync(rig.Setup.OldStorePath, "old", TestContext.Current.CancellationToken);

        // Recheck rescans the folder: the new vault becomes the single choice and the old store
        // card shows.
        rig.Setup.RecheckCommand.Execute(null);
        Assert.True(rig.Setup.ShowCorruptStore);
        Assert.Single(rig.Setup.Choices.SelectMany(g => g.Choices));

        // Erasing deletes the old store file and hides the card.
        rig.Setup.EraseOldStoreCommand.Execute(null);
        Assert.False(File.Exists(rig.Setup.OldStorePath));
        Assert.False(rig.Setup.ShowCorruptStore);
    }

    [Fact]
    public async Task Start_ErasesOldStore_SoNoCardShows()
    {
        var rig = new SetupRig();
        await File.WriteAllTextAsync(rig.Setup.OldStorePath, "old", TestContext.Current.CancellationToken);
        // A new start erases the old store file by itself, so the card never shows.
        var again = rig.Restart();
        Assert.False(File.Exists(again.Setup.OldStorePath));
        Assert.False(again.Setup.ShowCorruptStore);
    }

    [Fact]
    public async Task OpenedCopy_SavesIntoTheCopy_NotTheOriginal()
    {
        var rig = new SetupRig();
        await rig.NewVaultAsync("pw");
        var copy = Path.Combine(rig.DataFolder, "Backup.vault");
        // The copy is made byte for byte, and the original's bytes are kept to compare later.
        File.Copy(rig.Vault.VaultPath!, copy);
        var before = await File.ReadAllBytesAsync(rig.Vault.VaultPath!, TestContext.Current.CancellationToken);

        var again = rig.Restart();
        // Connecting with the opened copy makes later saves go to the copy's path.
        again.Vault.Connect(await again.Vault.OpenVaultAsync(copy, "pw", TestContext.Current.CancellationToken));
        again.Cache.Current.Upstreams.Add(new UpstreamRecord { Id = Guid.NewGuid(), Name = "Only in the copy" });
        await again.Cache.SaveAsync(TestContext.Current.CancellationToken);

        // The original's bytes are unchanged, and the copy passes the integrity check with the new
        // upstream.
        Assert.Equal(before, await File.ReadAllBytesAsync(rig.Vault.VaultPath!, TestContext.Current.CancellationToken));
        Assert.True((await again.Vault.CheckIntegrityAsync(TestContext.Current.CancellationToken)).IsClean);
    }

    [Fact]
    public async Task IdleLock_RefusesSaving_UntilConnectedAgain()
    {
        var rig = new SetupRig();
        await rig.NewVaultAsync("pw");
        // Four minutes is under the five-minute span, so there is no lock yet.
        rig.Now += TimeSpan.FromMinutes(4);
        Assert.False(await rig.Vault.CheckIdleAsync(TestContext.Current.CancellationToken));
        await rig.Cache.SaveAsync(TestContext.Current.CancellationToken); // a use: the idle time starts again

        // Six minutes after the last save passes the span: the next save is refused with a locked
        // message and CheckIdleAsync then reports the lock.
        rig.Now += TimeSpan.FromMinutes(6);
        rig.Cache.Current.Upstreams.Add(new UpstreamRecord { Id = Guid.NewGuid(), Name = "Added while locked" });
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Cache.SaveAsync(TestContext.Current.CancellationToken));
        Assert.Contains("locked", refused.Message);
        Assert.True(await rig.Vault.CheckIdleAsync(TestContext.Current.CancellationToken));
        Assert.True(rig.Vault.IsLocked);
        Assert.Contains("Locked", rig.Vault.Status);

        // Settings' Sync now asks for the password through the Setup screen's dialog, then saves.
        rig.Answers.Enqueue(new PasswordEntry("wrong", null));
        // Sync on a locked vault asks for the password through Answers, and a wrong one throws a
        // CryptographicException.
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => rig.Vault.SyncAsync(TestContext.Current.CancellationToken));
        rig.Answers.Enqueue(new PasswordEntry("pw", null));
        // The right password unlocks and saves, after which the vault matches the config.
        await rig.Vault.SyncAsync(TestContext.Current.CancellationToken);
        Assert.False(rig.Vault.IsLocked);
        Assert.True((await rig.Vault.CheckIntegrityAsync(TestContext.Current.CancellationToken)).IsClean);
    }
}
