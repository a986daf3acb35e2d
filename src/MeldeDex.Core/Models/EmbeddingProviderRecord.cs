using System.Text.Json.Serialization;

namespace MeldeDex.Core.Models;

/// <summary>Where an embedding model runs: a server reached over HTTP, or an ONNX folder inside MeldeDex.</summary>
public enum EmbeddingProviderKind { Ollama, LlamaCpp, OpenAi, Voyage, Onnx }

/// <summary>What an ONNX model runs on. A GPU that cannot start the model falls back to the CPU.</summary>
public enum OnnxDevice { Cpu, Gpu }

/// <summary>An embedding model.</summary>
public sealed partial class EmbeddingProviderRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>
    /// New records start as Ollama, the first enum value. Every kind but Onnx counts as remote when
    /// BaseUrl leaves this PC.
    /// </summary>
    public EmbeddingProviderKind Kind { get; set; }

    /// <summary>The API's base URL (API kinds), e.g. http://127.0.0.1:11434 or https://api.openai.com/v1.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>The model name the API knows (API kinds).</summary>
    public string Model { get; set; } = "";

    /// <summary>The folder with model.onnx and tokenizer.json (<see cref="EmbeddingProviderKind.Onnx"/>).</summary>
    public string ModelFolder { get; set; } = "";

    /// <summary>The API key credential sent with every request, if any.</summary>
    public Guid? CredentialId { get; set; }

    /// <summary>
    /// Defaults to the CPU.
    /// </summary>
    public OnnxDevice Device { get; set; }
    public int GpuIndex { get; set; }

    /// <summary>True for an API that is not on this PC: every checked call's text is sent to it.</summary>
    [JsonIgnore]
    public bool IsRemote => Kind != EmbeddingProviderKind.Onnx && IsOffThisPc(BaseUrl);

    /// <summary>Choice, price and where it runs, in a few words.</summary>
    public static string Describe(EmbeddingProviderKind kind) => kind switch
    {
        EmbeddingProviderKind.Ollama => "Ollama (free, on this PC)",
        EmbeddingProviderKind.LlamaCpp => "llama.cpp server (free, on this PC)",
        EmbeddingProviderKind.OpenAi => "OpenAI (paid API)",
        EmbeddingProviderKind.Voyage => "Voyage AI (paid API)",
        EmbeddingProviderKind.Onnx => "ONNX model folder (free, runs inside MeldeDex)",
        _ => kind.ToString(),
    };

    /// <summary>Where the kind's server usually answers; empty for ONNX.</summary>
    public static string DefaultBaseUrl(EmbeddingProviderKind kind) => kind switch
    {
        EmbeddingProviderKind.Ollama => "http://127.0.0.1:11434",
        EmbeddingProviderKind.LlamaCpp => "http://127.0.0.1:8080/v1",
        EmbeddingProviderKind.OpenAi => "https://api.openai.com/v1",
        EmbeddingProviderKind.Voyage => "https://api.voyageai.com/v1",
        _ => "",
    };

    /// <summary>Embedding models the kind is known to serve, the usual one first.</summary>
    public static IReadOnlyList<string> SuggestedModels(EmbeddingProviderKind kind) => kind switch
    {
        EmbeddingProviderKind.Ollama => ["nomic-embed-text", "mxbai-embed-large", "bge-m3"],
        EmbeddingProviderKind.OpenAi => ["text-embedding-3-small", "text-embedding-3-large"],
        EmbeddingProviderKind.Voyage => ["voyage-3.5", "voyage-3.5-lite"],
        _ => [],
    };

    /// <summary>True when <paramref name="url"/> is an absolute URL whose host is not this PC.</summary>
    public static bool IsOffThisPc(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && !uri.IsLoopback;
}
