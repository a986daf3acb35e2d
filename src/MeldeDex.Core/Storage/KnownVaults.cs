using System.Text.Json;
using MeldeDex.Core.Session;
using MeldeDex.Core.Vault;

namespace MeldeDex.Core.Storage;

/// <summary>The vaults the Setup screen offers: the current one, recent ones (remembered in
/// <c>{DataFolder}/known-vaults.json</c>, which holds only ids, paths and dates) and suggested ones
/// (vault files found in the data folder), each once.</summary>
public sealed class KnownVaults(string dataFolder, string vaultFolder)
{
    /// <summary>
    /// Remember keeps at most this many recent entries, newest first; older ones drop off the list.
    /// </summary>
    private const int MaxRecent = 8;

    private sealed record Saved(VaultMetadataEntry? Current, List<VaultMetadataEntry> Recent);

    private string ListPath => Path.Combine(dataFolder, "known-vaults.json");

    /// <summary>The vaults on offer whose files exist: current first, then recent, then suggested.</summary>
    public IReadOnlyList<VaultChoice> List()
    {
        var saved = Load();
        // The first list that offers a vault wins, so a vault that is both current and recent
        // shows only as current.
        var seen = new HashSet<VaultMetadataEntry>(new VaultEntryIdComparer());
        List<VaultChoice> choices = [];
        void Offer(VaultMetadataEntry entry, VaultChoiceType type)
        {
            // The file is tested before the entry is marked seen, so an entry whose file is gone
            // does not hide a later one with the same id.
            if (File.Exists(entry.Path) && seen.Add(entry))
                choices.Add(new VaultChoice(type, entry.Path, entry.Id, entry));
        }
        if (saved.Current is not null)
            Offer(saved.Current, VaultChoiceType.CurrentFile);
        // Entries with no LastOpenedUtc sort after every dated one, because null compares lowest
        // and the order is descending.
        foreach (var entry in saved.Recent.OrderByDescending(e => e.LastOpenedUtc))
            Offer(entry, VaultChoiceType.RecentCacheFile);
        // The vault folder is searched before the data folder, and each folder in ordinal
        // file-name order, so the order of suggestions is stable.
        foreach (var folder in new[] { vaultFolder, dataFolder }.Where(Directory.Exists))
            foreach (var file in Directory.GetFiles(folder, "*" + FileVaultRepository.Extension).Order(StringComparer.Ordinal))
                Offer(new VaultMetadataEntry(new VaultId(Path.GetFileNameWithoutExtension(file)), Path.GetFullPath(file), null), VaultChoiceType.SuggestedCacheFile);
        return choices;
    }

    /// <summary>Makes <paramref name="entry"/> the current vault and the first of the recent ones.</summary>
    public void Remember(VaultMetadataEntry entry)
    {
        var saved = Load();
        // Any earlier entry equal to this one under the comparer is dropped, then this one goes
        // first, and the list is cut to MaxRecent.
        var recent = saved.Recent.Where(e => !new VaultEntryIdComparer().Equals(e, entry)).Prepend(entry).Take(MaxRecent).ToList();
        Directory.CreateDirectory(dataFolder);
        File.WriteAllText(ListPath, JsonSerializer.Serialize(new Saved(entry, recent)));
    }

    private Saved Load()
    {
        if (!File.Exists(ListPath))
            return new Saved(null, []);
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(ListPath));
            // The JSON may hold entries without an id or path; these are dropped from the recent
            // list.
            return new Saved(saved?.Current, saved?.Recent?.Where(e => e?.Id is not null && e.Path is not null).ToList() ?? []);
        }
        catch (JsonException e)
        {
            // Only a JSON error is caught here; an I/O error still reaches the caller.
            ActivityLog.Error($"The list of known vaults ({ListPath}) is damaged and was ignored: {e.Message}");
            return new Saved(null, []);
        }
    }
}
