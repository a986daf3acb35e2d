using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace MeldeDex;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>A brush of the program's theme, by its resource key.</summary>
    public static IBrush? Theme(string key) =>
        Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var value) ? value as IBrush : null;

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the desktop lifetime gets a main window, and with it the Composition.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(new Composition());

        base.OnFrameworkInitializationCompleted();
    }
}
