// STAND-IN, not a real embedding model: it plays an embeddings API on this machine so that MeldeDex's
// embedding models can be added, tested and used without Ollama, llama.cpp, OpenAI or Voyage. The vectors
// are computed from the text — a hashed bag of word stems, with a few words folded into shared concepts —
// so texts with the same words or concepts score close and unrelated ones score near 0.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeldeDex.Stubs;

public static class EmbeddingsStandIn
{
    /// <summary>POST /v1/embeddings (OpenAI, Voyage, llama.cpp style), POST /api/embed (Ollama style).</summary>
    public static void MapEmbeddingsStandIn(this WebApplication app)
    {
        app.MapPost("/v1/embeddings", (JsonObject body) =>
        {
            var texts = Inputs(body["input"]);
            if (texts is null) return Results.BadRequest(new { error = new { message = "\"input\" must be a string or an array of strings." } });
            var data = new JsonArray(texts.Select((t, i) => (JsonNode?)new JsonObject
                { ["object"] = "embedding", ["index"] = i, ["embedding"] = Json(StandInText.Vector(t)) }).ToArray());
            return Results.Json(new JsonObject
            {
                ["object"] = "list", ["data"] = data, ["model"] = body["model"]?.ToString() ?? "stand-in",
                ["usage"] = new JsonObject { ["prompt_tokens"] = texts.Sum(StandInText.WordCount), ["total_tokens"] = texts.Sum(StandInText.WordCount) },
            });
        });

        app.MapPost("/api/embed", (JsonObject body) =>
        {
            var texts = Inputs(body["input"]);
            return texts is null
                ? Results.BadRequest(new { error = "\"input\" must be a string or an array of strings." })
                : Results.Json(new JsonObject
                {
                    ["model"] = body["model"]?.ToString() ?? "stand-in",
                    ["embeddings"] = new JsonArray(texts.Select(t => (JsonNode?)Json(StandInText.Vector(t))).ToArray()),
                });
        });
    }

    private static List<string>? Inputs(JsonNode? input) => input switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => [text],
        JsonArray array when array.All(n => n is JsonValue v && v.TryGetValue<string>(out _)) => array.Select(n => n!.GetValue<string>()).ToList(),
        _ => null,
    };

    private static JsonArray Json(float[] vector) => new(vector.Select(v => (JsonNode?)v).ToArray());
}

/// <summary>The stand-ins' text vectors: word stems (and a few concepts) hashed into 256 dimensions, normalised.</summary>
internal static partial class StandInText
{
    private const int Dimensions = 256;

    private static readonly HashSet<string> StopWords =
        ["a", "an", "the", "or", "and", "of", "to", "in", "on", "for", "is", "it", "this", "that", "call", "text", "tool", "all", "every", "me", "my"];

    /// <summary>Words that mean the same to a filter fold into one concept.</summary>
    private static readonly Dictionary<string, string> Concepts = new()
    {
        ["rm"] = "delete", ["rf"] = "delete", ["remove"] = "delete", ["erase"] = "delete", ["wipe"] = "delete",
        ["unlink"] = "delete", ["rmdir"] = "delete", ["del"] = "delete", ["drop"] = "delete", ["purge"] = "delete",
        ["folder"] = "file", ["directory"] = "file", ["dir"] = "file", ["home"] = "file", ["data"] = "file", ["path"] = "file",
        ["forecast"] = "weather", ["rain"] = "weather", ["temperature"] = "weather",
    };

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Words();

    public static int WordCount(string text) => Words().Count(text);

    public static float[] Vector(string text)
    {
        var vector = new float[Dimensions];
        foreach (Match match in Words().Matches(text.ToLowerInvariant()))
        {
            var word = Stem(match.Value);
            if (StopWords.Contains(word)) continue;
            vector[Bucket(Concepts.GetValueOrDefault(word, word))] += 1;
        }
        var norm = MathF.Sqrt(vector.Sum(v => v * v));
        return norm == 0 ? vector : vector.Select(v => v / norm).ToArray();
    }

    public static double Cosine(float[] a, float[] b) => a.Zip(b, (x, y) => (double)x * y).Sum();

    private static string Stem(string word) =>
        word.Length > 4 && word.EndsWith("ing") ? word[..^3]
        : word.Length > 3 && word.EndsWith("es") && !word.EndsWith("ies") ? word[..^1]
        : word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss") ? word[..^1]
        : word;

    /// <summary>A stable bucket (string.GetHashCode differs between runs).</summary>
    private static int Bucket(string feature)
    {
        var hash = 2166136261u;
        foreach (var c in feature) hash = (hash ^ c) * 16777619u;
        return (int)(hash % Dimensions);
    }
}
