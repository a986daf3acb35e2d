/*
 * Builds the status cell for each source row in a list: a coloured status line with an optional
 * hint subtitle beneath it, both bound to the row's view model.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MeldeDex.UI.Models;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

[ExcludeFromCodeCoverage(Justification = "Visual tree assembly; behaviour lives in McpSourceItemViewModel, covered by tests.")]
public partial class McpFunnelView : UserControl
{
    /// <summary>Found / Not checked yet / Failed / Not found, with the error or the time of the last check underneath.</summary>
    public static FuncDataTemplate<McpSourceItemViewModel> StatusTemplate { get; } = new((row, _) =>
    {
        // A null row or one whose IsNotFound is false counts as found, so only an explicitly
        // not-found row turns amber; the colour is fixed when the cell is built, unlike the bound
        // text.
        bool found = row?.IsNotFound != true;
        // The 2-pixel bottom margin spaces consecutive rows apart.
        return new Grid
        {
            Margin = new Thickness(0, 0, 0, 2),
            Children =
            {
                new StackPanel
                {
                    // The StackPanel's default vertical orientation puts the subtitle under the
                    // status line.
                    Children =
                    {
                        new TextBlock
                        {
                            // Bindings resolve against the cell's data context, so text updates
                            // follow the view model's property changes.
                            [!TextBlock.TextProperty] = new Binding("StatusLine"),
                            Foreground = found ? Brush.Parse("#3FB950") : Brush.Parse("#D29922"),
                            Margin = new Thickness(8, 0, 0, 0),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Subtitle"),
                            [!TextBlock.IsVisibleProperty] = new Binding("HasSubtitle"),
                            Classes = { "hint" },
                            Margin = new Thickness(8, 0, 0, 0),
                            MaxWidth = 600,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
            },
        };
    });
}
