using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using MeldeDex.Core.Storage;

[assembly: AvaloniaTestApplication(typeof(MeldeDex.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace MeldeDex.Tests;

/// <summary>Runs the program's App headless for the view tests, with its data in a temp folder
/// and every binding error collected.</summary>
public static class TestApp
{
    public static readonly BindingErrorSink BindingErrors = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        // This must be set before App builds, because Composition reads ActivityLog.DataFolder.
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-tests-").FullName;
        // Logger.Sink is global. With per-assembly isolation one sink gathers errors from every
        // view test, which is why tests call Take first.
        Logger.Sink = BindingErrors;
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>Collects what Avalonia logs in the Binding area at warning level or above.</summary>
public sealed class BindingErrorSink : ILogSink
{
    private readonly List<string> errors = [];

    /// <summary>
    /// Copy and clear happen under one lock, so an error logged in between is neither lost nor
    /// returned twice.
    /// </summary>
    public IReadOnlyList<string> Take()
    {
        lock (errors)
        {
            var taken = errors.ToList();
            errors.Clear();
            return taken;
        }
    }

    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area))
            return;
        var text = messageTemplate;
        foreach (var value in propertyValues)
        {
            // Each value replaces the first remaining {...}. For example, "{A} at {B}" with ("x",
            // "y") becomes "x at y". The loop stops when no braces pair is left.
            int open = text.IndexOf('{'), close = text.IndexOf('}', Math.Max(open, 0));
            if (open < 0 || close < 0) break;
            text = text[..open] + value + text[(close + 1)..];
        }
        // Log can be called from any thread.
        lock (errors)
            errors.Add($"{source}: {text}");
    }
}
