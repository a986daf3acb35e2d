using System.Runtime.Versioning;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace MeldeDex.UI.Services;

/// <summary>A GPU an ONNX model may run on; <see cref="Index"/> is the device id the execution provider takes.</summary>
public sealed record GpuAdapter(int Index, string Name)
{
    public override string ToString() => $"GPU {Index}: {Name}";
}

/// <summary>Opens ONNX Runtime sessions on the CPU or a GPU, and finds the GPUs of this PC.</summary>
public static class OnnxSessions
{
    /// <summary>The GPUs the GPU execution provider of this OS can address: NVIDIA cards (CUDA) on Linux,
    /// display adapters (DirectML) on Windows. Empty when there are none.</summary>
    public static IReadOnlyList<GpuAdapter> DetectGpus()
    {
        try
        {
            // Windows lists DirectML adapters and Linux lists CUDA cards; any other OS answers the
            // empty list.
            if (OperatingSystem.IsWindows()) return WindowsAdapters();
            if (OperatingSystem.IsLinux()) return NvidiaAdapters();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            ActivityLog.Error("Could not look for GPUs: " + ex.Message);
        }
        return [];
    }

    private static List<GpuAdapter> NvidiaAdapters()
    {
        const string Proc = "/proc/driver/nvidia/gpus";
        if (!Directory.Exists(Proc)) return [];
        // CUDA numbers the cards by PCI bus id, the order of these folders' names.
        return Directory.GetDirectories(Proc).Order(StringComparer.Ordinal)
            .Select((dir, i) => new GpuAdapter(i, File.ReadLines(Path.Combine(dir, "information"))
                .FirstOrDefault(l => l.StartsWith("Model:", StringComparison.Ordinal))?[6..].Trim() ?? "NVIDIA GPU"))
            .ToList();
    }

    [SupportedOSPlatform("windows")]
    private static List<GpuAdapter> WindowsAdapters()
    {
        using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (display is null) return [];
        // Only numeric subkeys are adapters. Their names have a fixed width, so string order is
        // numeric order, and the index is the position after the filter.
        var names = display.GetSubKeyNames().Where(n => n.All(char.IsDigit)).Order()
            .Select(n => { using var key = display.OpenSubKey(n); return key?.GetValue("DriverDesc") as string; })
            .Where(n => !string.IsNullOrWhiteSpace(n) && !n.Contains("Basic Render", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return names.Select((n, i) => new GpuAdapter(i, n!)).ToList();
    }

    /// <summary>Opens <paramref name="modelPath"/> on the chosen device. A GPU that cannot start the model
    /// falls back to the CPU, and the activity log says so. <paramref name="runsOn"/> says where it runs.</summary>
    public static InferenceSession Open(string modelPath, OnnxDevice device, int gpuIndex, string modelName, out string runsOn)
    {
        if (device == OnnxDevice.Gpu)
        {
            using var options = new SessionOptions();
            try
            {
                if (OperatingSystem.IsWindows()) options.AppendExecutionProvider_DML(gpuIndex);
                else options.AppendExecutionProvider_CUDA(gpuIndex);
                var session = new InferenceSession(modelPath, options);
                runsOn = $"GPU {gpuIndex}";
                return session;
            }
            catch (Exception ex) when (ex is OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException)
            {
                ActivityLog.Write($"Model '{modelName}': GPU {gpuIndex} could not start it ({ex.Message.Split('\n')[0].Trim()}); it runs on the CPU instead.");
            }
        }
        runsOn = "CPU";
        // The CPU session uses default options, not the ones built for the GPU.
        return new InferenceSession(modelPath);
    }

    /// <summary>A tensor for input <paramref name="name"/>: floats as they are, ids as int64 or int32, as the model asks.</summary>
    private static OrtValue Input(InferenceSession session, string name, Array data, long[] shape) => data switch
    {
        float[] floats => OrtValue.CreateTensorValueFromMemory(floats, shape),
        long[] ids when session.InputMetadata[name].ElementDataType == TensorElementType.Int32
            => OrtValue.CreateTensorValueFromMemory(ids.Select(v => (int)v).ToArray(), shape),
        long[] flags when session.InputMetadata[name].ElementDataType == TensorElementType.Bool
            => OrtValue.CreateTensorValueFromMemory(flags.Select(v => v != 0).ToArray(), shape),
        long[] ids => OrtValue.CreateTensorValueFromMemory(ids, shape),
        _ => throw new ArgumentException("Unsupported input.", nameof(data)),
    };

    /// <summary>Runs <paramref name="session"/> with the inputs it declares among <paramref name="feeds"/>
    /// and returns every output as floats with its shape.</summary>
    internal static List<(string Name, float[] Data, long[] Shape)> Run(InferenceSession session, IReadOnlyDictionary<string, (Array Data, long[] Shape)> feeds)
    {
        // Feeds the model does not declare are ignored. Declared inputs that are missing throw
        // before any tensor is made.
        var names = session.InputNames.ToList();
        var missing = names.Where(n => !feeds.ContainsKey(n)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException($"The model wants inputs this kind of model does not have: {string.Join(", ", missing)}.");
        // Tensors made before a failing Input are still disposed by the finally block.
        List<OrtValue> values = [];
        try
        {
            foreach (var n in names) values.Add(Input(session, n, feeds[n].Data, feeds[n].Shape));
            using var options = new RunOptions();
            using var outputs = session.Run(options, names, values, session.OutputNames);
            // Floats copies each output into a managed array, so the data outlives the disposal of
            // outputs.
            return session.OutputNames.Zip(outputs, (name, value) => (name, Floats(value), value.GetTensorTypeAndShape().Shape)).ToList();
        }
        finally
        {
            foreach (var value in values) value.Dispose();
        }
    }

    /// <summary>
    /// Float16 and double outputs are widened or narrowed to float; integer or other outputs throw.
    /// </summary>
    private static float[] Floats(OrtValue value) => value.GetTensorTypeAndShape().ElementDataType switch
    {
        TensorElementType.Float => value.GetTensorDataAsSpan<float>().ToArray(),
        TensorElementType.Float16 => value.GetTensorDataAsSpan<Float16>().ToArray().Select(h => h.ToFloat()).ToArray(),
        TensorElementType.Double => value.GetTensorDataAsSpan<double>().ToArray().Select(d => (float)d).ToArray(),
        var other => throw new InvalidOperationException($"The model answers with {other} values, not scores."),
    };
}
