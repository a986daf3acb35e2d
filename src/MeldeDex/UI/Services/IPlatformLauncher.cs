namespace MeldeDex.UI.Services;

/// <summary>Opens files, folders and web addresses with what the system uses for them.</summary>
public interface IPlatformLauncher
{
    Task OpenPathAsync(string path);
    Task OpenUrlAsync(string url);
}
