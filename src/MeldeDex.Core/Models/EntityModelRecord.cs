namespace MeldeDex.Core.Models;

/// <summary>An entity (GLiNER) model.</summary>
public sealed partial class EntityModelRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>The GLiNER ONNX export: its folder, or its .onnx file.</summary>
    public string ModelPath { get; set; } = "";

    /// <summary>
    /// Defaults to the CPU; a GPU that cannot start the model falls back to it.
    /// </summary>
    public OnnxDevice Device { get; set; }
    public int GpuIndex { get; set; }
}
