/*
 * Builds the four dialog callbacks the API bridge tab uses. Each is bound to a window that the
 * owner delegate looks up only when a dialog opens. The file pickers turn the chosen item into a
 * local path and answer null on cancel. A missing window or a non-local file throws
 * InvalidOperationException. The operation picker is shown modally and answers its Confirmed flag
 * once it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using MeldeDex.Views;

namespace MeldeDex.UI.ViewModels;

/// <summary>The dialogs <see cref="ApiBridgeViewModel"/> opens. Each file dialog answers a local path, or null
/// when cancelled; <see cref="ShowPicker"/> answers whether Import was pressed. Tests pass their own answers.</summary>
public sealed record ApiBridgeDialogs(
    Func<Task<string?>> OpenManifest,
    Func<Task<string?>> OpenOpenApi,
    Func<string, Task<string?>> SaveManifest,
    Func<OpenApiOperationPickerViewModel, Task<bool>> ShowPicker)
{
    /// <summary>The dialogs over the desktop main window.</summary>
    public static ApiBridgeDialogs Desktop() =>
        ForWindow(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

    /// <summary>The dialogs over the window <paramref name="owner"/> returns when one is opened.</summary>
    public static ApiBridgeDialogs ForWindow(Func<Window?> owner) => new(
        () => OpenAsync(owner, "Import a manifest", new FilePickerFileType("Manifest (JSON)") { Patterns = ["*.json"] }),
        () => OpenAsync(owner, "Import an OpenAPI document",
            new FilePickerFileType("OpenAPI / Swagger (JSON or YAML)") { Patterns = ["*.json", "*.yaml", "*.yml"] }),
        async suggested =>
        {
            // The owner is looked up here, at the moment of saving, so Desktop finds whichever
            // main window exists then; if there is none, the call throws.
            var file = await Owner(owner).StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the sample manifest",
                SuggestedFileName = suggested,
                DefaultExtension = "json",
                FileTypeChoices = [new FilePickerFileType("Manifest (JSON)") { Patterns = ["*.json"] }],
            });
            // A null file means the dialog was cancelled; a chosen file that has no local path
            // throws through LocalPath.
            return file is null ? null : LocalPath(file);
        },
        async picker =>
        {
            var window = new OpenApiOperationPickerWindow(picker);
            // ShowDialog completes only when the picker window closes, so Confirmed is read after
            // Import was pressed or the window was dismissed.
            await window.ShowDialog(Owner(owner));
            return window.Confirmed;
        });

    private static async Task<string?> OpenAsync(Func<Window?> owner, string title, FilePickerFileType type)
    {
        // The All entry lets the user leave the pattern filter and pick a file with any extension.
        var files = await Owner(owner).StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [type, FilePickerFileTypes.All],
        });
        // AllowMultiple is false, so at most the first file is used; an empty list counts as
        // cancel.
        return files.Count == 0 ? null : LocalPath(files[0]);
    }

    private static Window Owner(Func<Window?> owner) =>
        owner() ?? throw new InvalidOperationException("No window is open to show the dialog on");

    /// <summary>
    /// The view model catches InvalidOperationException around every dialog and shows this message
    /// in its status line.
    /// </summary>
    private static string LocalPath(IStorageItem item) =>
        item.TryGetLocalPath() ?? throw new InvalidOperationException($"{item.Name} is not a local file");
}
