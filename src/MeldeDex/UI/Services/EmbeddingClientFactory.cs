using System.Collections.Concurrent;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;

namespace MeldeDex.UI.Services;

/// <summary>Hands out the model behind each embedding, entity and decision record: HTTP clients for the API
/// kinds (with the record's credential), and ONNX models loaded once and kept until their files or device change.</summary>
public sealed class EmbeddingClientFactory : IFilterModels
{
    private readonly ConfigStoreCache _cache;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly ConcurrentDictionary<Guid, (string Key, Lazy<OnnxModel> Model)> _loaded = new();

    public EmbeddingClientFactory(ConfigStoreCache cache)
    {
        _cache = cache;
        _cache.Saved += (_, _) => UnloadRemoved();
        _cache.Reloaded += (_, _) => UnloadRemoved();
    }

    public IEmbeddingClient Get(EmbeddingProviderRecord provider)
    {
        if (provider.Kind != EmbeddingProviderKind.Onnx)
            return new HttpEmbeddingClient(_http, provider, CredentialOf(provider.CredentialId));
        return Load(provider.Id, provider.ModelFolder, provider.Device, provider.GpuIndex, () =>
            new OnnxEmbeddingClient(OnnxModelFiles.Find(provider.ModelFolder, out var why) ?? throw new FileNotFoundException(why), provider));
    }

    public EntityFinder GetEntityModel(EntityModelRecord record)
    {
        var model = Load(record.Id, record.ModelPath, record.Device, record.GpuIndex, () =>
            new GlinerModel(GlinerFiles.Find(record.ModelPath, out var why) ?? throw new FileNotFoundException(why), record));
        return model.FindAsync;
    }

    public DecisionScorer GetDecisionModel(DecisionModelRecord record)
    {
        if (record.Kind == DecisionModelKind.Api)
            return new HttpDecisionClient(_http, record, CredentialOf(record.CredentialId)).ScoreAsync;
        var model = Load(record.Id, record.Kind + record.ModelPath, record.Device, record.GpuIndex, () =>
            new OnnxDecisionModel(DecisionModelFiles.Find(record.Kind, record.ModelPath, out var why) ?? throw new FileNotFoundException(why), record));
        return model.ScoreAsync;
    }

    /// <summary>Where a loaded ONNX model runs ("CPU", "GPU 0"); null for an API model or one not loaded yet.</summary>
    public string? DeviceOf(Guid id) =>
        _loaded.TryGetValue(id, out var entry) && entry.Model.IsValueCreated ? entry.Model.Value.RunsOn : null;

    private CredentialRecord? CredentialOf(Guid? id) =>
        id is null ? null : _cache.Current.Credentials.FirstOrDefault(c => c.Id == id);

    /// <summary>The model loaded for <paramref name="id"/>; loaded anew when its path or device changed.
    /// A load that failed is tried again next time.</summary>
    private T Load<T>(Guid id, string path, OnnxDevice device, int gpuIndex, Func<T> open) where T : OnnxModel
    {
        var key = $"{path}|{device}|{gpuIndex}";
        var entry = _loaded.AddOrUpdate(id,
            _ => (key, new Lazy<OnnxModel>(open)),
            (_, old) =>
            {
                if (old.Key == key) return old;
                if (old.Model.IsValueCreated) old.Model.Value.Dispose();
                return (key, new Lazy<OnnxModel>(open));
            });
        try
        {
            return (T)entry.Model.Value;
        }
        catch
        {
            _loaded.TryRemove(new KeyValuePair<Guid, (string, Lazy<OnnxModel>)>(id, entry));
            throw;
        }
    }

    /// <summary>Lets go of the ONNX models whose record is gone (removed, or not in the vault now connected). They are
    /// not disposed here, as a Test or Try it may still be running on one; their sessions are freed once nothing uses them.</summary>
    private void UnloadRemoved()
    {
        var store = _cache.Current;
        foreach (var id in _loaded.Keys)
            if (store.EmbeddingProviders.All(p => p.Id != id) && store.EntityModels.All(m => m.Id != id)
                && store.DecisionModels.All(m => m.Id != id))
                _loaded.TryRemove(id, out _);
    }
}
