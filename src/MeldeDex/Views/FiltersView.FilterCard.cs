/*
 * Builds the card shown for one filter entirely in code, as a single Border tree whose bindings
 * name no source and so resolve against whatever DataContext the card inherits. A header row holds
 * the title and the level and action pickers, followed by two explanation lines. Five detector
 * sections follow, each shown by its own Is… flag and, inside that, only while IsOn is true, so
 * both must hold before any of a section's controls appear. Several sections bind the same paths
 * (ThresholdText, ThresholdError, DenyInstructionsText), so whichever section is showing edits one
 * shared value on the item. Chip lists and device pickers come from templates found by resource
 * key at run time, so those keys must be defined in resources the card can reach.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using MeldeDex.UI.ViewModels;
using System;

namespace MeldeDex.Views;

public partial class FiltersView : UserControl
{
    // A text box bound two-way to the given path, saved when focus leaves it.
    private static TextBox Box(string? binding = null, bool multi = false)
    {
        // Sets both text-box options from the one flag. With multi true, Enter inserts a line
        // break and long text wraps, which suits a list typed one entry per line. With multi
        // false, Enter adds nothing and the text stays on one scrolling line, which suits a name
        // or a number.
        var box = new TextBox { AcceptsReturn = multi, TextWrapping = multi ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap };
        // A null path leaves the box unbound, and the caller attaches its own binding. With a
        // path, TwoWay lets the view model both fill the box and receive edits. LostFocus means
        // the source is written once, when focus leaves, rather than on every keystroke. Anything
        // the view model does on a change therefore runs once per finished edit, and it sees no
        // text while the user is still typing.
        if (binding is not null) box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(binding) { Mode = Avalonia.Data.BindingMode.TwoWay,
                                                                                                    UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus });
        // The box is returned without a parent, so the caller decides where it goes. Each call
        // builds a new binding, which means one box's binding is never shared with another.
        return box;
    }

    /// <summary>
    /// One filter's card: its title, level and action, then the pieces for whichever detector it is.
    /// A detector that is switched off has its pieces hidden until it goes back on.
    /// </summary>
    private static Control BuildFilterCard() => new Border
    {
        Background = App.Theme("PanelAltBrush"), BorderBrush = App.Theme("BorderSubtleBrush"),
        BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(3), Padding = new Avalonia.Thickness(10), Margin = new Avalonia.Thickness(0, 0, 0, 6),
        Child = new StackPanel
        {
            Children =
            {
                new Grid
                {
                    // The title column is star-sized and takes whatever width is left. The two
                    // Auto columns shrink to the pickers' fixed widths of 110 and 100. The level
                    // picker takes its choices from the item and binds SelectedLevelChoice with
                    // the property's default binding mode. The action picker instead uses the
                    // static AllActions list, so every card offers the same actions, and it spells
                    // out TwoWay for Action. HasAction hides that picker for filters that take no
                    // action. Below the grid, the action explanation collapses whenever its text
                    // is null or empty, so no blank line is left.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    Children =
                    {
                        new TextBlock { Classes = { "step" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title") },
                        new ComboBox
                        {
                            Width = 110, Margin = new Avalonia.Thickness(0, 0, 8, 0),
                            [Grid.ColumnProperty] = 1,
                            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("LevelChoices"),
                            [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedLevelChoice"),
                            [AutomationProperties.AutomationIdProperty] = "filters.level",
                        },
                        new ComboBox
                        {
                            Width = 100, [Grid.ColumnProperty] = 2,
                            ItemsSource = McpFunnelFilterItemViewModel.AllActions,
                            [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("Action") { Mode = Avalonia.Data.BindingMode.TwoWay },
                            [AutomationProperties.AutomationIdProperty] = "filters.action",
                            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("HasAction"),
                            [ToolTip.TipProperty] = "Block stops the call. Watch lets it through and logs the match.",
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("LevelExplained"),
                },
                new TextBlock
                {
                    Classes = { "hint" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ActionExplained"),
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("ActionExplained") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                },

                // Secrets: find a built-in rule to turn off; the rules that are on show as chips, those turned off in this profile below them.
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsSecrets"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This panel is the secrets detector's body, and it shows only while
                            // IsSecrets and IsOn are both true. The two ContentControls bind their
                            // Content to the empty path, which passes the filter item itself to
                            // the chip templates. Each template then reads the lists it needs from
                            // that item. The list of rules turned off shows only while
                            // HasSecretRulesOff is true, and its heading tells the user that
                            // clicking a chip turns that rule back on. A missing template key
                            // leaves that ContentControl without the chip layout it expects.
                            Margin = new Avalonia.Thickness(0, 6, 0, 0),
                            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsOn"),
                            Children =
                            {
                                new TextBox
                                {
                                    // Unlike most boxes on this card, the search box sets neither
                                    // a mode nor a trigger. It relies on the Text property's
                                    // defaults, so SecretRuleSearch is written as each key is
                                    // typed rather than when focus leaves. The hint line
                                    // underneath stays hidden until SecretRuleSearchHint holds
                                    // text. It then appears directly under the box, without a
                                    // blank line taking up space the rest of the time.
                                    PlaceholderText = "Find a rule to turn off, e.g. username, slack, jwt",
                                    [!TextBox.TextProperty] = new Avalonia.Data.Binding("SecretRuleSearch"),
                                    [AutomationProperties.AutomationIdProperty] = "filters.secrets.search",
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SecretRuleSearchHint"),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SecretRuleSearchHint") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                                },
                                new ContentControl
                                {
                                    Margin = new Avalonia.Thickness(0, 4, 0, 0),
                                    [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(),
                                    [!ContentControl.ContentTemplateProperty] = new DynamicResourceExtension("SecretRuleMatchChips"),
                                },
                                new StackPanel
                                {
                                    Margin = new Avalonia.Thickness(0, 4, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("HasSecretRulesOff"),
                                    Children =
                                    {
                                        new TextBlock { Text = "Turned off in this profile — click one to turn it back on:", Classes = { "hint" } },
                                        new ContentControl
                                        {
                                            Margin = new Avalonia.Thickness(0, 2, 0, 0),
                                            [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(),
                                            [!ContentControl.ContentTemplateProperty] = new DynamicResourceExtension("SecretRulesOffChips"),
                                        },
                                    }
                                },
                            }
                        },
                    }
                },

                // Custom patterns: plain .NET regular expressions run over every text a call carries. The editor opens under the chips;
                // each row is one pattern, and a new one is added by name and expression, with the parser's message shown when it doesn't compile.
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsPersonalData"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This panel is the custom-pattern body, and it shows only while
                            // IsPersonalData and IsOn are both true. The chips show whenever the
                            // section is on. The editor border below them shows only while
                            // IsEditingPatterns is true. The Edit patterns button runs
                            // ToggleEditPatternsCommand. For the editor to open and close, that
                            // command has to change IsEditingPatterns, because nothing else in
                            // this card sets it.
                            Margin = new Avalonia.Thickness(0, 6, 0, 0),
                            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsOn"),
                            Children =
                            {
                                new ContentControl
                                {
                                    // The empty path hands the whole filter item to the
                                    // PatternChips template rather than a single list, so the
                                    // template chooses which properties to show.
                                    [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(),
                                    [!ContentControl.ContentTemplateProperty] = new DynamicResourceExtension("PatternChips"),
                                },
                                new Button
                                {
                                    Classes = { "ghost" }, Content = "Edit patterns",
                                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                                    [!Button.CommandProperty] = new Avalonia.Data.Binding("ToggleEditPatternsCommand"),
                                    [AutomationProperties.AutomationIdProperty] = "filters.patterns.edit",
                                },
                                new Border
                                {
                                    Margin = new Avalonia.Thickness(0, 6, 0, 0), Padding = new Avalonia.Thickness(8),
                                    BorderBrush = App.Theme("BorderSubtleBrush"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(3),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsEditingPatterns"),
                                    Child = new StackPanel
                                    {
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // Rows come from PatternRows. The template lambda
                                                // ignores both of its arguments and builds a fresh
                                                // control from PatternRowTemplate.Build for each
                                                // row. That control then takes its row as
                                                // DataContext from the items control, so its
                                                // bindings must be written against a
                                                // PatternEditorRowViewModel. In the add row, the
                                                // name column is fixed at 190 and the expression
                                                // gets the remaining width. Both boxes use the Text
                                                // defaults, so NewPatternName and NewPatternRegex
                                                // update as the user types. Add runs
                                                // AddPatternCommand, and PatternError appears in the
                                                // error style only while it holds text.
                                                Classes = { "hint" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 6),
                                                Text = ".NET regular expressions, checked against every text in a call. A change is saved when you leave the box. Built-ins keep their checksum (Luhn, mod-97, IP grammar) whatever you change; Reset puts the shipped regex back."
                                            },
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("PatternRows"),
                                                ItemTemplate = new FuncDataTemplate<PatternEditorRowViewModel>((row, _) => PatternRowTemplate.Build()),
                                            },
                                            new TextBlock { Text = "Add your own", Classes = { "label" }, Margin = new Avalonia.Thickness(0, 6, 0, 2) },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("190,*,Auto"),
                                                Children =
                                                {
                                                    new TextBox { PlaceholderText = "Name, e.g. Customer id", Margin = new Avalonia.Thickness(0, 0, 6, 0),
                                                                  [!TextBox.TextProperty] = new Avalonia.Data.Binding("NewPatternName"),
                                                                  [AutomationProperties.AutomationIdProperty] = "filters.pattern.name" },
                                                    new TextBox { PlaceholderText = @"e.g. \bKD-\d{6}\b", FontFamily = new Avalonia.Media.FontFamily("Cascadia Code, Consolas"), FontSize = 11, Margin = new Avalonia.Thickness(0, 0, 6, 0), [Grid.ColumnProperty] = 1,
                                                                  [!TextBox.TextProperty] = new Avalonia.Data.Binding("NewPatternRegex"),
                                                                  [AutomationProperties.AutomationIdProperty] = "filters.pattern.new" },
                                                    new Button { [Grid.ColumnProperty] = 2, Content = "Add", [!Button.CommandProperty] = new Avalonia.Data.Binding("AddPatternCommand"), [AutomationProperties.AutomationIdProperty] = "filters.pattern.add" },
                                                }
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "error" },
                                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PatternError"),
                                                [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("PatternError") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                                            },
                                        }
                                    }
                                },
                            }
                        },
                    }
                },

                // Entities: a model that finds the labelled kinds of text, with the labels to look for and how sure it has to be.
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsEntities"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This panel is the entities body, shown while IsEntities and IsOn are
                            // both true. The picker lists EntityModels by their Name. The warning
                            // and the device picker test the same SelectedEntityModel with IsNull
                            // and IsNotNull, so exactly one of them shows. The device picker
                            // receives SelectedEntityModelDevice and lays it out with
                            // DevicePickerTemplate. The labels and threshold boxes write back when
                            // focus leaves. ThresholdError shows under the threshold box only
                            // while it holds text. The limit of 25 labels and the 0–1 range are
                            // stated to the user here but not enforced by this layout.
                            Margin = new Avalonia.Thickness(0, 8, 0, 0),
                            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsOn"),
                            Children =
                            {
                                new TextBlock { Text = "Entity model", Classes = { "label" } },
                                new ComboBox
                                {
                                    Width = 320, HorizontalAlignment = HorizontalAlignment.Left, PlaceholderText = "Pick a model",
                                    [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("EntityModels"),
                                    DisplayMemberBinding = new Avalonia.Data.Binding("Name"),
                                    [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedEntityModel"),
                                    [AutomationProperties.AutomationIdProperty] = "filters.entities.model",
                                },
                                new TextBlock
                                {
                                    Classes = { "warning" }, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedEntityModel") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNull },
                                    Text = "No model chosen — the step reports every call until you pick one (add one under Models, above)."
                                },
                                new ContentControl
                                {
                                    Margin = new Avalonia.Thickness(0, 6, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedEntityModel") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull },
                                    [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("SelectedEntityModelDevice"),
                                    [!ContentControl.ContentTemplateProperty] = new DynamicResourceExtension("DevicePickerTemplate"),
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 8, 0, 0),
                                    Children =
                                    {
                                        new TextBlock { Text = "Look for", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Bottom },
                                        new Button { [Grid.ColumnProperty] = 1, Content = "Use suggested labels", Classes = { "ghost" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("UseSuggestedLabelsCommand"), [AutomationProperties.AutomationIdProperty] = "filters.entities.suggest" },
                                    }
                                },
                                new TextBox { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 4, 0, 0),
                                              [!TextBox.TextProperty] = new Avalonia.Data.Binding("EntityLabelsText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                              PlaceholderText = "Labels in plain words, separated by commas: person, address, medical condition",
                                              [AutomationProperties.AutomationIdProperty] = "filters.entities.labels" },
                                new TextBlock
                                {
                                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 4, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    Text = "Any words work — the model matches them by meaning. Keep it to what you want stopped: every label is a chance for a false alarm. Up to 25."
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0), Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Text = "Threshold", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center },
                                        new TextBox { Width = 70, PlaceholderText = "level",
                                                      [!TextBox.TextProperty] = new Avalonia.Data.Binding("ThresholdText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                                      [AutomationProperties.AutomationIdProperty] = "filters.entities.threshold" },
                                        new TextBlock { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                        Text = "The model's score, 0–1. Empty follows the level (Relaxed 0.85, Balanced 0.65, Strict 0.45)." },
                                    }
                                },
                                new TextBlock
                                {
                                    Classes = { "error" },
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ThresholdError"),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("ThresholdError") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                                },
                            }
                        },
                    }
                },

                // Risky commands: an embedding model compares each call with examples to deny and look-alikes to allow.
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsRiskyActions"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This panel is the risky-command body, shown while IsRiskyActions and
                            // IsOn are both true. The warning still keys on SelectedProvider being
                            // null. The device picker and the API note, however, follow the
                            // separate flags SelectedProviderIsOnnx and SelectedProviderIsApi, so
                            // which of them appears once a provider is picked is decided by the
                            // item. The deny-instructions box binds DenyInstructionsText, which is
                            // the same path the decision section uses for its statements. Every
                            // multi-line box here accepts Enter and writes back when focus leaves,
                            // so a list is committed as a whole.
                            Margin = new Avalonia.Thickness(0, 8, 0, 0),
                            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsOn"),
                            Children =
                            {
                                new TextBlock { Text = "Embedding model", Classes = { "label" } },
                                new ComboBox
                                {
                                    Width = 320, HorizontalAlignment = HorizontalAlignment.Left, PlaceholderText = "Pick a model",
                                    [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Providers"),
                                    DisplayMemberBinding = new Avalonia.Data.Binding("Name"),
                                    [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedProvider"),
                                    [AutomationProperties.AutomationIdProperty] = "filters.risky.provider",
                                },
                                new TextBlock
                                {
                                    Classes = { "warning" }, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedProvider") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNull },
                                    Text = "No model chosen — the step reports every call until you pick one (add one under Models, above)."
                                },
                                new ContentControl
                                {
                                    Margin = new Avalonia.Thickness(0, 6, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedProviderIsOnnx"),
                                    [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("SelectedProviderDevice"),
                                    [!ContentControl.ContentTemplateProperty] = new DynamicResourceExtension("DevicePickerTemplate"),
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 4, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedProviderIsApi"),
                                    Text = "Runs at the API (or Ollama / llama.cpp), so there is no CPU or GPU to choose here."
                                },
                                new TextBlock { Text = "Deny calls that…", Classes = { "label" }, Margin = new Avalonia.Thickness(0, 8, 0, 0) },
                                new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 54,
                                              [!TextBox.TextProperty] = new Avalonia.Data.Binding("DenyInstructionsText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                              PlaceholderText = "One per line, in plain words:\ndelete files, folders or whole disks\ndrop or truncate database tables",
                                              [AutomationProperties.AutomationIdProperty] = "filters.risky.instructions" },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Avalonia.Thickness(0, 8, 0, 0),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // The two columns are both star-sized and split the
                                            // width evenly. This 6-unit right margin is the only
                                            // gap between them. The deny examples and the allow
                                            // examples are written to DenyExamplesText and
                                            // AllowExamplesText when focus leaves. Both use a
                                            // fixed-width font at size 12, which keeps command
                                            // text aligned. The threshold row that follows binds
                                            // the same ThresholdText and ThresholdError as the
                                            // entities section, while its hint gives this detector
                                            // its own level defaults.
                                            Margin = new Avalonia.Thickness(0, 0, 6, 0),
                                            Children =
                                            {
                                                new TextBlock { Text = "Examples to deny", Classes = { "label" } },
                                                new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 54,
                                                              FontFamily = new Avalonia.Media.FontFamily("Cascadia Code, Consolas"), FontSize = 12,
                                                              [!TextBox.TextProperty] = new Avalonia.Data.Binding("DenyExamplesText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                                              PlaceholderText = "rm -rf /\nDROP TABLE users\ngit push --force origin main",
                                                              [AutomationProperties.AutomationIdProperty] = "filters.risky.deny" },
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Children =
                                            {
                                                new TextBlock { Text = "Look-alikes to allow", Classes = { "label" } },
                                                new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 54,
                                                              FontFamily = new Avalonia.Media.FontFamily("Cascadia Code, Consolas"), FontSize = 12,
                                                              [!TextBox.TextProperty] = new Avalonia.Data.Binding("AllowExamplesText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                                              PlaceholderText = "rm -rf ./build\nSELECT * FROM users\ngit push origin feature",
                                                              [AutomationProperties.AutomationIdProperty] = "filters.risky.allow" },
                                            }
                                        },
                                    }
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 4, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    Text = "Write examples as plain text, not as tool-call JSON. Examples matter more than descriptions, and a text closer to an allow example than to anything denied always goes through."
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0), Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Text = "Threshold", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center },
                                        new TextBox { Width = 70, PlaceholderText = "level",
                                                      [!TextBox.TextProperty] = new Avalonia.Data.Binding("ThresholdText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                                      [AutomationProperties.AutomationIdProperty] = "filters.risky.threshold" },
                                        new TextBlock { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                        Text = "Empty follows the level (Relaxed 0.55, Balanced 0.40, Strict 0.25). Try it below shows the closeness your calls score." },
                                    }
                                },
                                new TextBlock
                                {
                                    Classes = { "error" },
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ThresholdError"),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("ThresholdError") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                                },
                            }
                        },
                    }
                },

                // Decision: a zero-shot model scores each statement against the call and acts when any reaches the threshold.
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsDecision"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This panel is the decision body, shown while IsDecision and IsOn are
                            // both true, and it follows the same layout as the risky-command
                            // section. Its picker lists DecisionModels and binds
                            // SelectedDecisionModel. The warning shows while that selection is
                            // null. The device picker and the API note follow
                            // SelectedDecisionIsOnnx and SelectedDecisionIsApi. Statements are
                            // written to DenyInstructionsText, one per line, when focus leaves.
                            // The limit of 10 statements is stated only in the placeholder. The
                            // threshold box and its error line reuse ThresholdText and
                            // ThresholdError.
                            Margin = new Avalonia.Thickness(0, 8, 0, 0),
                            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsOn"),
                            Children =
                            {
                                new TextBlock { Text = "Decision model", Classes = { "label" } },
                                new ComboBox
                                {
                                    Width = 320, HorizontalAlignment = HorizontalAlignment.Left, PlaceholderText = "Pick a model",
                                    [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("DecisionModels"),
                                    DisplayMemberBinding = new Avalonia.Data.Binding("Name"),
                                    [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedDecisionModel"),
                                    [AutomationProperties.AutomationIdProperty] = "filters.decision.model.pick",
                                },
                                new TextBlock
                                {
                                    Classes = { "warning" }, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedDecisionModel") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNull },
                                    Text = "No model chosen — the step reports every call until you pick one (add one under Models, above)."
                                },
                                new ContentControl
                                {
                                    Margin = new Avalonia.Thickness(0, 6, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedDecisionIsOnnx"),
                                    [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("SelectedDecisionModelDevice"),
                                    [!ContentControl.ContentTemplateProperty] = new DynamicResourceExtension("DevicePickerTemplate"),
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 4, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("SelectedDecisionIsApi"),
                                    Text = "Runs at the API (or laya-serve), so there is no CPU or GPU to choose here."
                                },
                                new TextBlock { Text = "Block when it is likely that…", Classes = { "label" }, Margin = new Avalonia.Thickness(0, 8, 0, 0) },
                                new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 54,
                                              [!TextBox.TextProperty] = new Avalonia.Data.Binding("DenyInstructionsText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                              PlaceholderText = "One statement per line (up to 10):\nThis text is about deleting or destroying files or data.\nThis text is about paying, transferring or spending money.",
                                              [AutomationProperties.AutomationIdProperty] = "filters.decision.statements" },
                                new TextBlock
                                {
                                    Classes = { "hint" }, Margin = new Avalonia.Thickness(0, 4, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    Text = "Write each as a statement that is true for a call to block, not as a question. Zero-shot models answer best to \"This text is about …\". The model answers each with a probability; the call is acted on when any reaches the threshold."
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0), Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Text = "Threshold", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center },
                                        new TextBox { Width = 70, PlaceholderText = "level",
                                                      [!TextBox.TextProperty] = new Avalonia.Data.Binding("ThresholdText") { Mode = Avalonia.Data.BindingMode.TwoWay, UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.LostFocus },
                                                      [AutomationProperties.AutomationIdProperty] = "filters.decision.threshold" },
                                        new TextBlock { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                        Text = "The probability that acts. Empty follows the level (Relaxed 0.90, Balanced 0.75, Strict 0.50). Try it below shows what your calls score." },
                                    }
                                },
                                new TextBlock
                                {
                                    Classes = { "error" },
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ThresholdError"),
                                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("ThresholdError") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                                },
                            }
                        },
                    }
                },
            }
        }
    };
}
