/*
 * Builds, mostly in code, the page that manages MCP funnels and their sources. The page stacks a
 * header, the funnel grid, a details card for the selected funnel, an add-funnel form, the source
 * grid and an add-source form in a scrolling column above a status footer. The markup is loaded
 * first because several source-grid cells and the per-source selection template are taken from its
 * resources. Every binding without an explicit source resolves against the inherited DataContext,
 * so the page view model supplies the lists, flags, commands and form fields, while grid cells and
 * item templates bind to each row's item view model. Brushes, templates and help texts are
 * attached through resource observables rather than read once.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MeldeDex.Behaviors;
using MeldeDex.Core.Models;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

/// <summary>
/// MCP funnels. Each funnel is one local MCP endpoint that pools the tools of
/// several MCP sources — reached through a credentialed route, a plain URL or an
/// API bridge — and exposes only the tools picked for it, behind its own proxy key.
/// </summary>
public partial class McpFunnelView : UserControl
{
    /// <summary>
    /// Shared star width: a column using it takes a share of whatever width the fixed columns
    /// leave. The funnel endpoint column and the source name and status columns use it, each with
    /// its own minimum width.
    /// </summary>
    private static readonly DataGridLength Star = new(1, DataGridLengthUnitType.Star);

    public McpFunnelView() => InitializeComponent();

    /// <summary>
    /// Order matters here: the markup is loaded before anything reads its resources, because the
    /// SelectionGroupTemplate entry is taken from the markup's SelectionGroups resource. The help
    /// texts are stored as resources so tooltips and help labels can refer to them by key. The body
    /// scrolls vertically only, so it is laid out at the view's width instead of growing sideways.
    /// The two-row grid (star, then auto) keeps the status footer, bound to StatusText, pinned
    /// below the scrolling area. Assigning Content at the end replaces whatever content the markup
    /// itself set.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        SetResource(this, BackgroundProperty, "BgBrush");

        Resources.Add("FunnelHelpText", "A funnel is one local MCP endpoint that pools several MCP servers and exposes only the tools you pick.\n\nPoint one AI agent at each funnel. The agent sees a single server offering exactly the tools you allowed, drawn from as many upstreams as you like.");
        Resources.Add("SourceKindHelpText", "Where this MCP server lives.\n\nRoute (credentialed) — an MCP server reached through one of your routes on the Routes tab. The route's OAuth token is attached automatically, so authenticated servers work with no extra setup.\nURL (no auth)        — any MCP server that needs no credential.\nAPI bridge           — one of your own bridges from the API to MCP tab. Its tools reach this funnel like any other source's, and the credential is attached one hop further along, by the route the bridge calls.");
        Resources.Add("AliasHelpText", "Prefixes every name this source contributes, so two servers offering a \"search\" tool stay distinguishable.\n\nA tool called \"create_issue\" from a source aliased \"gh\" reaches the agent as \"gh__create_issue\".\n\nPrefixing is always on: a name that changed whenever an unrelated source was added would break agent prompts that referred to it.");
        Resources.Add("TransportHelpText", "How to speak to this server.\n\nAuto            — probe for streamable HTTP, fall back to HTTP+SSE. Right for almost everything.\nStreamable HTTP — the current transport.\nSSE             — deprecated by the MCP spec and scheduled for removal. Pick it only for a server that implements nothing else.");
        Resources.Add("SelectionModeHelpText", "How the ticks below are read.\n\nAll     — everything this source offers, including anything it gains later.\nInclude — only what is ticked. A tool the server adds later stays hidden until you pick it.\nExclude — everything except what is ticked. A tool the server adds later is exposed immediately.\n\nUse Include to grant a known set, Exclude to revoke a few from an otherwise trusted server.");
        Resources.Add("SelectionGroupTemplate", CreateSelectionGroupTemplate());

        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(BuildHeader());
        body.Children.AddRange(BuildFunnelList());
        body.Children.Add(BuildFunnelDetails());
        body.Children.Add(BuildAddFunnelCard());
        body.Children.AddRange(BuildSourceList());
        body.Children.Add(BuildAddSourceCard());

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0),
            Content = body,
        };
        Grid.SetRow(scroll, 0);

        var status = StyledText(null, "footer");
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        var footer = new Border { Child = status };
        footer.Classes.Add("footer");
        Grid.SetRow(footer, 1);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { scroll, footer },
        };
    }

    /// <summary>
    /// Title and Refresh share the grid's single cell, and only their alignments separate them: the
    /// title runs from the left, vertically centred, and the button is pinned right at a fixed
    /// width of 90.
    /// </summary>
    private static Grid BuildHeader()
    {
        var title = StyledText("MCP Funnel", "section");
        title.VerticalAlignment = VerticalAlignment.Center;

        var refresh = new Button { Content = "Refresh", HorizontalAlignment = HorizontalAlignment.Right, Width = 90 };
        refresh.Classes.Add("ghost");
        AutomationProperties.SetAutomationId(refresh, "funnels.refresh");
        refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        ToolTip.SetTip(refresh, "Re-read sources, funnels, and routes from storage");

        return new Grid { Margin = new Thickness(0, 0, 0, 6), Children = { title, refresh } };
    }

    /// <summary>
    /// Returns loose controls for the caller to add in order: the enable switch and its hint, the
    /// Funnels heading, then the empty message, the hints and the grid. The empty message follows
    /// HasNoFunnels, while the hints and the grid follow HasFunnels. These are two separate
    /// view-model flags, not one flag and its negation.
    /// </summary>
    private Control[] BuildFunnelList()
    {
        var enable = new CheckBox { Content = "Enable MCP funnel", Margin = new Thickness(0, 0, 0, 4) };
        // IsChecked binds in the check box's default mode, so toggling it writes IsFunnelEnabled
        // back to the view model.
        enable.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFunnelEnabled"));
        AutomationProperties.SetAutomationId(enable, "funnels.enable");
        SetResource(enable, ToolTip.TipProperty, "FunnelHelpText");

        var offHint = StyledText("Off by default. A funnel lets one caller reach several upstreams — and their OAuth grants — through a single path, so it stays dark until you ask for it.", "hint");
        offHint.Margin = new Thickness(0, 0, 0, 16);

        var empty = StyledText("No funnels yet — add a source below, then create a funnel and pick what it exposes.", "empty");
        empty.Bind(IsVisibleProperty, new Binding("HasNoFunnels"));

        var keyHint = StyledText("Each funnel has its own proxy key — only that key opens it, and no route's key does. Send it as the X-Proxy-Key header; that header is the only place the key is read from, and a ?proxy_key= query parameter is ignored and stripped. Without it the endpoint answers 403.", "hint");
        keyHint.Margin = new Thickness(0, 0, 0, 6);
        var hints = new StackPanel
        {
            Children =
            {
                StyledText("Select a funnel to choose which sources it pools and which of their tools it exposes. Click it again to collapse.", "hint"),
                keyHint,
            },
        };
        hints.Bind(IsVisibleProperty, new Binding("HasFunnels"));

        // The grid is read-only because every changeable value lives in template cells bound to
        // the row item. Selection binds to SelectedFunnel, the property that all paths in the
        // details card start from.
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(0, 0, 0, 18) };
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Funnels"));
        grid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedFunnel"));
        AutomationProperties.SetAutomationId(grid, "funnels.grid");
        // Attaches the row behaviour that the "click it again to collapse" hint above relies on.
        RowSelectionToggle.SetEnable(grid, true);
        grid.Bind(IsVisibleProperty, new Binding("HasFunnels"));
        // Each column's cells come from a builder wrapped in a FuncDataTemplate typed to
        // McpFunnelItemViewModel, so every row gets fresh controls bound to its own funnel item.
        // 260 is this column's minimum width.
        grid.Columns.Add(Column("LOCAL ENDPOINT", Star, Template<McpFunnelItemViewModel>(BuildFunnelEndpointCell), 260));
        grid.Columns.Add(Column("POOLS", new DataGridLength(110), Template<McpFunnelItemViewModel>(BuildFunnelPoolsCell)));
        grid.Columns.Add(Column("PROXY KEY", new DataGridLength(150), Template<McpFunnelItemViewModel>(BuildFunnelProxyKeyCell)));
        grid.Columns.Add(Column(TippedHeader("ENABLED", "Uncheck to stop serving this endpoint without deleting it."), new DataGridLength(70), Template<McpFunnelItemViewModel>(BuildFunnelEnabledCell)));
        grid.Columns.Add(Column("", new DataGridLength(90), Template<McpFunnelItemViewModel>(BuildFunnelActionsCell)));
        // Index 3 is the ENABLED column (endpoint, pools, proxy key, enabled, actions), so this
        // replaces the width of 70 it was created with by 110.
        grid.Columns[3].Width = new DataGridLength(110); // room for the ENABLED header

        return [enable, offHint, StyledText("Funnels", "section"), empty, hints, grid];
    }

    /// <summary>
    /// Details for the selected funnel: the key editor, the client config snippet, the funnel-wide
    /// filter profile and the per-source pooling list. Every path starts at SelectedFunnel or a
    /// property derived from it. The whole card is hidden through HasSelectedFunnel.
    /// </summary>
    private Border BuildFunnelDetails()
    {
        var title = StyledText(null, "section");
        title.Bind(TextBlock.TextProperty, new Binding("SelectedFunnelTitle"));

        var reloadHint = StyledText("Changes apply to the agent's next call — no reconnect needed.", "hint");
        reloadHint.Margin = new Thickness(0, 0, 0, 10);

        var keyEditor = new ContentControl();
        // The key object itself becomes the content. ProxyKeyEditorTemplate, looked up by key
        // through the resource tree, turns it into the editor.
        keyEditor.Bind(ContentControl.ContentProperty, new Binding("SelectedFunnel?.ProxyKey"));
        SetResource(keyEditor, ContentControl.ContentTemplateProperty, "ProxyKeyEditorTemplate");

        var entryLabel = StyledText("MCP client entry", "label");
        entryLabel.Margin = new Thickness(0, 10, 0, 0);
        ToolTip.SetTip(entryLabel, "Paste into your client's MCP config. The key travels in the X-Proxy-Key header — it is not read from the URL.");

        var entry = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
            FontSize = 11,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
        };
        // OneWay is set explicitly because a TextBox's Text otherwise binds two-way, and this
        // snippet only mirrors McpClientEntry. NoWrap plus the automatic horizontal scroll bar
        // keeps each line of the multi-line snippet intact.
        entry.Bind(TextBox.TextProperty, new Binding("SelectedFunnel?.McpClientEntry") { Mode = BindingMode.OneWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(entry, ScrollBarVisibility.Auto);
        SetResource(entry, TemplatedControl.ForegroundProperty, "AccentBrush");

        var entryHint = StyledText("Press Show above to reveal the key inside this snippet before copying it. A client that cannot set request headers cannot reach a funnel — the key is never read from the URL.", "hint");
        entryHint.Margin = new Thickness(0, 0, 0, 10);

        var profilePicker = new ContentControl();
        // The funnel-wide filter profile. Each pooled source's entry reuses the same
        // FilterProfilePickerTemplate for its own profile.
        profilePicker.Bind(ContentControl.ContentProperty, new Binding("SelectedFunnel?.FilterProfile"));
        SetResource(profilePicker, ContentControl.ContentTemplateProperty, "FilterProfilePickerTemplate");

        var profileHint = StyledText("Applies to every upstream below unless one has its own profile — open an upstream to choose one for it.", "hint");
        profileHint.Margin = new Thickness(0, 2, 0, 10);
        profileHint.TextWrapping = TextWrapping.Wrap;

        // One entry per item in SelectedFunnelSources, each built by BuildFunnelSourceItem against
        // a McpFunnelSourceItemViewModel.
        var sources = new ItemsControl { ItemTemplate = Template<McpFunnelSourceItemViewModel>(BuildFunnelSourceItem) };
        sources.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedFunnelSources"));

        var card = Card(new StackPanel
        {
            Children =
            {
                title,
                reloadHint,
                keyEditor,
                entryLabel,
                entry,
                entryHint,
                Separator(),
                profilePicker,
                profileHint,
                Separator(),
                sources,
            },
        });
        card.Bind(IsVisibleProperty, new Binding("HasSelectedFunnel"));
        return card;
    }

    /// <summary>
    /// Static because everything it needs comes through bindings to the page view model, never from
    /// this view's own members.
    /// </summary>
    private static Border BuildAddFunnelCard()
    {
        var name = new TextBox();
        AutomationProperties.SetAutomationId(name, "funnels.funnel.name");
        name.Bind(TextBox.TextProperty, new Binding("NewFunnelName"));

        var slug = new TextBox();
        AutomationProperties.SetAutomationId(slug, "funnels.funnel.slug");
        slug.Bind(TextBox.TextProperty, new Binding("NewFunnelSlug"));
        ToolTip.SetTip(slug, "Last part of the URL, e.g. /mcp/coding-agent. Derived from the name if left blank.");

        var expiry = new ComboBox { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        expiry.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProxyKeyExpiryOptions"));
        // The expiry choice is written back two-way. Its tooltip key, ProxyKeyExpiryHelpText, is
        // not added in InitializeComponent, so it resolves through the markup's resources or the
        // resource tree above this view.
        expiry.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewFunnelProxyKeyExpiry") { Mode = BindingMode.TwoWay });
        SetResource(expiry, ToolTip.TipProperty, "ProxyKeyExpiryHelpText");

        var add = new Button { Content = "Add funnel", HorizontalAlignment = HorizontalAlignment.Left, Width = 110 };
        AutomationProperties.SetAutomationId(add, "funnels.funnel.add");
        add.Bind(Button.CommandProperty, new Binding("AddFunnelCommand"));

        return Card(new StackPanel
        {
            Children =
            {
                StyledText("Add funnel", "section"),
                Pair(Field(Label("Name"), name), Field(Label("Endpoint slug (optional)"), slug)),
                new StackPanel
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        HelpLabel("Proxy key validity", "ProxyKeyExpiryHelpText"),
                        expiry,
                        StyledText("The funnel gets its own key on creation — copy it from the panel above after selecting the funnel. Changeable at any time.", "hint"),
                    },
                },
                add,
            },
        });
    }

    /// <summary>
    /// The MCP sources in the multi-tool catalog: one row per source, each with a Refresh
    /// (re-read its tools, resources and prompts) and a Delete action.
    /// </summary>
    private Control[] BuildSourceList()
    {
        var title = StyledText("Sources", "section");
        title.VerticalAlignment = VerticalAlignment.Center;

        // Both labels sit in one panel cell. One binds to IsRunning and the other to its negation,
        // so exactly one is visible, and the fixed width of 100 keeps the button steady as they
        // swap.
        var idle = new TextBlock { Text = "Refresh all" };
        idle.Bind(IsVisibleProperty, new Binding("!RefreshAllSourcesCommand.IsRunning"));
        var busy = new TextBlock { Text = "Checking…" };
        busy.Bind(IsVisibleProperty, new Binding("RefreshAllSourcesCommand.IsRunning"));

        var refreshAll = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 100,
            Content = new Panel { Children = { idle, busy } },
        };
        refreshAll.Classes.Add("ghost");
        AutomationProperties.SetAutomationId(refreshAll, "funnels.refreshAllSources");
        refreshAll.Bind(Button.CommandProperty, new Binding("RefreshAllSourcesCommand"));
        ToolTip.SetTip(refreshAll, "Connect to every enabled source and re-read the tools it offers");

        // Same single-cell layout as the page header: the title on the left and the right-aligned
        // button overlap in one grid cell.
        var header = new Grid { Margin = new Thickness(0, 4, 0, 6), Children = { title, refreshAll } };

        var empty = StyledText("No sources yet — add an MCP server below.", "empty");
        empty.Bind(IsVisibleProperty, new Binding("HasNoSources"));

        // Unlike the funnel grid, this grid has no selection binding and no row toggle, so source
        // rows are acted on only through their cells. Some cells are built in code and others are
        // cloned from the markup's SourceCells grid through XamlCell.
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(0, 0, 0, 14) };
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Sources"));
        grid.Bind(IsVisibleProperty, new Binding("HasSources"));
        grid.Columns.Add(Column("SOURCE", Star, Template<McpSourceItemViewModel>(BuildSourceNameCell), 200));
        grid.Columns.Add(Column("PREFIX", new DataGridLength(90), Template<McpSourceItemViewModel>(BuildSourcePrefixCell)));
        grid.Columns.Add(Column("KIND", new DataGridLength(140), Template<McpSourceItemViewModel>(BuildSourceKindCell)));
        grid.Columns.Add(Column("STATUS", Star, Template<McpSourceItemViewModel>(BuildSourceStatusCell), 150));
        grid.Columns.Add(Column(TippedHeader("ENABLED", "Uncheck to stop pooling this source in every funnel at once."), new DataGridLength(70), Template<McpSourceItemViewModel>(BuildSourceEnabledCell)));
        // After this last column, the next statement widens index 2 (KIND) from 140 to 170 and
        // index 4 (ENABLED) from 70 to 110.
        grid.Columns.Add(Column("", new DataGridLength(160), Template<McpSourceItemViewModel>(BuildSourceActionsCell)));
        (grid.Columns[2].Width, grid.Columns[4].Width) = (new DataGridLength(170), new DataGridLength(110)); // "API bridge · manifest", ENABLED

        return [header, empty, grid];
    }

    /// <summary>
    /// The Kind choice decides which of the three revealed groups is relevant. IsRouteSource,
    /// IsBridgeSource and IsUrlSource are separate view-model flags, so the group or groups shown
    /// depend on how the view model sets them.
    /// </summary>
    private Border BuildAddSourceCard()
    {
        var name = new TextBox();
        AutomationProperties.SetAutomationId(name, "funnels.source.name");
        name.Bind(TextBox.TextProperty, new Binding("NewSourceName"));

        var alias = new TextBox();
        AutomationProperties.SetAutomationId(alias, "funnels.source.alias");
        alias.Bind(TextBox.TextProperty, new Binding("NewSourceAlias"));
        SetResource(alias, ToolTip.TipProperty, "AliasHelpText");

        var kind = new ComboBox();
        kind.Bind(ItemsControl.ItemsSourceProperty, new Binding("SourceKinds"));
        kind.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewSourceKind") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetAutomationId(kind, "funnels.source.kind");
        kind.HorizontalAlignment = HorizontalAlignment.Stretch;
        SetResource(kind, ToolTip.TipProperty, "SourceKindHelpText");

        var transport = new ComboBox();
        transport.Bind(ItemsControl.ItemsSourceProperty, new Binding("Transports"));
        // Transport is written back two-way, like Kind, so the chosen value lands in
        // NewSourceTransport.
        transport.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewSourceTransport") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetAutomationId(transport, "funnels.source.transport");
        transport.HorizontalAlignment = HorizontalAlignment.Stretch;
        SetResource(transport, ToolTip.TipProperty, "TransportHelpText");

        var route = new ComboBox();
        route.Bind(ItemsControl.ItemsSourceProperty, new Binding("Routes"));
        route.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewSourceRoute"));
        AutomationProperties.SetAutomationId(route, "funnels.source.route");
        route.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Items are RouteMapping objects, shown as the route name followed by its muted path
        // prefix.
        route.ItemTemplate = Template<RouteMapping>(BuildRouteItem);

        var bridge = new ComboBox();
        bridge.Bind(ItemsControl.ItemsSourceProperty, new Binding("Bridges"));
        bridge.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NewSourceBridge"));
        // Typed to object, so the template matches any non-null item Bridges holds, as long as it
        // exposes Name and Slug for the bindings.
        bridge.ItemTemplate = Template<object>(BuildBridgeItem);
        bridge.HorizontalAlignment = HorizontalAlignment.Stretch;

        var url = new TextBox();
        AutomationProperties.SetAutomationId(url, "funnels.source.url");
        url.Bind(TextBox.TextProperty, new Binding("NewSourceUrl"));

        var add = new Button { Content = "Add source", HorizontalAlignment = HorizontalAlignment.Left, Width = 110 };
        AutomationProperties.SetAutomationId(add, "funnels.source.add");
        add.Bind(Button.CommandProperty, new Binding("AddSourceCommand"));

        return Card(new StackPanel
        {
            Children =
            {
                StyledText("Add source", "section"),
                Pair(Field(Label("Name"), name), Field(HelpLabel("Tool prefix (optional)", "AliasHelpText"), alias)),
                Pair(Field(HelpLabel("Kind", "SourceKindHelpText"), kind), Field(HelpLabel("Transport", "TransportHelpText"), transport)),
                Revealed("IsRouteSource",
                    Label("Route"),
                    route,
                    StyledText("The route's OAuth token is attached automatically — that is the point of pooling an authenticated server here.", "hint")),
                Revealed("IsBridgeSource",
                    Label("API bridge"),
                    bridge,
                    StyledText("Both switches have to be on for this to work: the funnel above, and API bridges on the API to MCP tab.", "hint")),
                Revealed("IsUrlSource",
                    Label("Server URL"),
                    url,
                    StyledText("For servers needing no credential. https required, except on localhost.", "hint")),
                add,
            },
        });
    }

    /// <summary>The selection groups (tools, resources, prompts) of one source in a funnel: McpFunnelView.axaml's template.</summary>
    private IDataTemplate CreateSelectionGroupTemplate() => (IDataTemplate)Resources["SelectionGroups"]!;

    /// <summary>A cell of the source grid in McpFunnelView.axaml, by its column header.</summary>
    private Control XamlCell(string? header)
    {
        // The source-grid cells defined in markup live as template columns of a DataGrid stored
        // under SourceCells, and this picks the first column whose header equals the argument. The
        // static Equals handles null, so XamlCell(null) returns the header-less actions column. A
        // header with no matching column makes First throw.
        var cells = (DataGrid)Resources["SourceCells"]!;
        var column = cells.Columns.OfType<DataGridTemplateColumn>().First(c => Equals(c.Header, header));
        // Build creates a new control on every call, which each row needs. Null is passed because
        // the cell takes its DataContext from the row it is placed in.
        return column.CellTemplate!.Build(null)!;
    }

    /// <summary>
    /// Cell controls bind relative to the row's McpFunnelItemViewModel. The name wraps, and the
    /// endpoint is selectable so it can be copied.
    /// </summary>
    private static Control BuildFunnelEndpointCell()
    {
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var endpoint = new SelectableTextBlock { FontFamily = new FontFamily("Cascadia Code, Consolas"), FontSize = 11 };
        endpoint.Bind(TextBlock.TextProperty, new Binding("Endpoint"));
        SetResource(endpoint, TextBlock.ForegroundProperty, "MutedTextBrush");
        return new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name, endpoint } };
    }

    private static Control BuildFunnelPoolsCell()
    {
        var pools = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        pools.Bind(TextBlock.TextProperty, new Binding("PoolsText"));
        pools.Bind(ToolTip.TipProperty, new Binding("PoolsTip"));
        return pools;
    }

    /// <summary>
    /// The key and its expiry are stacked in one cell, both from shared GridCells builders.
    /// </summary>
    private static Control BuildFunnelProxyKeyCell() => new StackPanel
    {
        VerticalAlignment = VerticalAlignment.Center,
        Children = { GridCells.BuildProxyKey(), GridCells.BuildKeyExpiry() },
    };

    private static Control BuildFunnelEnabledCell() => GridCells.BuildEnabledBox();

    /// <summary>
    /// Unlike its neighbours, this is an instance method, because the binding below needs this view
    /// as its source. The row's own DataContext is the funnel item, whereas the command is read
    /// from the view's DataContext.
    /// </summary>
    private Control BuildFunnelActionsCell()
    {
        var delete = GridCells.BuildDeleteButton();
        // The view as source, not an ancestor: see RoutesView's upstream Delete button.
        delete.Bind(Button.CommandProperty, new Binding("DataContext.DeleteFunnelCommand") { Source = this });
        return delete;
    }

    /// <summary>
    /// Each source entry has a check box bound two-way to IsPooled and an indented details panel
    /// (hint, per-source profile, selection groups). The panel is visible only while IsPooled is
    /// true.
    /// </summary>
    private static Control BuildFunnelSourceItem()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        var pooled = new CheckBox { Content = title };
        pooled.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPooled") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetAutomationId(pooled, "funnels.source.pooled");
        ToolTip.SetTip(pooled, "Tick to pool this source in the funnel");

        var hint = StyledText(null, "hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(IsVisibleProperty, new Binding("HasHint"));

        var profile = new ContentControl { Margin = new Thickness(0, 2, 0, 4) };
        profile.Bind(ContentControl.ContentProperty, new Binding("FilterProfile"));
        SetResource(profile, ContentControl.ContentTemplateProperty, "FilterProfilePickerTemplate");

        var groups = new ContentControl();
        // Passes the whole item (".") to SelectionGroupTemplate, which InitializeComponent
        // registers on this view. The lookup succeeds once this control sits inside the view.
        groups.Bind(ContentControl.ContentProperty, new Binding("."));
        SetResource(groups, ContentControl.ContentTemplateProperty, "SelectionGroupTemplate");

        var details = new StackPanel { Margin = new Thickness(24, 0, 0, 0), Children = { hint, profile, groups } };
        details.Bind(IsVisibleProperty, new Binding("IsPooled"));
        return new StackPanel { Margin = new Thickness(0, 0, 0, 8), Children = { pooled, details } };
    }

    private Control BuildSourceNameCell() => XamlCell("Source");

    private static Control BuildSourcePrefixCell() => GridCells.BuildSourcePrefix();

    private Control BuildSourceKindCell()
    {
        // The markup's "Kind" cell, vertically centred to line up with the code-built cells beside
        // it.
        var kind = XamlCell("Kind");
        kind.VerticalAlignment = VerticalAlignment.Center;
        return kind;
    }

    /// <summary>
    /// The item itself goes through StatusTemplate, with the markup's "Tools" cell beneath it.
    /// Tools is cast to TextBlock so it can be trimmed with an ellipsis at size 11, and the full
    /// text is in the ToolSummary tooltip. The cast throws if that markup cell is not a TextBlock.
    /// </summary>
    private Control BuildSourceStatusCell()
    {
        var status = new ContentControl { ContentTemplate = StatusTemplate };
        status.Bind(ContentControl.ContentProperty, new Binding("."));
        var tools = XamlCell("Tools");
        tools.Margin = new Thickness(8, 0, 0, 0);
        tools.Bind(ToolTip.TipProperty, new Binding("ToolSummary"));
        ((TextBlock)tools).TextTrimming = TextTrimming.CharacterEllipsis;
        ((TextBlock)tools).FontSize = 11;
        return new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { status, tools } };
    }

    private Control BuildSourceEnabledCell() => XamlCell("Enabled");

    /// <summary>
    /// The null header selects the column with no header, the one holding each row's actions.
    /// </summary>
    private Control BuildSourceActionsCell() => XamlCell(null);

    private static Control BuildRouteItem()
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var prefix = new TextBlock { Margin = new Thickness(8, 0, 0, 0), FontFamily = new FontFamily("Cascadia Code, Consolas") };
        prefix.Bind(TextBlock.TextProperty, new Binding("PathPrefix"));
        SetResource(prefix, TextBlock.ForegroundProperty, "MutedTextBrush");
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { name, prefix } };
    }

    private static Control BuildBridgeItem()
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var slug = new TextBlock { Margin = new Thickness(8, 0, 0, 0), FontFamily = new FontFamily("Cascadia Code, Consolas") };
        // StringFormat shows the slug as a path, so a Slug of "weather" reads "/api-mcp/weather".
        slug.Bind(TextBlock.TextProperty, new Binding("Slug") { StringFormat = "/api-mcp/{0}" });
        SetResource(slug, TextBlock.ForegroundProperty, "MutedTextBrush");
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { name, slug } };
    }

    /// <summary>
    /// Text may be null when the caller binds Text afterwards. The class name picks the style used
    /// here: section, hint, label, empty or footer.
    /// </summary>
    private static TextBlock StyledText(string? text, string className)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add(className);
        return block;
    }

    private static TextBlock Label(string text) => StyledText(text, "label");

    /// <summary>
    /// The tooltip comes from a help-text resource by key. The alias and kind inputs use the same
    /// keys, so a label and its input show the same text.
    /// </summary>
    private static TextBlock HelpLabel(string text, string helpKey)
    {
        var label = Label(text);
        SetResource(label, ToolTip.TipProperty, helpKey);
        return label;
    }

    /// <summary>
    /// A plain TextBlock header with a fixed tooltip. It is used for both ENABLED columns, whose
    /// widths are raised after creation to fit it.
    /// </summary>
    private static TextBlock TippedHeader(string text, string tip)
    {
        var header = new TextBlock { Text = text };
        ToolTip.SetTip(header, tip);
        return header;
    }

    private static StackPanel Field(TextBlock label, Control input) => new() { Children = { label, input } };

    /// <summary>
    /// Two equal halves on one row: 6 on each inner side makes a gap of 12. The panels' own margins
    /// are overwritten.
    /// </summary>
    private static UniformGrid Pair(StackPanel left, StackPanel right)
    {
        left.Margin = new Thickness(0, 0, 6, 0);
        right.Margin = new Thickness(6, 0, 0, 0);
        return new UniformGrid { Columns = 2, Rows = 1, Margin = new Thickness(0, 0, 0, 8), Children = { left, right } };
    }

    /// <summary>
    /// Hides the whole group (label, input and hint) whenever the bound flag is false.
    /// </summary>
    private static StackPanel Revealed(string visibleWhen, params Control[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        panel.Bind(IsVisibleProperty, new Binding(visibleWhen));
        panel.Children.AddRange(children);
        return panel;
    }

    private static Border Card(Control child)
    {
        var card = new Border { Margin = new Thickness(0, 0, 0, 14), Child = child };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// A one-unit top border in BorderSubtleBrush serves as a horizontal rule.
    /// </summary>
    private static Border Separator()
    {
        var line = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 0, 0, 10) };
        SetResource(line, Border.BorderBrushProperty, "BorderSubtleBrush");
        return line;
    }

    /// <summary>
    /// minWidth is applied only when given, so otherwise the column keeps the grid's default
    /// minimum.
    /// </summary>
    private static DataGridTemplateColumn Column(object header, DataGridLength width, IDataTemplate cell, double? minWidth = null)
    {
        var column = new DataGridTemplateColumn { Header = header, Width = width, CellTemplate = cell };
        if (minWidth is double min)
            column.MinWidth = min;
        return column;
    }

    /// <summary>
    /// FuncDataTemplate&lt;T&gt; matches only items of type T. The builder ignores the item and
    /// namescope arguments and returns new controls each time, and these then bind to the item as
    /// their DataContext.
    /// </summary>
    private static IDataTemplate Template<T>(Func<Control> build) => new FuncDataTemplate<T>((_, _) => build());

    /// <summary>
    /// Binds to the resource's observable instead of reading the value once, so the value arrives
    /// once the element can reach the resource and follows later changes such as a theme switch.
    /// </summary>
    private static void SetResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
