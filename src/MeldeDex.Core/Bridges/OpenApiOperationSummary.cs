using System.Text;
using System.Text.Json.Nodes;

namespace MeldeDex.Core.Bridges;

/// <summary>One operation of an OpenAPI document, with the manifest tool it would become.</summary>
public sealed record OpenApiOperationSummary(
    string Method, string Path, string OperationId, string Summary, IReadOnlyList<string> Tags, JsonObject Tool)
{
    /// <summary>The tool's share of a drafted manifest, in bytes (indented JSON plus separator).</summary>
    public int EstimatedBytes { get; } = Encoding.UTF8.GetByteCount(Tool.ToJsonString(OpenApiImporter.Indented)) + 8;
}
