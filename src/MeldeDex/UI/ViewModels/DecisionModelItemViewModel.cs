/*
 * Presents a decision model record as a row of the shared model list. The device callback writes
 * picks back into the record. The description and warning show the ONNX file and device for local
 * kinds, or the endpoint and credential for the API kind. Test and remove go to the owning Filters
 * view model.
 */
using MeldeDex.Core.Models;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>One decision model on the Filters tab.</summary>
public sealed partial class DecisionModelItemViewModel : ModelItemViewModel
{
    public DecisionModelItemViewModel(DecisionModelRecord record, FiltersViewModel owner)
        : base(owner, record.Device, record.GpuIndex, (d, i) => { record.Device = d; record.GpuIndex = i; })
    {
        Record = record;
    }

    public DecisionModelRecord Record { get; }
    public override string Name => Record.Name;
    public override bool IsOnnx => Record.Kind != DecisionModelKind.Api;

    public override string Description => IsOnnx
        ? $"{DecisionModelRecord.Describe(Record.Kind)} · {Record.ModelPath} · runs on {RunsOn(Record.Device, Record.GpuIndex)}"
        : ApiDescription(DecisionModelRecord.Describe(Record.Kind), Record.Model, Record.BaseUrl, Record.CredentialId);

    /// <summary>
    /// For ONNX kinds, a missing file shows Find's reason, or blank when it gives none.
    /// </summary>
    public override string Warning => IsOnnx
        ? DecisionModelFiles.Find(Record.Kind, Record.ModelPath, out var why) is null ? why ?? "" : ""
        : ApiWarning(Record.BaseUrl, Record.IsRemote, Record.CredentialId);

    protected override Task<string> RunTestAsync() => Owner.TestDecisionModelAsync(Record);
    protected override void RemoveFromOwner() => Owner.RemoveDecisionModel(this);
}
