using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldeDex.Core.Credentials;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.Services;

/// <summary>Posts JSON to a model API with the model's credential attached, and reads the JSON answer.</summary>
internal abstract class HttpModelClient(HttpClient http, CredentialRecord? credential)
{
    protected async Task<JsonElement> PostAsync(string url, JsonObject body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        await request.Content.LoadIntoBufferAsync(cancellationToken);   // a known length, so a body placement can rewrite it
        if (credential is not null)
        {
            await new CredentialTokenService().EnsureFreshAsync(credential, cancellationToken);   // an OAuth token is renewed first; the next save keeps it
            CredentialAttacher.Apply(request, credential);
        }
        using var response = await http.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}" +
                                           (text.Length == 0 ? "" : ": " + (text.Length > 200 ? text[..200] + "…" : text)));
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new InvalidDataException($"{url} did not answer with JSON.");
        }
    }

    protected static string Join(string baseUrl, string path) => baseUrl.Trim().TrimEnd('/') + path;
}

/// <summary>Embeddings over HTTP: OpenAI-style POST {base}/embeddings (OpenAI, Voyage, llama.cpp, Ollama at /v1)
/// or Ollama's own POST {base}/api/embed.</summary>
internal sealed class HttpEmbeddingClient(HttpClient http, EmbeddingProviderRecord record, CredentialRecord? credential)
    : HttpModelClient(http, credential), IEmbeddingClient
{
    public async Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, EmbeddingRole role, CancellationToken cancellationToken = default)
    {
        var input = new JsonArray(texts.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray());
        var ollama = record.Kind == EmbeddingProviderKind.Ollama && !record.BaseUrl.TrimEnd('/').EndsWith("/v1", StringComparison.Ordinal);
        var body = new JsonObject { ["model"] = record.Model, ["input"] = input };
        if (record.Kind == EmbeddingProviderKind.Voyage) body["input_type"] = role == EmbeddingRole.Query ? "query" : "document";

        var answer = await PostAsync(Join(record.BaseUrl, ollama ? "/api/embed" : "/embeddings"), body, cancellationToken);
        var vectors = ollama
            ? answer.GetProperty("embeddings").EnumerateArray().ToList()
            : answer.GetProperty("data").EnumerateArray()
                .OrderBy(d => d.TryGetProperty("index", out var i) ? i.GetInt32() : 0)
                .Select(d => d.GetProperty("embedding")).ToList();
        if (vectors.Count != texts.Count)
            throw new InvalidDataException($"Asked for {texts.Count} vectors, got {vectors.Count}.");
        return vectors.Select(v => Normalize(v.EnumerateArray().Select(x => x.GetSingle()).ToArray())).ToArray();
    }

    /// <summary>The vector scaled to length 1, so a dot product is the cosine.</summary>
    internal static float[] Normalize(float[] vector)
    {
        var norm = MathF.Sqrt(vector.Sum(v => v * v));
        return norm == 0 ? vector : vector.Select(v => v / norm).ToArray();
    }
}

/// <summary>A decision API: POST {base}/systemone with the statement and the call's text, answered with
/// the probability that the statement holds.</summary>
internal sealed class HttpDecisionClient(HttpClient http, DecisionModelRecord record, CredentialRecord? credential)
    : HttpModelClient(http, credential)
{
    public async Task<double[]> ScoreAsync(string call, IReadOnlyList<string> statements)
    {
        var scores = new double[statements.Count];
        for (var i = 0; i < statements.Count; i++)
        {
            var body = new JsonObject { ["statement"] = statements[i], ["text"] = call };
            if (record.Model.Length > 0) body["model"] = record.Model;
            var answer = await PostAsync(Join(record.BaseUrl, "/systemone"), body, CancellationToken.None);
            scores[i] = answer.TryGetProperty("probability", out var p) && p.ValueKind == JsonValueKind.Number
                ? Math.Clamp(p.GetDouble(), 0, 1)
                : throw new InvalidDataException("The answer has no \"probability\".");
        }
        return scores;
    }
}
