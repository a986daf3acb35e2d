using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>What the three model cards share: the title, the Test and Remove buttons, the test's
/// result, a warning, and — for a model on this PC — where it runs.</summary>
public abstract partial class ModelItemViewModel : ObservableObject
{
    protected readonly FiltersViewModel Owner;

    [ObservableProperty] private string _testResult = "";

    protected ModelItemViewModel(FiltersViewModel owner, OnnxDevice device, int gpuIndex, Action<OnnxDevice, int> setDevice)
    {
        Owner = owner;
        // After a device change, the callback stores it, saves with a message such as "'x' now
        // runs on GPU 1.", then re-raises Description, which may mention the device.
        DevicePicker = new DevicePickerViewModel(device, gpuIndex, owner.Gpus, (d, i) =>
        {
            setDevice(d, i);
            owner.SaveModelChange($"'{Name}' now runs on {RunsOn(d, i)}.");
            OnPropertyChanged(nameof(Description));
        });
    }

    public abstract string Name { get; }

    /// <summary>Runs inside MeldeDex (ONNX) rather than at an API.</summary>
    public abstract bool IsOnnx { get; }

    public bool ShowDevicePicker => IsOnnx;

    /// <summary>Where the model runs (ONNX models only).</summary>
    public DevicePickerViewModel DevicePicker { get; }

    public abstract string Description { get; }

    /// <summary>What is wrong with the model, or what it sends off this PC; empty when nothing.</summary>
    public abstract string Warning { get; }

    public bool HasWarning => Warning.Length > 0;

    protected abstract Task<string> RunTestAsync();

    protected abstract void RemoveFromOwner();

    [RelayCommand]
    private async Task Test()
    {
        // The placeholder shows while the test is awaited.
        TestResult = "Testing…";
        TestResult = await RunTestAsync();
    }

    [RelayCommand]
    private void Remove() => RemoveFromOwner();

    public override string ToString() => Name;

    protected static string RunsOn(OnnxDevice device, int gpuIndex) => device == OnnxDevice.Gpu ? $"GPU {gpuIndex}" : "the CPU";

    /// <summary>The API part of a description, with the credential it sends, if any.</summary>
    protected string ApiDescription(string kind, string model, string baseUrl, Guid? credentialId)
    {
        // A choice with a null Id never matches, even when credentialId is null, so "no
        // credential" adds no key text.
        var credential = Owner.CredentialChoices.FirstOrDefault(c => c.Id is not null && c.Id == credentialId);
        return $"{kind} · {(model.Length > 0 ? model + " at " : "")}{baseUrl}" + (credential is null ? "" : $" · key: {credential.Label}");
    }

    /// <summary>The warning of an API model: a credential that was removed, or a server off this PC.</summary>
    protected string ApiWarning(string baseUrl, bool isRemote, Guid? credentialId)
    {
        // A credential counts as removed only when the choices are loaded and none has its id. An
        // empty list gives no warning.
        if (credentialId is not null && Owner.CredentialChoices.Count > 0 && Owner.CredentialChoices.All(c => c.Id != credentialId))
            return "Its API key credential was removed — requests go without a key. Remove the model and add it again with a key.";
        // The remote warning needs an absolute URL to name the host. Otherwise there is no
        // warning.
        return isRemote && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            ? $"Every checked call's text is sent to {uri.Host}."
            : "";
    }
}
