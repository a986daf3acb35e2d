using Avalonia.Controls;
using Avalonia.Layout;
using MeldeDex.Core.Storage;

namespace MeldeDex.Helpers;

/// <summary>The project's help and feedback links (shown by ProjectLinksView on Setup and Settings).</summary>
public static class ProjectLinks
{
    /// <summary>Where the project lives; every link below is a page of it.</summary>
    public const string Repository = "https://github.com/meldedex/meldedex";

    /// <summary>
    /// ProjectLinksView makes one button per entry, in this order.
    /// </summary>
    public static IReadOnlyList<(string Label, string Uri)> All { get; } =
    [
        ("Documentation", Repository + "#readme"),
        ("Report a problem", Repository + "/issues/new"),
        ("Questions and ideas", Repository + "/discussions"),
        ("Release notes", Repository + "/releases"),
    ];

    /// <summary>Opens <paramref name="uri"/> through the top level's launcher; when that is not
    /// possible the failure is logged and shown in a small window holding the address.</summary>
    public static async void Open(TopLevel? topLevel, string uri)
    {
        string? failure;
        try
        {
            // A null top level, or a launcher that returns false, counts as a failure.
            failure = topLevel is null ? "the window is not shown yet"
                : await topLevel.Launcher.LaunchUriAsync(new Uri(uri)) ? null
                : "no program on this system opens web addresses";
        }
        catch (Exception ex)
        {
            // A malformed address makes new Uri throw, and that message becomes the failure text.
            failure = ex.Message;
        }
        if (failure is null)
            return;

        // The error is logged before any window opens, so the log holds the address even if the
        // window never shows.
        ActivityLog.Error($"Could not open {uri}: {failure}");
        var message = new Window
        {
            Title = "Could not open the link",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => message.Close();
        message.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8,
            MaxWidth = 480,
            Children =
            {
                new TextBlock { Text = $"MeldeDex could not open the address ({failure}). Copy it into your browser:", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBox { Text = uri, IsReadOnly = true },
                close,
            },
        };
        // The message is modal only when there is an owning window. Otherwise it opens on its own.
        if (topLevel is Window owner)
            await message.ShowDialog(owner);
        else
            message.Show();
    }
}
