using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldeDex.Core.Models;
using MeldeDex.Core.Session;
using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Storage;

/// <summary>One item of a vault as the integrity check shows it.</summary>
public sealed record VaultItemInfo(string Id, string Kind, string Name, string Detail);

/// <summary>What the integrity check found: items nothing in the configuration refers to, records
/// whose item is missing from the vault, items of kinds MeldeDex does not know (never read or written
/// by it), and how many items match the configuration.</summary>
public sealed record VaultIntegrityReport(
    IReadOnlyList<VaultItemInfo> Orphans, IReadOnlyList<VaultItemInfo> Missing, IReadOnlyList<VaultItemInfo> Others, int Matching, DateTimeOffset CheckedUtc)
{
    /// <summary>
    /// Others do not count: items of unknown kinds never make a vault unclean.
    /// </summary>
    public bool IsClean => Orphans.Count == 0 && Missing.Count == 0;
}

/// <summary>The configuration kept in one vault: one sealed <see cref="VaultItem"/> per record (Kind =
/// the <see cref="ConfigStore"/> list it belongs to) and one for the settings (everything else).
/// Holds the vault's data key, taken from the session right after unlocking, until the session drops
/// it (idle timeout) or the vault is locked; then writing throws.</summary>
public sealed class VaultConfigVault(IRavenSession session, IVaultRepository repository, VaultId id) : IConfigVault
{
    public const string SettingsKind = "Settings";
    public const string SettingsId = "settings";
    public const string LockedMessage = "The vault is locked: it was idle too long. Press Sync now on the Settings tab and enter its password to save.";

    /// <summary>
    /// Every public List&lt;T&gt; property of ConfigStore whose T has a Guid Id becomes a record
    /// kind named after the property. Renaming such a property changes the Kind, so the items it
    /// already wrote show up as unknown kinds.
    /// </summary>
    private static readonly PropertyInfo[] RecordLists = typeof(ConfigStore).GetProperties()
        .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                    && p.PropertyType.GetGenericArguments()[0].GetProperty("Id")?.PropertyType == typeof(Guid))
        .ToArray();

    /// <summary>
    /// Serialises the load, change and save of the file between writers of this object; ReadAsync
    /// and CheckAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private byte[]? key;

    public VaultId Id { get; } = id;

    /// <summary>True once the key is gone (idle timeout, lock) or before unlocking.</summary>
    public bool IsLocked => key is null;

    /// <summary>The number of items in the vault when it was last read or written.</summary>
    public int ItemCount { get; private set; }

    /// <summary>Creates the vault with <paramref name="password"/>, writes <paramref name="store"/> into it and keeps its key.</summary>
    public async Task CreateAsync(string password, TimeSpan idleTimeout, ConfigStore store, CancellationToken ct = default)
    {
        // New vaults always get default KDF options here.
        await session.CreateVaultAsync(Id, password, new VaultKdfOptions(), ct).ConfigureAwait(false);
        // The session keeps a created vault's key with no idle timeout: unlock again to give it one.
        await UnlockAsync(password, idleTimeout, ct).ConfigureAwait(false);
        // The vault has no check value yet, so this write creates one.
        await WriteAsync(store, ct).ConfigureAwait(false);
    }

    /// <summary>Unlocks the vault and reads its configuration; a wrong password is refused
    /// (<see cref="CryptographicException"/>) and leaves the session without the key.</summary>
    public async Task<ConfigStore> OpenAsync(string password, TimeSpan idleTimeout, CancellationToken ct = default)
    {
        await UnlockAsync(password, idleTimeout, ct).ConfigureAwait(false);
        try
        {
            return await ReadAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A configuration that cannot be read also leaves the vault locked, so a failed open
            // never keeps a key.
            await LockAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Unlocks the vault and checks the password against the vault's check value.</summary>
    public async Task UnlockAsync(string password, TimeSpan idleTimeout, CancellationToken ct = default)
    {
        // The file is loaded before unlocking, so a missing or damaged file throws before the
        // session holds the key.
        var envelope = await repository.LoadAsync(Id, ct).ConfigureAwait(false);
        await session.UnlockVaultAsync(Id, password, idleTimeout, ct).ConfigureAwait(false);
        // Items are sealed under the SHA-512 of the session's vault key.
        var dataKey = SHA512.HashData(await session.GetVaultKeyAsync(Id, ct).ConfigureAwait(false));
        // A vault with no check value is judged by whether its first item opens. An empty vault
        // with no check accepts any password.
        bool right = envelope.Check.Length > 0
            ? VaultCrypto.VerifyCheck(dataKey, envelope.Check)
            : envelope.Items.Count == 0 || CanOpen(dataKey, envelope.Items[0]);
        if (!right)
        {
            await session.LockVaultAsync(Id, ct).ConfigureAwait(false);
            throw new CryptographicException($"Wrong password for the vault '{Id}'.");
        }
        // The key is kept only once the password has been shown to be right.
        key = dataKey;
        ItemCount = envelope.Items.Count;
    }

    /// <summary>Reads the configuration from the vault. Items that do not open are left out (and logged);
    /// the integrity check lists them.</summary>
    public async Task<ConfigStore> ReadAsync(CancellationToken ct = default)
    {
        var dataKey = await KeyAsync(ct).ConfigureAwait(false);
        var envelope = await repository.LoadAsync(Id, ct).ConfigureAwait(false);
        ItemCount = envelope.Items.Count;
        JsonObject settings = [];
        // Every record list starts empty, so a kind with no items still comes back as an empty
        // list.
        var lists = RecordLists.ToDictionary(p => p.Name, _ => new JsonArray());
        foreach (var item in envelope.Items)
        {
            var node = TryOpen(dataKey, item);
            if (node is null)
            {
                ActivityLog.Error($"Vault {Id}: item {item.Kind}/{item.Id} cannot be opened; left out.");
                continue;
            }
            // If a file holds more than one settings item, the last one that opens wins. A
            // settings item that is not a JSON object is dropped.
            if (item.Kind == SettingsKind && node is JsonObject s)
                settings = s;
            else if (lists.TryGetValue(item.Kind, out var list))
                list.Add(node);
        }
        // The lists replace any keys of the same name in the settings object.
        foreach (var (kind, list) in lists)
            settings[kind] = list;
        try
        {
            return settings.Deserialize<ConfigStore>() ?? new ConfigStore();
        }
        catch (JsonException e)
        {
            // Turned into InvalidDataException so callers can tell a readable but unknown
            // configuration from a wrong password.
            throw new InvalidDataException($"The vault '{Id}' holds a configuration this program cannot read: {e.Message}", e);
        }
    }

    /// <summary>Writes the configuration: an item per record, changed ones sealed anew, items of removed
    /// records dropped; items of kinds this program does not know are kept.</summary>
    public Task WriteAsync(ConfigStore store, CancellationToken cancellationToken = default) =>
        UpdateAsync(store, resealAll: false, onlyMissing: false, cancellationToken);

    /// <summary>Seals and writes every item again.</summary>
    public Task RewriteAllAsync(ConfigStore store, CancellationToken ct = default) =>
        UpdateAsync(store, resealAll: true, onlyMissing: false, ct);

    /// <summary>Adds items only for the records that have none.</summary>
    public Task WriteMissingAsync(ConfigStore store, CancellationToken ct = default) =>
        UpdateAsync(store, resealAll: false, onlyMissing: true, ct);

    /// <summary>Removes items from the vault.</summary>
    public async Task DeleteItemsAsync(IEnumerable<VaultItemInfo> items, CancellationToken ct = default)
    {
        // Called only to refuse when the vault is locked and to count this as a use; the key
        // itself is not needed.
        await KeyAsync(ct).ConfigureAwait(false);
        // Items are matched by kind and id only; Name and Detail play no part.
        var doomed = items.Select(i => (i.Kind, i.Id)).ToHashSet();
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var envelope = await repository.LoadAsync(Id, ct).ConfigureAwait(false);
            var kept = envelope.Items.Where(i => !doomed.Contains((i.Kind, i.Id))).ToList();
            await repository.SaveAsync(envelope with { Items = kept }, ct).ConfigureAwait(false);
            ItemCount = kept.Count;
        }
        finally { gate.Release(); }
    }

    /// <summary>Compares the vault's items with <paramref name="store"/>.</summary>
    public async Task<VaultIntegrityReport> CheckAsync(ConfigStore store, CancellationToken ct = default)
    {
        var dataKey = await KeyAsync(ct).ConfigureAwait(false);
        var envelope = await repository.LoadAsync(Id, ct).ConfigureAwait(false);
        ItemCount = envelope.Items.Count;
        // Two records in one list with the same Id make ToDictionary throw.
        var records = Records(store).ToDictionary(r => (r.Kind, r.Id));
        List<VaultItemInfo> orphans = [], others = [];
        var present = new HashSet<(string, string)>();
        int matching = 0;
        foreach (var item in envelope.Items)
        {
            // An item that does not open is still present, so a damaged item is an orphan but
            // never also missing.
            present.Add((item.Kind, item.Id));
            // Items of unknown kinds are listed but never opened.
            if (item.Kind != SettingsKind && RecordLists.All(p => p.Name != item.Kind))
            {
                others.Add(new VaultItemInfo(item.Id, item.Kind, item.Id, $"kind '{item.Kind}', not MeldeDex's"));
                continue;
            }
            var node = TryOpen(dataKey, item);
            if (node is null)
                orphans.Add(new VaultItemInfo(item.Id, item.Kind, item.Id, "cannot be opened with this vault's key (damaged)"));
            else if ((item.Kind == SettingsKind && item.Id == SettingsId) || records.ContainsKey((item.Kind, item.Id)))
                matching++;
            else
                orphans.Add(new VaultItemInfo(item.Id, item.Kind, NameOf(node), $"{item.Kind}: no such record in the configuration"));
        }
        var missing = records.Values.Where(r => !present.Contains((r.Kind, r.Id)))
            .Select(r => new VaultItemInfo(r.Id, r.Kind, NameOf(r.Node), $"{r.Kind}: in the configuration, not in the vault")).ToList();
        return new VaultIntegrityReport(orphans, missing, others, matching, DateTimeOffset.UtcNow);
    }

    /// <summary>Drops the key when the session's idle timeout purged it; true when it did.</summary>
    public async Task<bool> LockIfIdleAsync(CancellationToken ct = default)
    {
        // The session drops idle keys first; this object then forgets its own key once the session
        // no longer has the vault in use.
        await session.InvalidateIfIdleAsync(ct).ConfigureAwait(false);
        // An already locked vault returns false here; KeyAsync checks key for null itself.
        if (key is null || await InUseAsync(ct).ConfigureAwait(false))
            return false;
        Forget();
        return true;
    }

    /// <summary>Locks the vault: the session and this object forget its key.</summary>
    public async Task LockAsync(CancellationToken ct = default)
    {
        // The key is cleared before the session call, so it is gone even if locking the session
        // throws.
        Forget();
        await session.LockVaultAsync(Id, ct).ConfigureAwait(false);
    }

    private void Forget()
    {
        // Zeroes the bytes held here; copies already handed out by KeyAsync are not touched.
        if (key is not null)
            Array.Clear(key);
        key = null;
    }

    private async Task<bool> InUseAsync(CancellationToken ct) =>
        (await session.GetVaultInUseListAsync(ct).ConfigureAwait(false)).Any(v => v.VaultId == Id);

    /// <summary>The data key, after checking the idle timeout and touching the session (a use).</summary>
    private async Task<byte[]> KeyAsync(CancellationToken ct)
    {
        // LockIfIdleAsync keeps the key only while the session has the vault in use.
        if (await LockIfIdleAsync(ct).ConfigureAwait(false) || key is null)
        {
            Forget();
            throw new InvalidOperationException(LockedMessage);
        }
        // A copy: locking clears the key while a write may still be sealing with it.
        var dataKey = key.ToArray();
        // Touching comes after the copy, so a vault found idle is never kept alive by this call.
        await session.TouchAsync(ct).ConfigureAwait(false);
        return dataKey;
    }

    private async Task UpdateAsync(ConfigStore store, bool resealAll, bool onlyMissing, CancellationToken ct)
    {
        // Taken before the gate, so a locked vault throws at once instead of waiting for another
        // write.
        var dataKey = await KeyAsync(ct).ConfigureAwait(false);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var envelope = await repository.LoadAsync(Id, ct).ConfigureAwait(false);
            // When the file holds several items with one kind and id, only the first is
            // considered; the rest are not written back.
            var old = envelope.Items.GroupBy(i => (i.Kind, i.Id)).ToDictionary(g => g.Key, g => g.First());
            var known = RecordLists.Select(p => p.Name).Append(SettingsKind).ToHashSet();
            List<VaultItem> items = [];
            // The settings record goes first, so the settings item leads the written item list.
            foreach (var record in Records(store).Prepend(SettingsRecord(store)))
            {
                var plain = record.Node.ToJsonString();
                // With onlyMissing any existing item is kept. Otherwise it is kept only when it
                // opens to the same JSON text, unless everything is resealed. An item that does
                // not open is sealed anew.
                if (old.TryGetValue((record.Kind, record.Id), out var existing)
                    && (onlyMissing || (!resealAll && TryOpen(dataKey, existing)?.ToJsonString() == plain)))
                    items.Add(existing);
                else
                    items.Add(new VaultItem(record.Id, record.Kind, VaultCrypto.Seal(dataKey, System.Text.Encoding.UTF8.GetBytes(plain))));
            }
            // Items written above are left out of the carry-over, so no kind and id appears twice.
            var written = items.Select(i => (i.Kind, i.Id)).ToHashSet();
            // Kinds this program does not know stay; so does everything when only adding missing items.
            items.AddRange(envelope.Items.Where(i => !written.Contains((i.Kind, i.Id)) && (onlyMissing || !known.Contains(i.Kind))));
            // A vault without a check gets one, and resealing all makes a fresh one.
            var check = envelope.Check.Length > 0 && !resealAll ? envelope.Check : VaultCrypto.CreateCheck(dataKey);
            await repository.SaveAsync(envelope with { Check = check, Items = items }, ct).ConfigureAwait(false);
            ItemCount = items.Count;
        }
        finally { gate.Release(); }
    }

    private sealed record Record(string Kind, string Id, JsonNode Node);

    /// <summary>
    /// The item id is the Guid's ToString() form; it must stay the same for records to match their
    /// items.
    /// </summary>
    private static IEnumerable<Record> Records(ConfigStore store)
    {
        foreach (var list in RecordLists)
        {
            var elementType = list.PropertyType.GetGenericArguments()[0];
            var idProperty = elementType.GetProperty("Id")!;
            // A list that is null yields no records.
            foreach (var record in (System.Collections.IEnumerable?)list.GetValue(store) ?? Array.Empty<object>())
                yield return new Record(list.Name, idProperty.GetValue(record)!.ToString()!, JsonSerializer.SerializeToNode(record, elementType)!);
        }
    }

    /// <summary>Takes the records <paramref name="items"/> name out of <paramref name="store"/>; returns how many went.</summary>
    public static int RemoveRecords(ConfigStore store, IEnumerable<VaultItemInfo> items)
    {
        var doomed = items.Select(i => (i.Kind, i.Id)).ToHashSet();
        var removed = 0;
        foreach (var list in RecordLists)
        {
            var idProperty = list.PropertyType.GetGenericArguments()[0].GetProperty("Id")!;
            var records = (System.Collections.IList)list.GetValue(store)!;
            // Going backwards lets RemoveAt shift only the entries already visited.
            for (int i = records.Count - 1; i >= 0; i--)
                if (doomed.Contains((list.Name, idProperty.GetValue(records[i])!.ToString()!)))
                {
                    records.RemoveAt(i);
                    removed++;
                }
        }
        return removed;
    }

    private static Record SettingsRecord(ConfigStore store)
    {
        // The settings are the whole store without its record lists.
        var node = JsonSerializer.SerializeToNode(store)!.AsObject();
        foreach (var list in RecordLists)
            node.Remove(list.Name);
        return new Record(SettingsKind, SettingsId, node);
    }

    /// <summary>
    /// "(unnamed)" stands in when the node has no non-empty string Name.
    /// </summary>
    private static string NameOf(JsonNode? node) =>
        node is JsonObject o && o["Name"] is JsonValue v && v.TryGetValue(out string? name) && name.Length > 0 ? name : "(unnamed)";

    private static bool CanOpen(byte[] dataKey, VaultItem item) => TryOpen(dataKey, item) is not null;

    private static JsonNode? TryOpen(byte[] dataKey, VaultItem item)
    {
        try
        {
            return JsonNode.Parse(VaultCrypto.Open(dataKey, item.Sealed));
        }
        catch (Exception e) when (e is CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
