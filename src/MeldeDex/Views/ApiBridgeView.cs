/*
 * Builds, in code, the data templates the bridge view uses for its lists: action buttons for each
 * manifest, editable custom-header rows, and single-line detail and name displays. Every button
 * comes from CreateGhostButton, which binds its Command to a view-model command and its
 * CommandParameter to the row's own item. That way the command receives the manifest or header
 * that was clicked. Manifest buttons reach their commands through this view's DataContext, while
 * header Remove buttons find theirs on the nearest enclosing ItemsControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MeldeDex.Views;

/// <summary>Edits a bridge's outbound API manifest — the JSON document and each private key in it.</summary>
public partial class ApiBridgeView : UserControl
{
    public ApiBridgeView() { InitializeComponent(); }

    /// <summary>Edit and Delete buttons for one manifest; both run on the view's view model with the manifest as parameter.</summary>
    internal FuncDataTemplate<object> ManifestActionsTemplate => new((_, _) => BuildManifestActions());

    /// <summary>One custom header row: name, literal value and a Remove button.</summary>
    internal static readonly FuncDataTemplate<object> HeaderRowTemplate = new((_, _) => BuildHeaderRow());

    /// <summary>A single muted, monospaced line that shows the item itself.</summary>
    internal static readonly FuncDataTemplate<object> DetailLineTemplate = new((_, _) => BuildDetailLine());

    /// <summary>A plain line that shows the item's name.</summary>
    internal static readonly FuncDataTemplate<object> NameLineTemplate = new((_, _) => BuildNameLine());

    /// <summary>
    /// This is an instance method, not static, because its bindings use this view as their Source.
    /// ManifestActionsTemplate is a getter, so each read builds a new template tied to this
    /// instance.
    /// </summary>
    private Control BuildManifestActions()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        // The view as source, not an ancestor: see RoutesView's upstream Delete button.
        var edit = CreateGhostButton("Edit", new Binding("DataContext.EditManifestCommand") { Source = this });
        edit.Margin = new Thickness(2);
        ToolTip.SetTip(edit, "Load this manifest into the editor below");
        panel.Children.Add(edit);

        var delete = CreateGhostButton("Delete", new Binding("DataContext.DeleteManifestCommand") { Source = this });
        delete.Margin = new Thickness(2);
        panel.Children.Add(delete);

        return panel;
    }

    private static Control BuildHeaderRow()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
        };

        var name = new TextBox { Margin = new Thickness(0, 0, 6, 0) };
        Grid.SetColumn(name, 0);
        // With LostFocus, the header name is written back only when the box loses focus, not on
        // every keystroke.
        name.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        ToolTip.SetTip(name, "Header name, e.g. User-Agent");
        grid.Children.Add(name);

        var value = new TextBox { Margin = new Thickness(0, 0, 6, 0) };
        Grid.SetColumn(value, 1);
        value.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        ToolTip.SetTip(value, "Literal value — this is not a manifest template, so {placeholders} are sent as-is");
        grid.Children.Add(value);

        // Resolves the command against the DataContext of the nearest ItemsControl ancestor,
        // because the row's own DataContext is the header item.
        var remove = CreateGhostButton("Remove", AncestorCommand(typeof(ItemsControl), "RemoveHeaderCommand"));
        Grid.SetColumn(remove, 2);
        remove.MinWidth = 70;
        ToolTip.SetTip(remove, "Stop sending this header on every call from this bridge.");
        grid.Children.Add(remove);

        return grid;
    }

    private static Control BuildDetailLine()
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A Binding with no path binds to the DataContext itself, so the line shows the item
        // rather than one of its properties.
        text.Bind(TextBlock.TextProperty, new Binding());
        // Binding to the resource observable keeps the foreground in step if the MutedTextBrush
        // resource changes after the line is built.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("MutedTextBrush"));
        return text;
    }

    private static Control BuildNameLine()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Button CreateGhostButton(string content, Binding command)
    {
        var button = new Button { Content = content };
        button.Classes.Add("ghost");
        button.Bind(Button.CommandProperty, command);
        // The empty path passes the row's item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Produces a binding to DataContext.commandName on the first ancestor of ancestorType,
    /// searching upward from the control that uses it.
    /// </summary>
    private static Binding AncestorCommand(System.Type ancestorType, string commandName) =>
        new("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType },
        };
}
