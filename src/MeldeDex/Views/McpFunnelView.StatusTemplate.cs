using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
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
        bool found = row?.IsNotFound != true;
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 2),
            Children =
            {
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            [!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("StatusLine"),
                            Foreground = found ? Brush.Parse("#3FB950") : Brush.Parse("#D29922"),
                            Margin = new Thickness(8, 0, 0, 0),
                        },
                        new TextBlock
                        {
                            [!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("Subtitle"),
                            [!Avalonia.Controls.TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("HasSubtitle"),
                            Classes = { "hint" },
                            Margin = new Thickness(8, 0, 0, 0),
                            MaxWidth = 600,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
            },
        };
        return grid;
    });
}
