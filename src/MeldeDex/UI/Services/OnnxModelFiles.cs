using MeldeDex.Core.Models;

namespace MeldeDex.UI.Services;

/// <summary>The files of an ONNX embedding model: model.onnx (or onnx/model.onnx) and tokenizer.json.</summary>
public sealed record OnnxModelFiles(string Model, string Tokenizer)
{
    /// <summary>The files under <paramref name="path"/> (a folder or its .onnx file), or null and why not.</summary>
    public static OnnxModelFiles? Find(string? path, out string? why) =>
        ModelFolder.Resolve(path, "model.onnx", out var folder, out var model, out why)
        && ModelFolder.Require(folder, "tokenizer.json", "export the model with its tokenizer (optimum-cli export onnx does).", out var tokenizer, ref why)
            ? new OnnxModelFiles(model, tokenizer) : null;
}

/// <summary>The files of a GLiNER ONNX export: model.onnx, tokenizer.json and gliner_config.json.</summary>
public sealed record GlinerFiles(string Model, string Tokenizer, string Config)
{
    public static GlinerFiles? Find(string? path, out string? why) =>
        ModelFolder.Resolve(path, "model.onnx", out var folder, out var model, out why)
        && ModelFolder.Require(folder, "tokenizer.json", "a GLiNER export holds the tokenizer of its encoder.", out var tokenizer, ref why)
        && ModelFolder.Require(folder, "gliner_config.json", "is this a GLiNER export? It names the model's span width.", out var config, ref why)
            ? new GlinerFiles(model, tokenizer, config) : null;
}

/// <summary>The files of an ONNX decision model. ZeroShot: model.onnx and tokenizer.json (config.json names
/// the labels). Onnx (a Laya export): model.onnx or encoder.onnx + head.onnx, rl_agent_config.json, tokenizer.json.</summary>
public sealed record DecisionModelFiles(string Model, string? Head, string Tokenizer, string? Config)
{
    public static DecisionModelFiles? Find(DecisionModelKind kind, string? path, out string? why)
    {
        if (kind == DecisionModelKind.Api) { why = "An API model has no files."; return null; }
        var laya = kind == DecisionModelKind.Onnx;
        var clean = (path ?? "").Trim().Trim('"');
        string? head = null, config = null;
        string folder, model;
        if (laya && Directory.Exists(clean) && !ModelFolder.Exists(clean, "model.onnx") && File.Exists(Path.Combine(clean, "encoder.onnx")))
        {
            folder = Path.GetFullPath(clean);
            model = Path.Combine(folder, "encoder.onnx");
            head = Path.Combine(folder, "head.onnx");
            if (!File.Exists(head)) { why = "encoder.onnx needs head.onnx beside it — export both with Laya's exporter."; return null; }
        }
        else if (!ModelFolder.Resolve(clean, "model.onnx", out folder, out model, out why)) return null;

        why = null;
        if (!ModelFolder.Require(folder, "tokenizer.json", "export the model with its tokenizer.", out var tokenizer, ref why)) return null;
        if (laya && !ModelFolder.Require(folder, "rl_agent_config.json", "Laya's exporter writes it beside the model.", out config, ref why)) return null;
        if (!laya && File.Exists(Path.Combine(folder, "config.json"))) config = Path.Combine(folder, "config.json");
        return new DecisionModelFiles(model, head, tokenizer, config);
    }
}

/// <summary>The folder rules all ONNX models share.</summary>
internal static class ModelFolder
{
    /// <summary>Finds the model file: <paramref name="path"/> itself when it is an .onnx file, else
    /// <paramref name="name"/> in the folder or in its onnx/ subfolder (the Hugging Face layout).
    /// <paramref name="folder"/> is where the side files (tokenizer.json, configs) are.</summary>
    public static bool Resolve(string? path, string name, out string folder, out string model, out string? why)
    {
        var clean = (path ?? "").Trim().Trim('"');
        folder = model = "";
        why = null;
        if (clean.Length == 0) why = "Enter the model's folder (or its .onnx file).";
        else if (File.Exists(clean))
        {
            if (!clean.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)) why = "That file is not an .onnx model.";
            else model = Path.GetFullPath(clean);
        }
        else if (!Directory.Exists(clean)) why = "Nothing exists at that path.";
        else
        {
            var dir = Path.GetFullPath(clean);
            model = new[] { Path.Combine(dir, name), Path.Combine(dir, "onnx", name) }.FirstOrDefault(File.Exists) ?? "";
            if (model.Length == 0) why = $"No {name} in that folder (nor in its onnx folder).";
        }
        if (why is not null) return false;

        folder = Path.GetDirectoryName(model)!;
        // onnx/model.onnx keeps its tokenizer and configs one level up.
        if (Path.GetFileName(folder) == "onnx" && !File.Exists(Path.Combine(folder, "tokenizer.json")))
            folder = Path.GetDirectoryName(folder)!;
        return true;
    }

    public static bool Exists(string folder, string name) =>
        File.Exists(Path.Combine(folder, name)) || File.Exists(Path.Combine(folder, "onnx", name));

    /// <summary>True when <paramref name="name"/> is in <paramref name="folder"/>; else sets why.</summary>
    public static bool Require(string folder, string name, string hint, out string file, ref string? why)
    {
        file = Path.Combine(folder, name);
        if (File.Exists(file)) return true;
        why = $"No {name} next to the model — {hint}";
        return false;
    }
}
