using System.Text.Json.Serialization;

namespace MeldeDex.Core.Models;

/// <summary>How a decision model is reached: an API answering POST {base}/systemone, a zero-shot
/// (NLI or cross-encoder) ONNX export, or a Laya ONNX export.</summary>
public enum DecisionModelKind { Api, ZeroShot, Onnx }

/// <summary>A decision model.</summary>
public sealed partial class DecisionModelRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>
    /// New records start as Api, the first enum value. Only the Api kind can be remote; the ONNX
    /// kinds never count, whatever BaseUrl holds.
    /// </summary>
    public DecisionModelKind Kind { get; set; }

    /// <summary>The API's base URL (<see cref="DecisionModelKind.Api"/>); requests go to {base}/systemone.</summary>
    public string BaseUrl { get; set; } = "";
    public string Model { get; set; } = "";
    public Guid? CredentialId { get; set; }

    /// <summary>The ONNX export's folder or .onnx file (ZeroShot and Onnx).</summary>
    public string ModelPath { get; set; } = "";

    public OnnxDevice Device { get; set; }
    public int GpuIndex { get; set; }

    /// <summary>True for an API that is not on this PC: every checked call's text is sent to it.</summary>
    [JsonIgnore]
    public bool IsRemote => Kind == DecisionModelKind.Api && EmbeddingProviderRecord.IsOffThisPc(BaseUrl);

    /// <summary>
    /// Any kind not listed falls back to its enum name.
    /// </summary>
    public static string Describe(DecisionModelKind kind) => kind switch
    {
        DecisionModelKind.Api => "Decision API (Jev, laya-serve, or any POST /systemone server)",
        DecisionModelKind.ZeroShot => "Zero-shot ONNX model (NLI or cross-encoder, free, on this PC)",
        DecisionModelKind.Onnx => "Laya ONNX export (free, on this PC)",
        _ => kind.ToString(),
    };
}
