/*
 * Presents one GLiNER entity model record as a Filters tab card. It is always ONNX, so the device
 * picker is shown, and a device change is written back onto the record through the callback passed
 * to the base constructor.
 */
using MeldeDex.Core.Models;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>One entity (GLiNER) model on the Filters tab.</summary>
public sealed partial class EntityModelItemViewModel : ModelItemViewModel
{
    public EntityModelItemViewModel(EntityModelRecord record, FiltersViewModel owner)
        : base(owner, record.Device, record.GpuIndex, (d, i) => { record.Device = d; record.GpuIndex = i; })
    {
        Record = record;
    }

    public EntityModelRecord Record { get; }
    public override string Name => Record.Name;
    public override bool IsOnnx => true;

    public override string Description => $"GLiNER · {Record.ModelPath} · runs on {RunsOn(Record.Device, Record.GpuIndex)}";

    /// <summary>
    /// A warning appears only when GlinerFiles.Find returns null, and it shows the reason Find
    /// gave.
    /// </summary>
    public override string Warning => GlinerFiles.Find(Record.ModelPath, out var why) is null ? why ?? "" : "";

    protected override Task<string> RunTestAsync() => Owner.TestEntityModelAsync(Record);
    protected override void RemoveFromOwner() => Owner.RemoveEntityModel(this);
}
