using System.Collections.Concurrent;
using System.Text.Json;

namespace MeldeDex.Core.Vault;

/// <summary>Keeps each vault as a JSON file of its <see cref="VaultEnvelope"/>: <c>{Folder}/{id}.vault</c>,
/// or wherever a file opened with <see cref="Register"/> lies.</summary>
public sealed class FileVaultRepository : IVaultRepository
{
    public const string Extension = ".vault";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Ids are compared ordinally. Registering another file with the same name replaces the earlier
    /// path.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> paths = new(StringComparer.Ordinal);

    public FileVaultRepository(string folder) => Folder = folder;

    /// <summary>Where new vaults are created.</summary>
    public string Folder { get; }

    /// <summary>The file of a vault: the registered path, else the file of that name in <see cref="Folder"/>.</summary>
    public string PathOf(VaultId id) =>
        paths.TryGetValue(id.Value, out var path) ? path : Path.Combine(Folder, id.Value + Extension);

    /// <summary>Makes a vault file anywhere on disk known under its file name; returns its id.</summary>
    public VaultId Register(string path)
    {
        var full = Path.GetFullPath(path);
        // The id is the file name without extension: ".../home.vault" gives "home". The file need
        // not exist yet.
        var id = new VaultId(Path.GetFileNameWithoutExtension(full));
        paths[id.Value] = full;
        return id;
    }

    public async Task<VaultEnvelope> LoadAsync(VaultId vaultId, CancellationToken cancellationToken = default)
    {
        var path = PathOf(vaultId);
        if (!File.Exists(path))
            throw new FileNotFoundException($"There is no vault file {path}.", path);
        VaultEnvelope? envelope;
        try
        {
            await using var stream = File.OpenRead(path);
            envelope = await JsonSerializer.DeserializeAsync<VaultEnvelope>(stream, Json, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"The vault file {path} is damaged: {e.Message}", e);
        }
        // Deserialising can leave non-nullable members null, so any missing part of the header,
        // check or items is refused.
        if (envelope?.Header?.Id is null || envelope.Header.Salt is null || envelope.Header.Kdf is null || envelope.Header.WrappedVaultKey is null || envelope.Check is null || envelope.Items is null)
            throw new InvalidDataException($"The vault file {path} is damaged: its header is incomplete.");
        // The id is the file's (a copy keeps the id inside it): saving this envelope writes back to this file.
        return envelope with { Header = envelope.Header with { Id = vaultId } };
    }

    public async Task CreateAsync(VaultEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var path = PathOf(envelope.Header.Id);
        // Creates the folder when it is not there yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws IOException when the file is there already.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await JsonSerializer.SerializeAsync(stream, envelope, Json, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(VaultEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var path = PathOf(envelope.Header.Id);
        if (!File.Exists(path))
            throw new FileNotFoundException($"There is no vault file {path} to save into.", path);
        // Write beside it, then replace, so a failed write never leaves half a vault.
        var temp = path + ".tmp";
        await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            await JsonSerializer.SerializeAsync(stream, envelope, Json, cancellationToken).ConfigureAwait(false);
        // The move replaces the old file only once the new contents are fully written.
        File.Move(temp, path, overwrite: true);
    }
}
