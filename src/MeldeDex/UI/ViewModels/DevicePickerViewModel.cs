/*
 * Holds the CPU/GPU choice and the GPU adapter for one ONNX model, and reports each effective
 * change as a device and GPU index through the optional callback. The constructor fills the lists
 * and sets the backing fields directly, so the initial selection neither fires the callback nor
 * raises change notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MeldeDex.Core.Models;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>Where an ONNX model runs: the CPU, or one of the GPUs <see cref="OnnxSessions.DetectGpus"/> found.
/// The DataContext of DevicePickerTemplate.</summary>
public sealed partial class DevicePickerViewModel : ObservableObject
{
    private const string CpuLabel = "CPU", GpuLabel = "GPU";
    private readonly Action<OnnxDevice, int>? _onDeviceChanged;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(GpuVisible))] private string? _selectedDeviceKind;
    [ObservableProperty] private GpuAdapter? _selectedGpu;

    public DevicePickerViewModel(OnnxDevice device, int gpuIndex, IReadOnlyList<GpuAdapter> gpus, Action<OnnxDevice, int>? onDeviceChanged)
    {
        Fill(gpus, device);
        _selectedDeviceKind = device == OnnxDevice.Gpu ? GpuLabel : CpuLabel;
        // An unknown saved index falls back to the first GPU, or null when none were found.
        _selectedGpu = Gpu.FirstOrDefault(g => g.Index == gpuIndex) ?? Gpu.FirstOrDefault();
        _onDeviceChanged = onDeviceChanged;
    }

    /// <summary>The kinds of device: CPU always, GPU when one was found (or was picked before).</summary>
    public ObservableCollection<string> DeviceKinds { get; } = [];

    /// <summary>The GPUs found on this PC.</summary>
    public ObservableCollection<GpuAdapter> Gpu { get; } = [];

    public bool GpuVisible => SelectedDeviceKind == GpuLabel && Gpu.Count > 0;

    public OnnxDevice Device => SelectedDeviceKind == GpuLabel ? OnnxDevice.Gpu : OnnxDevice.Cpu;
    /// <summary>
    /// Gives index 0 for the CPU or when no GPU is selected.
    /// </summary>
    public int GpuIndex => Device == OnnxDevice.Gpu ? SelectedGpu?.Index ?? 0 : 0;

    private void Fill(IReadOnlyList<GpuAdapter> gpus, OnnxDevice device)
    {
        Gpu.Clear();
        foreach (var gpu in gpus) Gpu.Add(gpu);
        DeviceKinds.Clear();
        DeviceKinds.Add(CpuLabel);
        // GPU stays offered when it was saved even if none is detected, so the saved choice stays
        // selectable; GpuVisible is still false then.
        if (gpus.Count > 0 || device == OnnxDevice.Gpu) DeviceKinds.Add(GpuLabel);
    }

    partial void OnSelectedDeviceKindChanged(string? value)
    {
        if (value is not null) _onDeviceChanged?.Invoke(Device, GpuIndex);
    }

    partial void OnSelectedGpuChanged(GpuAdapter? value)
    {
        // A GPU change is reported only while GPU is the selected kind.
        if (value is not null && Device == OnnxDevice.Gpu) _onDeviceChanged?.Invoke(Device, GpuIndex);
    }

}
