/*
 * Builds the whole API-bridge screen in code rather than markup, with every control bound by
 * property name to whatever DataContext the view receives. InitializeComponent first registers
 * four help strings as resources, then stacks a header, an enable switch, the bridge grid and
 * three cards into a scrolling column above a status footer. Each card is made by its own builder.
 * They share the CodeFont field and the StaticResource lookup, which reads resources once, at
 * construction time. Visibility throughout follows paired flags such as HasBridges/HasNoBridges
 * and IsEditing/!IsEditing, so each pair shows one of two alternatives.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MeldeDex.Behaviors;
using MeldeDex.Core.Models;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

/// <summary>
/// Turns an API route into an MCP tool surface.
/// </summary>
public partial class ApiBridgeView : UserControl
{
    /// <summary>
    /// Shared by the client-entry box and the manifest editor; the comma list is a fallback chain,
    /// so Consolas is used where Cascadia Code is not installed.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Cascadia Code, Consolas");

    /// <summary>
    /// The help strings must be added to Resources before any StaticResource call that names them,
    /// because StaticResource reads the value once rather than tracking it. Moving these Add calls
    /// below the controls would leave those tooltips null.
    /// </summary>
    private void InitializeComponent()
    {
        Background = StaticResource("BgBrush") as IBrush;

        Resources.Add("BridgeHelpText", "A bridge turns one API you already proxy into an MCP endpoint an agent can drive.\n\nYou describe the API's operations as tools in a manifest. Each tool call becomes one HTTP request through the route you pick, so that route's credential is attached exactly as it is for any other call — you never put a token in the manifest.");
        Resources.Add("BridgeRouteHelpText", "The route every tool of this bridge calls through.\n\nTool paths are written relative to that route's prefix, and the route's credential is what they spend. One route per bridge keeps \"which token did this call use\" answerable by looking at the bridge rather than at each tool.");
        Resources.Add("ManifestHelpText", "The manifest: JSON describing what this API offers.\n\ntools     — each with a name, a JSON Schema for its arguments, and the HTTP request to make. A tool may declare several variants instead of one request, and the model picks between them.\nprompts   — reusable instructions, served as MCP prompts.\nskills    — markdown documents served as MCP resources, for how to get something done with these tools.\ninstructions — a note shown to the agent when it connects.\n\nLoad the sample to see all of it working, then edit it for your own API.");
        Resources.Add("VariantHelpText", "Several near-identical endpoints presented as one tool.\n\nThe tool declares \"variantBy\" naming an argument, and \"variants\" keyed by the values that argument can take. The argument's enum in the schema is how the model learns its choices, so it must list exactly the variants that exist.\n\nAn agent choosing between one tool's three values does better than the same agent choosing between three tools whose descriptions differ by a word.");

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(BuildHeader());
        content.Children.Add(new CheckBox
        {
            Content = "Enable API bridges",
            [!ToggleButton.IsCheckedProperty] = new Binding("BridgesEnabled"),
            [AutomationProperties.AutomationIdProperty] = "bridges.enabled",
            [ToolTip.TipProperty] = StaticResource("BridgeHelpText"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        content.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 16),
            Text = "Off by default, and separate from the MCP funnel switch. A bridge turns one of your routes into a tool surface an agent can drive, which is a different grant from pooling MCP servers.",
        });
        content.Children.Add(new TextBlock { Text = "Bridges", Classes = { "section" } });
        content.Children.Add(new TextBlock
        {
            Classes = { "empty" },
            Text = "No bridges yet — pick a route below, load the sample manifest, and edit it for that API.",
            [!Visual.IsVisibleProperty] = new Binding("HasNoBridges"),
        });
        content.Children.Add(new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasBridges"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "hint" },
                    Text = "Each bridge has its own proxy key — only that key opens it, and the key of the route it calls does not. Send it as the X-Proxy-Key header. An agent handed this key reaches the operations in the manifest and nothing else that route serves.",
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Margin = new Thickness(0, 0, 0, 6),
                    Text = "Select a bridge to show its key and the entry to paste into a client. Click it again to hide them.",
                },
            },
        });
        content.Children.Add(BuildBridgeGrid());
        content.Children.Add(BuildDetailCard());
        content.Children.Add(BuildManifestCard());
        content.Children.Add(BuildFormCard());

        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        root.Children.Add(new ScrollViewer
        {
            [Grid.RowProperty] = 0,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0),
            Content = content,
        });
        root.Children.Add(new Border
        {
            [Grid.RowProperty] = 1,
            Classes = { "footer" },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("StatusText"),
                Classes = { "footer" },
            },
        });
        Content = root;
    }

    /// <summary>
    /// Tries the control's own resource lookup first and falls back to the application's resources.
    /// The result is null when neither finds the key, or when no application exists. Callers cast
    /// with "as", so a missing or wrongly typed resource becomes a null brush or template rather
    /// than an exception.
    /// </summary>
    private object? StaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// The title and the Refresh button share the single cell of a Grid with no column definitions.
    /// The button's right alignment is what keeps it from covering the left-aligned title.
    /// </summary>
    private static Control BuildHeader()
    {
        var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        header.Children.Add(new TextBlock
        {
            Text = "API to MCP",
            Classes = { "section" },
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new Button
        {
            Content = "Refresh",
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 90,
            Classes = { "ghost" },
            [!Button.CommandProperty] = new Binding("RefreshCommand"),
            [AutomationProperties.AutomationIdProperty] = "bridges.refresh",
            [ToolTip.TipProperty] = "Re-read bridges and routes from storage",
        });
        return header;
    }

    private Control BuildBridgeGrid()
    {
        // Read-only with hand-built columns. Its selection is two-way bound to SelectedBridge,
        // which drives the detail card's visibility and contents.
        var grid = new DataGrid
        {
            [!DataGrid.ItemsSourceProperty] = new Binding("Bridges"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedBridge"),
            [AutomationProperties.AutomationIdProperty] = "bridges.grid",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Margin = new Thickness(0, 0, 0, 18),
            [!Visual.IsVisibleProperty] = new Binding("HasBridges"),
        };
        // Turns on the RowSelectionToggle attached behaviour from MeldeDex.Behaviors for this grid
        // only.
        RowSelectionToggle.SetEnable(grid, true);

        // The only star-sized column, so it takes whatever width the fixed columns leave. Those
        // columns total 130+170+140+104+150 = 694 pixels, and MinWidth keeps the endpoint at 240
        // or more when the window is narrow.
        var endpointColumn = BridgeColumn("LOCAL ENDPOINT", new DataGridLength(1, DataGridLengthUnitType.Star), CellTemplates.EndpointCell);
        endpointColumn.MinWidth = 240;
        grid.Columns.Add(endpointColumn);
        grid.Columns.Add(BridgeColumn("ROUTE", new DataGridLength(130), CellTemplates.RouteCell));
        grid.Columns.Add(BridgeColumn("MANIFEST", new DataGridLength(170), CellTemplates.NoteWithDiagnosticCell));
        grid.Columns.Add(BridgeColumn("PROXY KEY", new DataGridLength(140), CellTemplates.ProxyKeyCell));
        grid.Columns.Add(BridgeColumn("ENABLED", new DataGridLength(104), CellTemplates.EnabledCell));
        // Header is left blank. BuildManifestActions is passed as an instance method group, unlike
        // the static CellTemplates factories used by the other columns.
        grid.Columns.Add(BridgeColumn("", new DataGridLength(150), BuildManifestActions));
        return grid;
    }

    /// <summary>
    /// The template ignores the item and namescope it is given and calls buildCell once per cell.
    /// This gives each row a fresh control tree, since one control cannot have two parents. The
    /// cell then binds against its row's ApiBridgeItemViewModel through its DataContext.
    /// </summary>
    private static DataGridTemplateColumn BridgeColumn(string header, DataGridLength width, Func<Control> buildCell) =>
        new()
        {
            Header = header,
            Width = width,
            CellTemplate = new FuncDataTemplate<ApiBridgeItemViewModel>((_, _) => buildCell()),
        };

    /// <summary>
    /// Every binding here reads through SelectedBridge. The whole card is hidden when
    /// HasSelectedBridge is false, so the null-conditional paths only matter during the moment the
    /// selection changes.
    /// </summary>
    private Control BuildDetailCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SelectedBridgeTitle"),
            Classes = { "section" },
        });
        // Renders the selected bridge's key through a template found by StaticResource. If no
        // template with that key resolves, the content falls back to default display.
        panel.Children.Add(new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding("SelectedBridge?.ProxyKey"),
            ContentTemplate = StaticResource("ProxyKeyEditorTemplate") as IDataTemplate,
        });
        panel.Children.Add(new ContentControl
        {
            Margin = new Thickness(0, 10, 0, 0),
            [!ContentControl.ContentProperty] = new Binding("SelectedBridge?.FilterProfile"),
            ContentTemplate = StaticResource("FilterProfilePickerTemplate") as IDataTemplate,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "MCP client entry",
            Classes = { "label" },
            Margin = new Thickness(0, 10, 0, 0),
            [ToolTip.TipProperty] = "Paste into your client's MCP config. The key travels in the X-Proxy-Key header — it is not read from the URL.",
        });
        // OneWay is required here. A TextBox Text binding would otherwise try to write back to
        // ClientEntry, and the box is only for selecting and copying the snippet.
        panel.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("SelectedBridge?.ClientEntry") { Mode = BindingMode.OneWay },
            IsReadOnly = true,
            FontFamily = CodeFont,
            FontSize = 11,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            Foreground = StaticResource("AccentBrush") as IBrush,
        });
        panel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Text = "Press Show above to reveal the key inside this snippet before copying it.",
        });
        // Rebinding DataContext to SelectedBridge makes "Headers" and "AddHeaderCommand" resolve
        // on the selected bridge item itself, not on the page-level context.
        panel.Children.Add(new StackPanel
        {
            [!DataContextProperty] = new Binding("SelectedBridge"),
            Margin = new Thickness(0, 14, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "Custom headers",
                    Classes = { "section" },
                    [ToolTip.TipProperty] = "Sent on every call this bridge makes, ahead of whatever a tool's own manifest sets for the same name. Use this for a header the whole API demands unconditionally, such as User-Agent.",
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Headers"),
                    ItemTemplate = HeaderRowTemplate,
                },
                new Button
                {
                    Content = "Add header",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 100,
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("AddHeaderCommand"),
                },
            },
        });

        return new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 14),
            [!Visual.IsVisibleProperty] = new Binding("HasSelectedBridge"),
            Child = panel,
        };
    }

    /// <summary>
    /// Unlike the detail card, this card has no visibility binding, so the editor is always on
    /// screen whether or not a bridge is selected or being edited.
    /// </summary>
    private Control BuildManifestCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Manifest",
            Classes = { "section" },
            [ToolTip.TipProperty] = StaticResource("ManifestHelpText"),
        });
        // All five buttons only forward to commands; whatever they load, import or save is handled
        // behind those commands.
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new Button
                {
                    Content = "Load sample",
                    Width = 110,
                    Margin = new Thickness(0, 0, 6, 0),
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("LoadSampleCommand"),
                    [AutomationProperties.AutomationIdProperty] = "bridges.loadSample",
                    [ToolTip.TipProperty] = "Fill the editor with a worked example using every part of the format",
                },
                new Button
                {
                    Content = "Import file…",
                    Width = 110,
                    Margin = new Thickness(0, 0, 6, 0),
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("ImportManifestCommand"),
                    [ToolTip.TipProperty] = "Read a .json manifest into the editor",
                },
                new Button
                {
                    Content = "Import OpenAPI…",
                    MinWidth = 130,
                    Margin = new Thickness(0, 0, 6, 0),
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("ImportOpenApiCommand"),
                    [ToolTip.TipProperty] = "Convert an OpenAPI 3.0/3.1 or Swagger 2.0 spec (JSON or YAML) into a manifest draft — review it before saving, it is not pre-validated for your route",
                },
                new Button
                {
                    Content = "Save sample…",
                    MinWidth = 110,
                    Margin = new Thickness(0, 0, 6, 0),
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("SaveSampleCommand"),
                    [ToolTip.TipProperty] = "Write the sample manifest to disk to edit it elsewhere",
                },
                new Button
                {
                    Content = "Cancel edit",
                    Width = 100,
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("CancelEditCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsEditing"),
                },
            },
        });
        // Two-way bound to ManifestText. AcceptsTab makes Tab insert a tab character instead of
        // moving focus, for indenting JSON. The height grows from 180 to 320 pixels and then
        // scrolls.
        panel.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("ManifestText"),
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            [AutomationProperties.AutomationIdProperty] = "bridges.manifest",
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            MinHeight = 180,
            MaxHeight = 320,
            FontFamily = CodeFont,
            FontSize = 11,
            [ToolTip.TipProperty] = StaticResource("ManifestHelpText"),
        });

        var status = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ManifestStatus"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Classes = { "status" },
        };
        // Adds the "ok" style class while ManifestIsValid is true and removes it otherwise, so one
        // status line can be styled for both outcomes. The anchor argument is passed as null!.
        status.BindClass("ok", new Binding("ManifestIsValid"), null!);
        panel.Children.Add(status);

        // The preview label and list both hide whenever ManifestIsValid is false, so an invalid
        // draft shows only the status message above.
        panel.Children.Add(new TextBlock
        {
            Text = "What this would serve",
            Classes = { "label" },
            Margin = new Thickness(0, 10, 0, 0),
            [ToolTip.TipProperty] = StaticResource("VariantHelpText"),
            [!Visual.IsVisibleProperty] = new Binding("ManifestIsValid"),
        });
        panel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("ManifestPreview"),
            Margin = new Thickness(0, 2, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("ManifestIsValid"),
            ItemTemplate = DetailLineTemplate,
        });

        return new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 14),
            Child = panel,
        };
    }

    /// <summary>
    /// One form serves both creating and editing. While IsEditing is true, the name, slug, route
    /// and expiry inputs are hidden and only the notice, the switch-back button and the save button
    /// remain. This matches the notice that those fields do not change on save.
    /// </summary>
    private Control BuildFormCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("FormTitle"),
            Classes = { "section" },
        });
        // Shown beside the form rather than replacing it, so the inputs stay visible even when
        // there is no route to pick.
        panel.Children.Add(new TextBlock
        {
            Classes = { "empty" },
            Text = "No routes yet — add one on the Routes tab first. A bridge calls through a route, and that route's credential is what its tools spend.",
            [!Visual.IsVisibleProperty] = new Binding("HasNoRoutes"),
        });
        panel.Children.Add(new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsEditing"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "hint" },
                    Margin = new Thickness(0, 0, 0, 8),
                    Text = "Saving replaces this bridge's tool definitions. Its name, endpoint, route, and proxy key stay exactly as they are, and agents see the new tools on their next call.",
                },
                new Button
                {
                    Content = "Add a different bridge instead",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MinWidth = 200,
                    Margin = new Thickness(0, 0, 0, 10),
                    Classes = { "ghost" },
                    [!Button.CommandProperty] = new Binding("CancelEditCommand"),
                    [ToolTip.TipProperty] = "Stops editing and empties the editor, without changing this bridge",
                },
            },
        });

        // Two equal star columns. Each side gives 6 pixels of margin toward the middle, which
        // makes a 12-pixel gutter; routeRow below uses the same layout so the fields line up.
        var nameRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        nameRow.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 0, 6, 0),
            Children =
            {
                new TextBlock { Text = "Name", Classes = { "label" } },
                new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("NewBridgeName"),
                    [AutomationProperties.AutomationIdProperty] = "bridges.name",
                },
            },
        });
        nameRow.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(6, 0, 0, 0),
            Children =
            {
                new TextBlock
                {
                    // The tooltip states the fallback: a blank slug is derived from the name, so
                    // an empty value here is expected input.
                    Text = "Endpoint slug (optional)",
                    Classes = { "label" },
                    [ToolTip.TipProperty] = "The last path segment of /api-mcp/… — derived from the name when left blank.",
                },
                new TextBox { [!TextBox.TextProperty] = new Binding("NewBridgeSlug") },
            },
        });

        var routeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        routeRow.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 0, 6, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "Route",
                    Classes = { "label" },
                    [ToolTip.TipProperty] = StaticResource("BridgeRouteHelpText"),
                },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Routes"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedRoute"),
                    [AutomationProperties.AutomationIdProperty] = "bridges.route",
                    [ToolTip.TipProperty] = StaticResource("BridgeRouteHelpText"),
                    ItemTemplate = NameLineTemplate,
                },
            },
        });
        routeRow.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(6, 0, 0, 0),
            Children =
            {
                new TextBlock
                {
                    // ProxyKeyHelpText is not one of the four strings added in
                    // InitializeComponent. It is resolved through StaticResource's wider lookup,
                    // and the tooltip is null if nothing defines it.
                    Text = "Key expiry",
                    Classes = { "label" },
                    [ToolTip.TipProperty] = StaticResource("ProxyKeyHelpText"),
                },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("KeyExpiryOptions"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedKeyExpiry"),
                },
            },
        });

        // The "!" prefix negates IsEditing, so these inputs appear exactly when the editing notice
        // above is hidden.
        panel.Children.Add(new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("!IsEditing"),
            Children =
            {
                nameRow,
                routeRow,
                new TextBlock
                {
                    Classes = { "hint" },
                    Margin = new Thickness(0, 0, 0, 8),
                    Text = "Tool paths are relative to the route's prefix, and the route's credential is attached automatically. Never put a token in a manifest.",
                },
            },
        });
        // One button for both modes. Its caption comes from SaveButtonText and its action from
        // SaveCommand, so the difference between creating and updating lives behind those
        // bindings.
        panel.Children.Add(new Button
        {
            [!ContentControl.ContentProperty] = new Binding("SaveButtonText"),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 150,
            [AutomationProperties.AutomationIdProperty] = "bridges.save",
            [!Button.CommandProperty] = new Binding("SaveCommand"),
        });

        return new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 14),
            Child = panel,
        };
    }
}
