using System.Diagnostics;

namespace MeldeDex.UI.Services;

/// <summary>Opens paths and addresses with the system's handler (xdg-open, open, the Windows shell).</summary>
public sealed class PlatformLauncher : IPlatformLauncher
{
    public Task OpenPathAsync(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException($"{path} does not exist.", path);
        Start(path);
        return Task.CompletedTask;
    }

    public Task OpenUrlAsync(string url)
    {
        // Only http, https and mailto addresses go to the shell; a file: address is refused here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "mailto"))
            throw new ArgumentException($"'{url}' is not a web address.", nameof(url));
        Start(uri.AbsoluteUri);
        return Task.CompletedTask;
    }

    private static void Start(string target)
    {
        // Process.Start can answer null when no new process starts; that is reported as a failure.
        // The process is never waited for, only its handle is released.
        using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })
            ?? throw new InvalidOperationException($"Nothing opened {target}.");
    }
}
