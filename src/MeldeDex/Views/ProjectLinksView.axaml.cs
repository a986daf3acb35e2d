/*
 * Adds one ghost-styled button per entry in ProjectLinks.All to the Links panel; each button shows
 * its label, gives its URI as the tooltip, and opens that URI when clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using MeldeDex.Helpers;

namespace MeldeDex.Views;

public partial class ProjectLinksView : UserControl
{


    public ProjectLinksView()
    {
        // This must run first, so the Links panel from the markup exists before buttons are added
        // to it.
        InitializeComponent();

        foreach (var (label, uri) in ProjectLinks.All)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 8, 6),
            };
            button.Classes.Add("ghost");
            ToolTip.SetTip(button, uri);
            Avalonia.Automation.AutomationProperties.SetName(button, label);
            // The top level is looked up on each click rather than in the constructor, because the
            // view is not yet in a window while it is being constructed.
            button.Click += (_, _) => ProjectLinks.Open(TopLevel.GetTopLevel(this), uri);
            Links.Children.Add(button);
        }
    }


}
