using System.Text.Json;
using MeldeDex.Core.Storage;

namespace MeldeDex.Core.Filters;

/// <summary>
/// The secret rules in use: the rules file shipped with the program, or the user's own copy
/// of it in the data folder once there is one.
/// </summary>
public static class SecretRuleSet
{
    /// <summary>
    /// Gate guards only the swap and read of the current scanner.
    /// </summary>
    private static readonly object Gate = new();
    private static SecretScanner? current;
    private static Dictionary<string, string>? shippedOrigins;

    /// <summary>The rules file shipped with the program.</summary>
    public static string OriginalJson { get; } = ReadOriginal();

    /// <summary>
    /// Both the own rules file and its backup live in ActivityLog.DataFolder.
    /// </summary>
    public static string UserFilePath => Path.Combine(ActivityLog.DataFolder, "secret-rules.json");
    public static string BackupFilePath => Path.Combine(ActivityLog.DataFolder, "secret-rules.backup.json");

    /// <summary>True while no own rules file exists, or it still holds the original.</summary>
    public static bool UsingOriginal => !File.Exists(UserFilePath) || File.ReadAllText(UserFilePath) == OriginalJson;

    /// <summary>The rules in use, read once and then kept until <see cref="Reload"/>.</summary>
    public static SecretScanner Current
    {
        // The scanner is built on the first read. Later reads get the same one until Reload or
        // ResetUserFile.
        get { lock (Gate) return current ??= Load(); }
    }

    /// <summary>gitleaks, MeldeDex or strict for a shipped rule; "yours" for one only in your file.</summary>
    public static string OriginOf(string id)
    {
        // Origins come from the shipped file only. An edited rule that keeps a shipped id still
        // shows the shipped origin.
        shippedOrigins ??= ReadOrigins();
        return shippedOrigins.TryGetValue(id, out var origin) ? origin : "yours";
    }

    /// <summary>Writes your own rules file from the original when there is none; returns its path.</summary>
    public static string EnsureUserFile()
    {
        // An existing own file is never overwritten here.
        if (!File.Exists(UserFilePath))
        {
            Directory.CreateDirectory(ActivityLog.DataFolder);
            File.WriteAllText(UserFilePath, OriginalJson);
            ActivityLog.Write($"Secret rules: your rules file was written from the original at {UserFilePath}.");
        }
        return UserFilePath;
    }

    /// <summary>Reads the rules again (your file when there is one).</summary>
    public static SecretScanner Reload()
    {
        // Loading happens outside the lock, so callers keep getting the old scanner while the file
        // is read and compiled.
        var rules = Load();
        lock (Gate) current = rules;
        ActivityLog.Write($"Secret rules reloaded: {rules.RuleCount} in use, {rules.SkippedRules.Count} skipped.");
        return rules;
    }

    /// <summary>Keeps your file as the backup and writes the original in its place.</summary>
    public static SecretScanner ResetUserFile()
    {
        // A backup is made only when the own file differs from the original. Each backup replaces
        // the previous one.
        if (File.Exists(UserFilePath) && !UsingOriginal)
            File.Copy(UserFilePath, BackupFilePath, overwrite: true);
        Directory.CreateDirectory(ActivityLog.DataFolder);
        File.WriteAllText(UserFilePath, OriginalJson);
        return Reload();
    }

    /// <summary>
    /// An own file, once present, is used in full; shipped rules missing from it are not used.
    /// </summary>
    private static SecretScanner Load() =>
        new(File.Exists(UserFilePath) ? File.ReadAllText(UserFilePath) : OriginalJson, OriginOf);

    private static Dictionary<string, string> ReadOrigins()
    {
        using var doc = JsonDocument.Parse(OriginalJson);
        // A shipped rule without id or origin throws here, and so does a duplicate shipped id.
        return doc.RootElement.GetProperty("rules").EnumerateArray()
            .ToDictionary(r => r.GetProperty("id").GetString()!, r => r.GetProperty("origin").GetString()!);
    }

    private static string ReadOriginal()
    {
        // The resource name follows the project's namespace and the file's folder. It is read by a
        // static initializer, so a missing resource fails the first use of SecretRuleSet.
        using var stream = typeof(SecretRuleSet).Assembly.GetManifestResourceStream("MeldeDex.Core.Filters.secret-rules.json")
            ?? throw new InvalidOperationException("The shipped secret rules are missing from MeldeDex.Core.");
        return new StreamReader(stream).ReadToEnd();
    }
}
