/*
 * Presents one embedding provider record as a Filters tab model card. The base constructor gets
 * the record's device and GPU index, plus a callback that writes a new choice back onto the same
 * record. ONNX providers describe their folder and device; other kinds describe their API endpoint
 * and credential.
 */
using MeldeDex.Core.Models;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>One embedding model on the Filters tab.</summary>
public sealed partial class EmbeddingProviderItemViewModel : ModelItemViewModel
{
    public EmbeddingProviderItemViewModel(EmbeddingProviderRecord record, FiltersViewModel owner)
        : base(owner, record.Device, record.GpuIndex, (d, i) => { record.Device = d; record.GpuIndex = i; })
    {
        Record = record;
    }

    public EmbeddingProviderRecord Record { get; }
    public override string Name => Record.Name;

    public override bool IsOnnx => Record.Kind == EmbeddingProviderKind.Onnx;

    public override string Description => IsOnnx
        ? $"{Record.ModelFolder} · runs on {RunsOn(Record.Device, Record.GpuIndex)}"
        : ApiDescription(EmbeddingProviderRecord.Describe(Record.Kind), Record.Model, Record.BaseUrl, Record.CredentialId);

    /// <summary>
    /// For ONNX, a warning appears only when OnnxModelFiles.Find returns null, and it shows the
    /// reason Find gave.
    /// </summary>
    public override string Warning => IsOnnx
        ? OnnxModelFiles.Find(Record.ModelFolder, out var why) is null ? why ?? "" : ""
        : ApiWarning(Record.BaseUrl, Record.IsRemote, Record.CredentialId);

    protected override Task<string> RunTestAsync() => Owner.TestProviderAsync(Record);
    protected override void RemoveFromOwner() => Owner.RemoveProvider(this);
}
