/*
 * Checks RavenSession against FakeVaultRepository. The tests cover unlocking into the in-use list,
 * idle purging driven by an injected clock, locking only the named vault, creation that caches the
 * new vault, duplicate creation failing with IOException, key reads returning copies, and
 * TouchAsync's result. Most tests first store vaults through CreateCorrectVaults and then drive
 * the session only through its public methods. One test also runs VaultConfigVault over the same
 * repository to check that a write already in progress when the vault is locked is kept.
 */
using System.Security.Cryptography;
using MeldeDex.Core.Models;
using MeldeDex.Core.Session;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;
using Xunit;

namespace MeldeDex.Tests.Session;

public sealed class RavenSessionTests
{
    [Fact]
    public async Task UnlockAsync_LoadsVaultIntoCache()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        // Two ids let the test see the cache grow from one entry to two rather than one entry
        // replacing the other.
        var corIds = new[] { new VaultId("vault-1"), new VaultId("vault-2") };
        await CreateCorrectVaults(repo, corIds, "pass");
        var timeout = TimeSpan.FromMinutes(15);

        var session = new RavenSession(repo);
        // A new session holds nothing, so this list starts empty.
        var sut = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        Assert.DoesNotContain(sut, v => corIds.Contains(v.VaultId));

        // Act
        await session.UnlockVaultAsync(corIds[0], "pass", timeout, TestContext.Current.CancellationToken);
        var first = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        await session.UnlockVaultAsync(corIds[1], "pass", timeout, TestContext.Current.CancellationToken);
        var second = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);

        // Assert
        Assert.Single(first);
        // Ids are compared by Value, the same string the session uses as its cache key.
        Assert.Contains(first, v => corIds[0].Value == v.VaultId.Value);
        Assert.Equal(2,second.Count);
        Assert.Contains(second, v => corIds[0].Value == v.VaultId.Value);
        Assert.Contains(second, v => corIds[1].Value == v.VaultId.Value);
    }
    
    [Fact]
    public async Task InvalidateIfIdleAsync_PurgesCacheAtTimeout()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var corIds = new[] { new VaultId("vault-1"), new VaultId("vault-2") };
        await CreateCorrectVaults(repo, corIds, "pass");
        var timeout = TimeSpan.FromMilliseconds(100);
        
        // clock is a captured local that the lambda reads on every call, so the later clock +=
        // timeout moves the session's time forward without waiting.
        var clock = DateTime.UtcNow;
        var session = new RavenSession(repo, () => clock);
        var original = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        Assert.DoesNotContain(original, v => corIds.Any(t => t == v.VaultId));
        
        await session.UnlockVaultAsync(corIds[0], "pass", timeout, TestContext.Current.CancellationToken);
        await session.UnlockVaultAsync(corIds[1], "pass", timeout, TestContext.Current.CancellationToken);
        
        // Unlock and touch all read the same unchanged clock, so both entries carry a last
        // activity equal to clock.
        var touched = await session.TouchAsync(TestContext.Current.CancellationToken);

        var original2 = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        Assert.Contains(original2, v => corIds[0] == v.VaultId);
        Assert.Contains(original2, v => corIds[1] == v.VaultId);
        
        Assert.True(touched);
        
        var key1 = await session.GetVaultKeyAsync(corIds[0], TestContext.Current.CancellationToken);
        var key2 = await session.GetVaultKeyAsync(corIds[1], TestContext.Current.CancellationToken);
        
        var re1 = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        byte[]? ActiveKey1 = re1.FirstOrDefault(v => corIds[0] == v.VaultId)?.activeKey;
        byte[]? ActiveKey2 = re1.FirstOrDefault(v => corIds[1] == v.VaultId)?.activeKey;
        Assert.NotNull(ActiveKey1);
        Assert.NotNull(ActiveKey2);
        // GetVaultKeyAsync and the in-use list copy the same cached ActiveVaultKey, so the
        // contents match even though the arrays differ.
        Assert.Equal(key1, ActiveKey1);
        Assert.Equal(key2, ActiveKey2);
        
        // Elapsed time is zero, below the 100 ms timeout, so nothing is purged and the call
        // returns false.
        var purged = await session.InvalidateIfIdleAsync(TestContext.Current.CancellationToken);
        
        var re2 = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        
        Assert.Contains(re2, v => corIds[0] == v.VaultId);
        Assert.Contains(re2, v => corIds[1] == v.VaultId);
        
        Assert.False(purged);
        
        // Elapsed time now equals the timeout exactly, and the purge check uses >=, so this
        // boundary already expires both vaults.
        clock += timeout;
        
        // Both vaults expire on the same check because the last touch stamped them together.
        purged = await session.InvalidateIfIdleAsync(TestContext.Current.CancellationToken);

        var re3 = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        
        Assert.DoesNotContain(re3, v => corIds[0] == v.VaultId);
        Assert.DoesNotContain(re3, v => corIds[1] == v.VaultId);
        
        Assert.True(purged);
    }

    [Fact]
    public async Task LockVaultAsync_RemovesSpecificVaultFromCache()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId1 = new VaultId("vault-1");
        var vaultId2 = new VaultId("vault-2");
        await CreateCorrectVaults(repo, [vaultId1, vaultId2], "pass");
        var timeout = TimeSpan.FromMinutes(15);
        
        var session = new RavenSession(repo);
        await session.UnlockVaultAsync(vaultId1, "pass", timeout, TestContext.Current.CancellationToken);
        await session.UnlockVaultAsync(vaultId2, "pass", timeout, TestContext.Current.CancellationToken);
        
        var before = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        Assert.Contains(before, v => vaultId1 == v.VaultId);
        Assert.Contains(before, v => vaultId2 == v.VaultId);
        
        // Act - lock only first vault
        var lockedResult = await session.LockVaultAsync(vaultId1, TestContext.Current.CancellationToken);
        
        // Assert
        var after = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        Assert.DoesNotContain(after, v => vaultId1 == v.VaultId);
        Assert.Contains(after, v => vaultId2 == v.VaultId);
        
        // Locking one id returns exactly that id, while the other vault stays cached.
        var result = lockedResult.Single();
        Assert.Equal(vaultId1, result);
    }

    [Fact]
    public async Task LockVaultAsync_NonExistentVault_ReturnsEmptyAndNoChange()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("vault-1");
        await CreateCorrectVaults(repo, [vaultId], "pass");
        var timeout = TimeSpan.FromMinutes(15);
        
        var session = new RavenSession(repo);
        await session.UnlockVaultAsync(vaultId, "pass", timeout, TestContext.Current.CancellationToken);
        
        // Act - lock non-existent vault
        var locked = await session.LockVaultAsync(new VaultId("doesnt exist"), TestContext.Current.CancellationToken);
        
        // Assert
        Assert.Empty(locked);
        // The unknown id leaves vault-1 cached, so the session still counts as unlocked.
        Assert.True(session.IsUnlocked());
    }

    [Fact]
    public async Task CreateVaultAsync_CreatesEmptyVaultAndCaches()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("new-vault");
        var password = "new-pass";
        var timeout = TimeSpan.FromMinutes(15);
        
        var session = new RavenSession(repo);
        
        // Act
        var vaultKey = await session.CreateVaultAsync(vaultId, password, cancellationToken: TestContext.Current.CancellationToken);
        
        // Assert
        Assert.NotNull(vaultKey);
        // CreateVaultAsync caches the new vault without an unlock call; with no KDF options given,
        // it uses calibrated ones.
        Assert.True(session.IsUnlocked());
        
        // Verify vault exists in session
        var cached = await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken);
        // A single entry, because only the created vault was ever cached.
        Assert.Single(cached);
        Assert.Contains(cached, v => v.VaultId == vaultId);
    }

    [Fact]
    public async Task CreateVaultAsync_WithDuplicateId_ThrowsIOException()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("dup-vault");
        var timeout = TimeSpan.FromMinutes(15);
        
        var session = new RavenSession(repo);
        // The second create reaches the repository with the same id before any key is derived or
        // cached, and the test expects IOException from that call.
        await session.CreateVaultAsync(vaultId, "pass1", cancellationToken: TestContext.Current.CancellationToken);
        
        // Act/Assert - second creation should throw
        await Assert.ThrowsAsync<IOException>(async () => await session.CreateVaultAsync(vaultId, "pass2", cancellationToken: TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task GetVaultKeyAsync_WithLockedSession_ThrowsInvalidOperationException()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("vault-1");
        await CreateCorrectVaults(repo, [vaultId], "pass");
        var timeout = TimeSpan.FromMinutes(15);
        
        // Without an unlock the cache is empty, so the lookup in GetVaultKeyAsync fails.
        var session = new RavenSession(repo);
        
        // Act/Assert - trying to get key without unlock should fail
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await session.GetVaultKeyAsync(vaultId, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task GetVaultKeyAsync_ReturnsCopyOfKey()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("vault-1");
        await CreateCorrectVaults(repo, [vaultId], "pass");
        var timeout = TimeSpan.FromMinutes(15);
        
        var session = new RavenSession(repo);
        await session.UnlockVaultAsync(vaultId, "pass", timeout, TestContext.Current.CancellationToken);
        
        // Act
        var key1 = await session.GetVaultKeyAsync(vaultId, TestContext.Current.CancellationToken);
        var key2 = await session.GetVaultKeyAsync(vaultId, TestContext.Current.CancellationToken);
        
        // Assert - different instances but same content
        Assert.NotSame(key1, key2);
        Assert.Equal(key1, key2);
        
        for (int i = 0; i < key1.Length; i++)
        {
            Assert.Equal(key1[i], key2[i]);
        }
        
        // Modify returned key - shouldn't affect cached version
        key1[0] = 255;
        // Writing 255 into the first copy must not reach the cache, so a fresh read still matches
        // the untouched second copy.
        var key3 = await session.GetVaultKeyAsync(vaultId, TestContext.Current.CancellationToken);
        Assert.Equal(key2[0], key3[0]);

        // The key is the header's own KDF settings over the password, and stays so: the in-use
        // list hands out copies, and a touch leaves the key as it is.
        var header = (await repo.LoadAsync(vaultId, TestContext.Current.CancellationToken)).Header;
        // Derives the KEK separately, with the same PBKDF2 call that RavenSession.DeriveKey makes.
        var kek = Rfc2898DeriveBytes.Pbkdf2("pass", header.Salt, header.Kdf.Iterations, HashAlgorithmName.SHA256, header.Kdf.KeyLengthBytes);
        // Assert.Single also confirms that only vault-1 is cached, and clearing the returned
        // activeKey zeroes only a copy.
        Array.Clear(Assert.Single(await session.GetVaultInUseListAsync(TestContext.Current.CancellationToken)).activeKey);
        await session.TouchAsync(TestContext.Current.CancellationToken);
        Assert.Equal(VaultCrypto.UnwrapDataKey(kek, header.WrappedVaultKey), await session.GetVaultKeyAsync(vaultId, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task VaultConfigVault_LockedWhileAWriteIsSealing_TheWrittenItemsStillOpen()
    {
        var repo = new FakeVaultRepository();
        // The session and the vault share one repository, which lets the test reach its Hold
        // property during the write.
        var vault = new VaultConfigVault(new RavenSession(repo), repo, new VaultId("vault-1"));
        await vault.CreateAsync("pass", TimeSpan.FromMinutes(15), new ConfigStore(), TestContext.Current.CancellationToken);

        // Hold is set before the write starts and completed only after LockAsync returns, and the
        // write task stays unawaited until then.
        repo.Hold = new TaskCompletionSource();
        var write = vault.WriteAsync(new ConfigStore { Upstreams = [new UpstreamRecord { Name = "kept" }] }, TestContext.Current.CancellationToken);
        await vault.LockAsync(TestContext.Current.CancellationToken);
        repo.Hold.SetResult();
        await write;

        // Reopening with the password must show the upstream from the write that overlapped the
        // lock.
        var store = await vault.OpenAsync("pass", TimeSpan.FromMinutes(15), TestContext.Current.CancellationToken);
        Assert.Equal("kept", Assert.Single(store.Upstreams).Name);
    }
    
    /// <summary>
    /// Stores one vault for each of at most two ids. id[0] gets a header built from the bytes of
    /// Resources/vault-1.json, and id[1] one built from vault-2.json. Both files are read even when
    /// only one id is given, and an empty array fails at id[0].
    /// </summary>
    private static async Task CreateCorrectVaults(FakeVaultRepository repo, VaultId[] id, string pass)
    {
        // Calibrate gets two option sets, the second with more iterations, memory and parallelism,
        // and its result is the base for both vaults.
        var options2 = VaultKdfCalibrator.Calibrate(
            new VaultKdfOptions(Iterations: 10, KeyLengthBytes: 16, MemoryCostKiB: 64, Parallelism: 1),
            new VaultKdfOptions(Iterations: 200, KeyLengthBytes: 16, MemoryCostKiB: 4096, Parallelism: 4));
        
        // Each with below makes a modified copy, so the two vaults end up with different salt
        // lengths.
        var options1 = options2;
        var salt1 = await File.ReadAllBytesAsync("Resources/vault-1.json", TestContext.Current.CancellationToken);
        // Example: with a 300-byte file and a base SaltLengthBytes of 16, vault-1 gets 316, while
        // a 300-byte file for vault-2 gives 300 * 2 + 16 = 616.
        options1 = options1 with { SaltLengthBytes = salt1.Length + options1.SaltLengthBytes};
        
        var salt2 = await File.ReadAllBytesAsync("Resources/vault-2.json", TestContext.Current.CancellationToken);
        options2 = options2 with { SaltLengthBytes = salt2.Length * 2 + options2.SaltLengthBytes};
        
        var envelope1 = new VaultEnvelope(
            VaultCrypto.CreateHeader(id[0], salt1, kdfOptions: options1),
            []);

        await repo.CreateAsync(envelope1, TestContext.Current.CancellationToken);

        // Ids after the second are ignored.
        if (id.Length > 1)
        {
            var envelope2 = new VaultEnvelope(
                VaultCrypto.CreateHeader(id[1], salt2, kdfOptions: options2),
                []);

            await repo.CreateAsync(envelope2, TestContext.Current.CancellationToken);
        }
    }

    [Fact]
    public async Task TouchAsync_WhenUnlocked_ReturnsTrue()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("vault-1");
        await CreateCorrectVaults(repo, [vaultId], "pass");
        var timeout = TimeSpan.FromMinutes(15);
        
        var session = new RavenSession(repo);
        // Unlocking makes the cache non-empty, so the touch has an entry to stamp.
        await session.UnlockVaultAsync(vaultId, "pass", timeout, TestContext.Current.CancellationToken);
        
        // Act
        var result = await session.TouchAsync(TestContext.Current.CancellationToken);
        
        // Assert
        Assert.True(result);
    }

    [Fact]
    public async Task TouchAsync_WhenLocked_ReturnsFalse()
    {
        // Arrange
        var repo = new FakeVaultRepository();
        var vaultId = new VaultId("vault-1");
        await CreateCorrectVaults(repo, [vaultId], "pass");
        var timeout = TimeSpan.FromMinutes(15);
        
        // Nothing is unlocked, so TouchCore finds an empty cache and returns false without
        // stamping anything.
        var session = new RavenSession(repo);
        
        // Act
        var result = await session.TouchAsync(TestContext.Current.CancellationToken);
        
        
        // Assert
        Assert.False(result);
    }
}
