using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

public partial class SettingsView : UserControl
{
    /// <summary>The integrity panel's rows are the XAML templates (resources of this view).</summary>
    private static Control BuildOrphanItemRow(IServiceProvider serviceProvider) => BuildRow(serviceProvider, "PendingChangeTemplate");

    private static Control BuildVaultItemRow(IServiceProvider serviceProvider) => BuildRow(serviceProvider, "SavedEntryTemplate");

    private static Control BuildMissingItemRow(IServiceProvider serviceProvider) => BuildRow(serviceProvider, "ConfigEntryTemplate");

    private static Control BuildRow(IServiceProvider serviceProvider, string key)
    {
        // The provider must hand back this view; ViewServices returns it only when the requested
        // type matches, and the cast relies on that.
        var view = (SettingsView)serviceProvider.GetService(typeof(SettingsView))!;
        // Builds a new control on each call, passing no data item; the key must name a data
        // template among this view's resources.
        return ((IDataTemplate)view.Resources[key]!).Build(null)!;
    }

    /// <summary>What PopulateLayout's builders get: the view, whose resources hold the row templates.</summary>
    private sealed class ViewServices(SettingsView view) : IServiceProvider
    {
        /// <summary>
        /// IsInstanceOfType matches SettingsView and also any base type or interface it has, such
        /// as UserControl or object.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(view) ? view : null;
    }

    /// <summary>Export asks where to save through this view's window (the newest view's: MainWindow makes new ones).</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Reassigned on every data context change, so the most recently attached view's picker is
        // the one the view model calls.
        if (DataContext is SettingsViewModel viewModel)
            viewModel.PickSavePath = PickSavePathAsync;
    }

    private async Task<string?> PickSavePathAsync(string suggestedName)
    {
        // Before the view is attached to a window there is no top level, so export fails here.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider
            ?? throw new InvalidOperationException("The Settings tab is not in a window.");
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the client certificate",
            SuggestedFileName = suggestedName,
            DefaultExtension = "pfx",
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType("PKCS#12 certificate") { Patterns = ["*.pfx"] }],
        });
        // A null file means the dialog was cancelled.
        if (file is null)
            return null;
        // TryGetLocalPath gives null for a storage item without a local path, which is then raised
        // as an error.
        return file.TryGetLocalPath() ?? throw new InvalidOperationException("Choose a folder on this computer.");
    }
}
