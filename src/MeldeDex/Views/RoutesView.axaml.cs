/*
 * Builds the routes screen in code around the content loaded from XAML. The screen has a header, a
 * routes grid with per-row details, an upstreams card, an add-route card and a status footer, laid
 * out in a two-row grid. Every control binds by path to the inherited DataContext, so lists,
 * commands, visibility flags and the status text all come from the view model. Help texts are
 * stored in the view's Resources before any builder runs, because the builders read them back
 * through FindStaticResource. Row details are built by RouteDetails.Build with a ResourceScope so
 * that their static look-ups reach the same resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using MeldeDex.Behaviors;
using MeldeDex.Core.Models;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

/// <summary>
/// Proxy routes: which local path prefix forwards to which upstream, under what
/// credential and auth-placement policy.
/// </summary>
public partial class RoutesView : UserControl
{
    public RoutesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Load fills Content from the XAML, and that control is detached by setting Content to null
    /// before it is added to the body panel, since a control can have only one parent. The help
    /// strings must be added before the builders run, because FindStaticResource checks this view's
    /// Resources first. Any key not added here, such as ProxyKeyExpiryHelpText, is resolved from
    /// the application's resources instead. Row 0 of the root grid (star height) holds the
    /// scrolling body and row 1 (Auto) holds the footer. HasNoRoutes and HasRoutes switch between
    /// the empty message and the hint plus grid.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        var overview = Content as Control; // RoutesView.axaml: header, local endpoint card, route cards
        Content = null;

        Background = FindStaticResource("BgBrush") as IBrush;

        Resources.Add("StripPrefixHelpText",
            "Strip prefix: remove the local path prefix before forwarding.\n\nON  — /app/foo/bar  is sent upstream as  /bar\nOFF — /app/foo/bar  is sent upstream as  /app/foo/bar\n\nLeave this ON unless the upstream genuinely expects the prefix in its path.");
        Resources.Add("CredentialPlacementHelpText",
            "Where the access token is put on the forwarded request.\n\nHeader — Authorization: Bearer <token>   (the default; what almost every OAuth API expects)\nBody   — a field added to the JSON object or form body\n\nQuery strings are not offered: they are written to the upstream's access log, to every intermediary's, and to browser history, so a token placed there leaks somewhere MeldeDex cannot reach.\n\nBody only works on a JSON or application/x-www-form-urlencoded body under 1 MB that declares a Content-Length; anything else is forwarded untouched and the activity log says so.");
        Resources.Add("ValuePrefixHelpText",
            "Text placed immediately before the token.\n\n\"Bearer \" (with the trailing space) produces  Authorization: Bearer <token>.\nLeave empty to send the bare token, e.g. for X-Api-Key.");
        Resources.Add("MultiCredentialHelpText",
            "A route can attach any number of credentials, in any mix of places.\n\nNone       — the request is forwarded as-is, with no token attached.\nOne        — the usual case, e.g. Authorization: Bearer <token>.\nSeveral    — e.g. a header plus two query parameters, or a header plus a body field.\n\nEntries may reuse the same credential in different places, or use different credentials side by side. Two entries may not write the same header, query parameter, or body field — the second would silently overwrite the first.");

        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0)
        };
        Grid.SetRow(scroll, 0);
        root.Children.Add(scroll);

        var body = new StackPanel { Margin = new Thickness(16) };
        scroll.Content = body;

        if (overview is not null)
            body.Children.Add(overview);
        body.Children.Add(BuildHeader());

        var noRoutes = WithClass(new TextBlock
        {
            Text = "No routes yet — add an upstream below, then map a path prefix to it."
        }, "empty");
        noRoutes.Bind(IsVisibleProperty, new Binding("HasNoRoutes"));
        body.Children.Add(noRoutes);

        var routesHint = WithClass(new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 6),
            Text = "Select a route to copy its proxy key or change how its credential is sent. Click it again to collapse."
        }, "hint");
        routesHint.Bind(IsVisibleProperty, new Binding("HasRoutes"));
        body.Children.Add(routesHint);

        body.Children.Add(BuildRoutesGrid());
        body.Children.Add(BuildUpstreamsCard());
        body.Children.Add(BuildAddRouteCard());

        root.Children.Add(BuildFooter());

        Content = root;
    }

    private Control BuildHeader()
    {
        // The grid has no column definitions, so the title and the button share one cell, and the
        // button's right alignment and fixed width keep them apart.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };

        var title = WithClass(new TextBlock
        {
            Text = "Routes",
            VerticalAlignment = VerticalAlignment.Center
        }, "section");
        header.Children.Add(title);

        var refresh = WithClass(new Button
        {
            Content = "Refresh",
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 90
        }, "ghost");
        // The command comes from the view model behind this view; the button has no parameter.
        refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        ToolTip.SetTip(refresh, "Re-read credentials, upstreams and routes from storage");
        header.Children.Add(refresh);

        return header;
    }

    private Control BuildRoutesGrid()
    {
        // Row details appear only for the selected row, and RowSelectionToggle lets a second click
        // on that row clear the selection, which collapses the details again.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Margin = new Thickness(0, 0, 0, 18),
            RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.VisibleWhenSelected,
            RowDetailsTemplate = new FuncDataTemplate<RouteItemViewModel>(BuildRouteDetails)
        };
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Routes"));
        AutomationProperties.SetAutomationId(grid, "routes.grid");
        RowSelectionToggle.SetEnable(grid, true);
        // Hidden when HasRoutes is false, leaving only the empty-state text.
        grid.Bind(IsVisibleProperty, new Binding("HasRoutes"));

        // The two star columns split the width left over after the fixed ones, but neither shrinks
        // below its minimum of 290 or 170. Their templates ignore the item argument, so the cells
        // bind through the row's DataContext.
        grid.Columns.Add(Column("LOCAL ENDPOINT", new DataGridLength(1, DataGridLengthUnitType.Star),
            new FuncDataTemplate<RouteItemViewModel>((_, _) => BuildLocalEndpointCell()), 290));
        grid.Columns.Add(Column("FORWARDS TO", new DataGridLength(1, DataGridLengthUnitType.Star),
            new FuncDataTemplate<RouteItemViewModel>((_, _) => BuildForwardsToCell()), 170));
        grid.Columns.Add(Column("PROXY KEY", new DataGridLength(150),
            new FuncDataTemplate<RouteItemViewModel>((_, _) => BuildProxyKeyCell())));
        grid.Columns.Add(Column("TOKENS SENT", new DataGridLength(220),
            new FuncDataTemplate<RouteItemViewModel>((_, _) => BuildTokensSentCell())));

        var enabledHeader = new TextBlock { Text = "ENABLED" };
        ToolTip.SetTip(enabledHeader, "Uncheck to stop serving this route without deleting it.");
        // These headers are TextBlocks rather than strings so that they can carry tooltips, which
        // is why Column accepts an object header.
        grid.Columns.Add(Column(enabledHeader, new DataGridLength(70),
            new FuncDataTemplate<RouteItemViewModel>(BuildEnabledCell)));

        var stripHeader = new TextBlock { Text = "STRIP PREFIX" };
        ToolTip.SetTip(stripHeader, FindStaticResource("StripPrefixHelpText"));
        grid.Columns.Add(Column(stripHeader, new DataGridLength(100),
            new FuncDataTemplate<RouteItemViewModel>(BuildStripPrefixCell)));
        // Indices count from the end, so with six columns present ^2 is index 4 (ENABLED) and ^1
        // is index 5 (STRIP PREFIX). These two lines must stay before the actions column is added,
        // or they would hit different columns.
        grid.Columns[^2].MinWidth = 100; // room for the headers ENABLED and STRIP PREFIX
        grid.Columns[^1].MinWidth = 130;

        // An empty header, because the column only holds the Delete button.
        grid.Columns.Add(Column("", new DataGridLength(90),
            new FuncDataTemplate<RouteItemViewModel>(BuildRouteActionsCell)));

        return grid;
    }

    private Control BuildUpstreamsCard()
    {
        var card = WithClass(new Border { Margin = new Thickness(0, 0, 0, 14) }, "card");
        var panel = new StackPanel();
        card.Child = panel;

        panel.Children.Add(WithClass(new TextBlock { Text = "Upstreams" }, "section"));

        // Two equal halves in one row; the inner margins of 6 on each side leave a 12-pixel gap
        // between the fields.
        var inputs = new UniformGrid { Columns = 2, Rows = 1, Margin = new Thickness(0, 0, 0, 8) };

        var namePanel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        namePanel.Children.Add(Label("Name"));
        var nameBox = new TextBox();
        AutomationProperties.SetAutomationId(nameBox, "routes.upstream.name");
        // Only the text is bound here; what AddUpstreamCommand does with these fields is up to the
        // view model.
        nameBox.Bind(TextBox.TextProperty, new Binding("NewUpstreamName"));
        namePanel.Children.Add(nameBox);
        inputs.Children.Add(namePanel);

        var urlPanel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
        urlPanel.Children.Add(Label("Base URL"));
        var urlBox = new TextBox();
        AutomationProperties.SetAutomationId(urlBox, "routes.upstream.baseUrl");
        urlBox.Bind(TextBox.TextProperty, new Binding("NewUpstreamBaseUrl"));
        urlPanel.Children.Add(urlBox);
        inputs.Children.Add(urlPanel);

        panel.Children.Add(inputs);

        var addUpstream = new Button
        {
            Content = "Add upstream",
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 120
        };
        AutomationProperties.SetAutomationId(addUpstream, "routes.upstream.add");
        addUpstream.Bind(Button.CommandProperty, new Binding("AddUpstreamCommand"));
        addUpstream.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(addUpstream);

        var noUpstreams = WithClass(new TextBlock { Text = "No upstreams yet." }, "empty");
        noUpstreams.Bind(IsVisibleProperty, new Binding("HasNoUpstreams"));
        panel.Children.Add(noUpstreams);

        // Shown only when HasUpstreams is true; HasNoUpstreams shows the text above instead, and
        // the row cells bind to UpstreamRecord properties.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true
        };
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Upstreams"));
        grid.Bind(IsVisibleProperty, new Binding("HasUpstreams"));
        grid.Columns.Add(Column("NAME", new DataGridLength(150),
            new FuncDataTemplate<UpstreamRecord>(BuildUpstreamNameCell)));
        grid.Columns.Add(Column("BASE URL", new DataGridLength(1, DataGridLengthUnitType.Star),
            new FuncDataTemplate<UpstreamRecord>(BuildUpstreamBaseUrlCell), 150));
        grid.Columns.Add(Column("", new DataGridLength(90),
            new FuncDataTemplate<UpstreamRecord>(BuildUpstreamActionsCell)));
        panel.Children.Add(grid);

        return card;
    }

    private Control BuildAddRouteCard()
    {
        var card = WithClass(new Border { Margin = new Thickness(0, 0, 0, 14) }, "card");
        var panel = new StackPanel();
        card.Child = panel;

        panel.Children.Add(WithClass(new TextBlock { Text = "Add route" }, "section"));
        panel.Children.Add(Label("Path prefix (e.g. /app/gmail-mcp)"));

        var prefixBox = new TextBox();
        AutomationProperties.SetAutomationId(prefixBox, "routes.editor.prefix");
        prefixBox.Bind(TextBox.TextProperty, new Binding("NewPathPrefix"));
        prefixBox.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(prefixBox);

        var pickers = new UniformGrid { Columns = 2, Rows = 1, Margin = new Thickness(0, 0, 0, 8) };

        var upstreamPanel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        upstreamPanel.Children.Add(Label("Upstream"));
        var upstreamCombo = new ComboBox();
        upstreamCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Upstreams"));
        // The upstream list is the same Upstreams collection the grid above shows, so newly added
        // upstreams appear in both places.
        upstreamCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedUpstream"));
        AutomationProperties.SetAutomationId(upstreamCombo, "routes.editor.upstream");
        upstreamCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        upstreamCombo.ItemTemplate = new FuncDataTemplate<UpstreamRecord>(BuildUpstreamItem);
        upstreamPanel.Children.Add(upstreamCombo);
        pickers.Children.Add(upstreamPanel);

        var credentialPanel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
        var credentialLabel = Label("Credential (optional)");
        ToolTip.SetTip(credentialLabel, FindStaticResource("MultiCredentialHelpText"));
        credentialPanel.Children.Add(credentialLabel);

        // The combo takes the star column and the None button the Auto column, so the button keeps
        // its 55-pixel width however wide the card gets.
        var credentialRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var credentialCombo = new ComboBox();
        Grid.SetColumn(credentialCombo, 0);
        credentialCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Credentials"));
        credentialCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCredential"));
        AutomationProperties.SetAutomationId(credentialCombo, "routes.editor.credential");
        credentialCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        credentialCombo.ItemTemplate = new FuncDataTemplate<CredentialRecord>(BuildCredentialItem);
        credentialRow.Children.Add(credentialCombo);

        var noCredential = WithClass(new Button
        {
            Content = "None",
            Width = 55,
            Margin = new Thickness(4, 0, 0, 0)
        }, "ghost");
        Grid.SetColumn(noCredential, 1);
        // The None button clears the picked credential, which also hides the placement panel
        // through HasSelectedCredential.
        noCredential.Bind(Button.CommandProperty, new Binding("ClearCredentialCommand"));
        ToolTip.SetTip(noCredential, "Create the route with no credential — requests are forwarded unauthenticated.");
        credentialRow.Children.Add(noCredential);

        credentialPanel.Children.Add(credentialRow);
        pickers.Children.Add(credentialPanel);
        panel.Children.Add(pickers);

        var expiryPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var expiryLabel = Label("Proxy key validity");
        // The key is not added in InitializeComponent, so FindStaticResource falls through to the
        // application's resources.
        ToolTip.SetTip(expiryLabel, FindStaticResource("ProxyKeyExpiryHelpText"));
        expiryPanel.Children.Add(expiryLabel);

        var expiryCombo = new ComboBox
        {
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        expiryCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProxyKeyExpiryOptions"));
        // TwoWay is set explicitly so the picked validity is written back to
        // SelectedProxyKeyExpiry.
        expiryCombo.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("SelectedProxyKeyExpiry") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(expiryCombo, FindStaticResource("ProxyKeyExpiryHelpText"));
        expiryPanel.Children.Add(expiryCombo);

        expiryPanel.Children.Add(WithClass(new TextBlock
        {
            Text = "The route gets its own key on creation — copy it from the route's row afterwards. Changeable at any time."
        }, "hint"));
        panel.Children.Add(expiryPanel);

        var stripPrefix = new CheckBox { Content = "Strip path prefix before forwarding" };
        // Binds the view model's StripPrefix for the route being created; the grid's STRIP PREFIX
        // cells bind the same name on each row item instead.
        stripPrefix.Bind(ToggleButton.IsCheckedProperty, new Binding("StripPrefix"));
        ToolTip.SetTip(stripPrefix, FindStaticResource("StripPrefixHelpText"));
        stripPrefix.Margin = new Thickness(0, 0, 0, 4);
        panel.Children.Add(stripPrefix);

        panel.Children.Add(WithClass(new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 10),
            Text = "Recommended. With this on, /app/foo/bar is forwarded upstream as /bar — the prefix is just your local label."
        }, "hint"));

        panel.Children.Add(BuildPlacementPanel());

        var preview = WithClass(new TextBlock { Margin = new Thickness(0, 0, 0, 4) }, "hint");
        // If PlacementPreview is "X", the text shows "Upstream receives: X".
        preview.Bind(TextBlock.TextProperty,
            new Binding("PlacementPreview") { StringFormat = "Upstream receives: {0}" });
        panel.Children.Add(preview);

        var moreCredentials = WithClass(new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 10),
            Text = "More credentials can be attached after the route exists — select it above and use 'Add credential'."
        }, "hint");
        ToolTip.SetTip(moreCredentials, FindStaticResource("MultiCredentialHelpText"));
        panel.Children.Add(moreCredentials);

        var addRoute = new Button
        {
            Content = "Add route",
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 100
        };
        AutomationProperties.SetAutomationId(addRoute, "routes.editor.add");
        addRoute.Bind(Button.CommandProperty, new Binding("AddRouteCommand"));
        panel.Children.Add(addRoute);

        return card;
    }

    private Control BuildPlacementPanel()
    {
        var panel = new StackPanel();
        // The whole placement section is hidden while no credential is picked, so a route without
        // a credential never shows placement fields.
        panel.Bind(IsVisibleProperty, new Binding("HasSelectedCredential"));

        var sentAs = Label("Credential is sent as");
        ToolTip.SetTip(sentAs, FindStaticResource("CredentialPlacementHelpText"));
        panel.Children.Add(sentAs);

        // Three equal columns, with outer margins only on the inner edges, so the fields are
        // evenly spaced.
        var fields = new UniformGrid { Columns = 3, Rows = 1, Margin = new Thickness(0, 0, 0, 6) };

        var placementPanel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        placementPanel.Children.Add(Label("Placement"));
        var placementCombo = new ComboBox();
        placementCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Placements"));
        placementCombo.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("SelectedPlacement") { Mode = BindingMode.TwoWay });
        placementCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        ToolTip.SetTip(placementCombo, FindStaticResource("CredentialPlacementHelpText"));
        placementPanel.Children.Add(placementCombo);
        fields.Children.Add(placementPanel);

        var namePanel = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
        var nameLabel = new TextBlock();
        // The caption is bound rather than fixed, unlike the Label helper, and gets the same
        // "label" class by hand for matching style.
        nameLabel.Bind(TextBlock.TextProperty, new Binding("PlacementNameLabel"));
        nameLabel.Classes.Add("label");
        namePanel.Children.Add(nameLabel);
        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, new Binding("PlacementName"));
        namePanel.Children.Add(nameBox);
        fields.Children.Add(namePanel);

        var prefixPanel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
        var prefixLabel = Label("Value prefix");
        ToolTip.SetTip(prefixLabel, FindStaticResource("ValuePrefixHelpText"));
        prefixPanel.Children.Add(prefixLabel);
        var prefixBox = new TextBox();
        prefixBox.Bind(TextBox.TextProperty, new Binding("ValuePrefix"));
        ToolTip.SetTip(prefixBox, FindStaticResource("ValuePrefixHelpText"));
        prefixPanel.Children.Add(prefixBox);
        fields.Children.Add(prefixPanel);

        panel.Children.Add(fields);
        return panel;
    }

    private Control BuildFooter()
    {
        // Placed in row 1 of the root grid, outside the ScrollViewer, so the status text stays
        // visible while the body scrolls.
        var footer = WithClass(new Border(), "footer");
        Grid.SetRow(footer, 1);

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        status.Classes.Add("footer");
        footer.Child = status;

        return footer;
    }

    /// <summary>
    /// Shared by both grids; MinWidth is set only when a value is passed, and otherwise the
    /// DataGrid's default minimum applies.
    /// </summary>
    private static DataGridTemplateColumn Column(object header, DataGridLength width, IDataTemplate cellTemplate, double? minWidth = null)
    {
        var column = new DataGridTemplateColumn
        {
            Header = header,
            Width = width,
            CellTemplate = cellTemplate
        };
        if (minWidth is double min)
            column.MinWidth = min;
        return column;
    }

    private static TextBlock Label(string text) => WithClass(new TextBlock { Text = text }, "label");

    /// <summary>
    /// Returns the same element so that class assignment can sit inline inside expressions and
    /// initializers.
    /// </summary>
    private static T WithClass<T>(T element, string className) where T : StyledElement
    {
        element.Classes.Add(className);
        return element;
    }

    /// <summary>
    /// Checks this view's own Resources first, then the running application's resources for its
    /// current theme variant. It returns null when there is no application or the key is found in
    /// neither place. The value is read once, so a later theme change does not update controls that
    /// already hold it.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var local))
            return local;

        var app = Application.Current;
        return app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var found) ? found : null;
    }

    /// <summary>
    /// The item argument is ignored; the details bind through the row's DataContext. The
    /// ResourceScope gives RouteDetails the view and the app as parents for its resource look-ups.
    /// </summary>
    private Control BuildRouteDetails(RouteItemViewModel item, INameScope scope) =>
        RouteDetails.Build(new ResourceScope(this));

    private static Control BuildEnabledCell(RouteItemViewModel item, INameScope scope) => CenteredCheck("Enabled");

    private static Control BuildStripPrefixCell(RouteItemViewModel item, INameScope scope) => CenteredCheck("StripPrefix");

    /// <summary>
    /// TwoWay writes a toggle straight back to the row item's property. IsReadOnly on the grid only
    /// blocks edit mode, and a cell template's controls stay clickable.
    /// </summary>
    private static CheckBox CenteredCheck(string path)
    {
        var check = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return check;
    }

    private static Control BuildRouteActionsCell(RouteItemViewModel item, INameScope scope)
    {
        var delete = WithClass(new Button { Content = "Delete", VerticalAlignment = VerticalAlignment.Center }, "ghost");
        AutomationProperties.SetAutomationId(delete, "routes.grid.delete");
        // Bound against the row item, so each route supplies its own DeleteCommand and no
        // parameter is needed.
        delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        return delete;
    }

    /// <summary>
    /// The indexer form [!Property] = binding attaches the binding inside the object initializer,
    /// relative to the cell's UpstreamRecord.
    /// </summary>
    private static Control BuildUpstreamNameCell(UpstreamRecord item, INameScope scope) =>
        new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("Name") };

    private static Control BuildUpstreamBaseUrlCell(UpstreamRecord item, INameScope scope) =>
        new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
            [!TextBlock.TextProperty] = new Binding("BaseUrl"),
        };

    /// <summary>
    /// An instance method, unlike the other cell builders, because its binding uses this view as
    /// the source.
    /// </summary>
    private Control BuildUpstreamActionsCell(UpstreamRecord item, INameScope scope)
    {
        var delete = WithClass(new Button { Content = "Delete", VerticalAlignment = VerticalAlignment.Center }, "ghost");
        AutomationProperties.SetAutomationId(delete, "routes.upstream.delete");
        // The view itself as source: a grid row re-used for another record drops its old cells, and an
        // ancestor binding in a dropped cell logs "Ancestor not found".
        delete.Bind(Button.CommandProperty, new Binding("DataContext.DeleteUpstreamCommand") { Source = this });
        // An empty Binding yields the cell's own DataContext, so the command receives the
        // UpstreamRecord of that row.
        delete.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(delete, "Refused while a route forwards to this upstream.");
        return delete;
    }

    // The picker's box builds its template for "nothing picked" too (item null): show nothing then, not "(unset)".
    private static Control BuildUpstreamItem(UpstreamRecord? item, INameScope scope) => item is null ? new TextBlock() : new TextBlock
    {
        [!TextBlock.TextProperty] = new MultiBinding { FallbackValue = "", TargetNullValue = "", StringFormat = "{0} — {1}", Bindings = { new Binding("Name"), new Binding("BaseUrl") } },
    };

    /// <summary>
    /// A null item gives an empty TextBlock, as in the upstream picker. A credential named A of
    /// kind B is shown as "A (B)", and a failed or null binding shows an empty string.
    /// </summary>
    private static Control BuildCredentialItem(CredentialRecord? item, INameScope scope) => item is null ? new TextBlock() : new TextBlock
    {
        [!TextBlock.TextProperty] = new MultiBinding { FallbackValue = "", TargetNullValue = "", StringFormat = "{0} ({1})", Bindings = { new Binding("Name"), new Binding("Kind") } },
    };

    /// <summary>Lets the row details' StaticResource look-ups (RoutesView.Templates.cs) find this view's and the App's resources.</summary>
    private sealed class ResourceScope(RoutesView view) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// The view comes first, so XAML static look-ups search this view's resources before the
        /// application's. The ! operator assumes an application is running when row details are
        /// built.
        /// </summary>
        public IEnumerable<object> Parents => [view, Application.Current!];
        /// <summary>
        /// Returns itself for any type it implements, such as IServiceProvider or the parent-stack
        /// interface, and null for every other request.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
