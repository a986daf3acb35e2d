/*
 * Builds the Filters tab as a control tree in code rather than markup. Nearly every control gets
 * its text, items, visibility or command from a binding path, and these paths are resolved against
 * the DataContext at runtime, so a misspelt path shows nothing instead of failing to compile.
 * Small static helpers each make one styled control and return it, and BuildLayout stacks them
 * into a scrolling page. A footer docked at the bottom shows the status message. Shown hides a
 * control whenever its bound value is false, null or an empty string, and most optional hints,
 * errors and sub-forms depend on it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

/// <summary>The Filters tab, top to bottom: status, profiles, models, secret rules, Try it.</summary>
public partial class FiltersView : UserControl
{
    /// <summary>
    /// Returns the whole tab: a DockPanel holding the status footer and a ScrollViewer that wraps
    /// one vertical StackPanel, with sections added in on-screen order.
    /// </summary>
    private Control BuildLayout()
    {
        var page = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        page.Children.Add(new TextBlock { Text = "Filters", Classes = { "h1" } });
        page.Children.Add(Hint("A filter profile checks every call a route, bridge or funnel forwards, in five steps: secrets, personal data, entities, meaning and decision. Choose a profile in a route's, bridge's or funnel's editor."));

        page.Children.Add(Section("Profiles"));
        // The leading "!" negates HasProfiles, so this placeholder shows only while the profile
        // list is empty.
        page.Children.Add(new TextBlock { Classes = { "empty" }, Text = "No profiles yet. Add one below, e.g. \"Strict\".", [!Visual.IsVisibleProperty] = new Binding("!HasProfiles") });
        // The template ignores its arguments and builds a fresh card for each item. Bindings
        // inside the card then resolve against that ProfileItemViewModel, not against the page's
        // view model.
        page.Children.Add(
            new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Profiles"),
                ItemTemplate = new FuncDataTemplate<ProfileItemViewModel>((_, _) => BuildProfileCard()),
            });
        // Row docks the Add button to the right, so the name box takes the rest of the width.
        page.Children.Add(Row(Named(Box("NewProfileName"), "Name of a new profile, e.g. Strict", "filters.profile.name"),
                              Action("Add profile", "AddProfileCommand", "filters.profile.add")));
        page.Children.Add(Error("NewProfileError"));

        page.Children.Add(Section("Models"));
        page.Children.Add(Hint("The models the Entities, Meaning and Decision steps use. Add a model here, then pick it in a profile's step."));

        page.Children.Add(Label("Embedding models (Meaning)"));
        page.Children.Add(
            new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Providers"),
                ItemTemplate = new FuncDataTemplate<EmbeddingProviderItemViewModel>((_, _) => BuildProviderCard()),
            });
        // The kind picker comes first. The API and ONNX sub-panels are each shown by their own
        // flag (NewIsApi, NewIsOnnx), so their visibility follows what those flags say for the
        // chosen kind.
        page.Children.Add(Form(
            Pick("ProviderKinds", "NewProviderKindChoice", "filters.provider.kind"),
            Named(Box("NewProviderName"), "Name, e.g. Ollama nomic", "filters.provider.name"),
            Shown(new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    Named(Box("NewProviderBaseUrl"), "Base URL", "filters.provider.url"),
                    Named(Box("NewProviderModel"), "Model", "filters.provider.model"),
                    Bound("NewModelHint"),
                    Pick("CredentialChoices", "NewProviderCredential", "filters.provider.credential"),
                    new TextBlock { Classes = { "warning" }, Text = "Every checked call is sent to this API.", [!Visual.IsVisibleProperty] = new Binding("NewIsRemote") },
                },
            }, "NewIsApi"),
            Shown(new StackPanel
            {
                Spacing = 4,
                Children = { Named(Box("NewProviderFolder"), "Folder with model.onnx and tokenizer.json", "filters.provider.folder"), Runs("NewRuns") },
            }, "NewIsOnnx"),
            Action("Add embedding model", "AddProviderCommand", "filters.provider.add"),
            Error("NewProviderError")));

        page.Children.Add(Label("Entity models (Entities)"));
        page.Children.Add(
            new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("EntityModels"),
                [!ItemsControl.ItemTemplateProperty] = new DynamicResourceExtension("EntityModelCardTemplate"),
            });
        page.Children.Add(Form(
            Named(Box("NewEntityName"), "Name, e.g. GLiNER PII", "filters.entity.name"),
            Named(Box("NewEntityPath"), "Folder of a GLiNER ONNX export", "filters.entity.path"),
            Runs("NewEntityRuns"),
            Action("Add entity model", "AddEntityModelCommand", "filters.entity.add"),
            Error("NewEntityError")));

        page.Children.Add(Label("Decision models (Decision)"));
        page.Children.Add(
            new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("DecisionModels"),
                ItemTemplate = new FuncDataTemplate<DecisionModelItemViewModel>((_, _) => BuildDecisionItem()),
            });
        page.Children.Add(Form(
            Pick("DecisionKinds", "NewDecisionKindChoice", "filters.decision.kind"),
            Named(Box("NewDecisionName"), "Name, e.g. DeBERTa zero-shot", "filters.decision.name"),
            Shown(new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    Named(Box("NewDecisionBaseUrl"), "Base URL", "filters.decision.url"),
                    Named(Box("NewDecisionModel"), "Model", "filters.decision.model"),
                    Pick("CredentialChoices", "NewDecisionCredential", "filters.decision.credential"),
                    new TextBlock { Classes = { "warning" }, Text = "Every checked call is sent to this API.", [!Visual.IsVisibleProperty] = new Binding("NewDecisionIsRemote") },
                },
            }, "NewDecisionIsApi"),
            Shown(new StackPanel
            {
                Spacing = 4,
                Children = { Named(Box("NewDecisionPath"), "Folder of the ONNX model", "filters.decision.path"), Runs("NewDecisionRuns") },
            }, "NewDecisionIsOnnx"),
            Bound("NewDecisionHint"),
            Action("Add decision model", "AddDecisionModelCommand", "filters.decision.add"),
            Error("NewDecisionError")));

        // The secret rules sit in an Expander, which starts collapsed, so the rarely used file
        // actions stay out of the way.
        page.Children.Add(new Expander
        {
            Header = "Secret rules", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Hint(FiltersViewModel.SecretsDescription()),
                    Bound("RulesStatus"),
                    Bound("UserRulesPath"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        Children =
                        {
                            Action("Open rules file", "OpenRulesFileCommand", "filters.rules.open"),
                            Action("Reload rules", "ReloadRulesCommand", "filters.rules.reload"),
                            Action("Reset rules", "ResetRulesCommand", "filters.rules.reset"),
                        },
                    },
                },
            },
        });

        page.Children.Add(Section("Try it"));
        page.Children.Add(Hint("Runs the chosen profile on your text, as if an agent sent it in a call."));
        // Reuses the profile list that feeds the cards above. DisplayMemberBinding makes each
        // entry show its Name instead of the item's ToString text.
        var testProfile = Pick("Profiles", "TestProfile", "filters.test.profile");
        testProfile.DisplayMemberBinding = new Binding("Name");
        page.Children.Add(testProfile);
        page.Children.Add(new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70,
            PlaceholderText = "Paste a text with a key, a card number or an IBAN",
            [!TextBox.TextProperty] = new Binding("TestInput") { Mode = BindingMode.TwoWay },
            [AutomationProperties.AutomationIdProperty] = "filters.test.input",
        });
        page.Children.Add(Action("Try it", "RunTestCommand", "filters.test.run"));
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("TestResult") };
        // Toggles the "error" and "ok" style classes from two booleans, so the result text is
        // coloured by the outcome of the last run.
        result.BindClass("error", new Binding("TestBlocked"), null!);
        result.BindClass("ok", new Binding("TestAllowed"), null!);
        page.Children.Add(result);

        // The status stays in view at the foot of the tab, as on the other tabs, wherever the page is scrolled.
        var footer = Shown(new Border { Classes = { "footer" }, Child = new TextBlock { Classes = { "footer" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("StatusMessage") } }, "StatusMessage");
        // The footer is added before the ScrollViewer because a DockPanel fills its remaining
        // space with its last child, so the page scrolls above a fixed footer.
        DockPanel.SetDock(footer, Dock.Bottom);
        return new DockPanel { Children = { footer, new ScrollViewer { Content = page } } };
    }

    /// <summary>
    /// Section, Label and Hint set fixed text. Bound and Error bind their text and also hide
    /// themselves while that text is empty.
    /// </summary>
    private static TextBlock Section(string text) => new() { Text = text, Classes = { "section" }, Margin = new Thickness(0, 12, 0, 0) };
    private static TextBlock Label(string text) => new() { Text = text, Classes = { "label" }, Margin = new Thickness(0, 6, 0, 0) };
    private static TextBlock Hint(string text) => new() { Text = text, Classes = { "hint" }, TextWrapping = TextWrapping.Wrap };
    private static TextBlock Bound(string path) => Shown(new TextBlock { Classes = { "hint" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(path) }, path);
    private static TextBlock Error(string path) => Shown(new TextBlock { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(path) }, path);

    /// <summary>Shows the control only while the path holds a true value or a non-empty text.</summary>
    private static T Shown<T>(T control, string path) where T : Control
    {
        // Uses Bind rather than the indexer initializer because the control already exists and
        // only a converter-backed visibility binding is added.
        control.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = VisibleWhen });
        return control;
    }

    /// <summary>
    /// A bool passes through as it is, a string counts as visible only if non-empty, and anything
    /// else counts as visible if non-null. For example "" gives false, null gives false and the
    /// integer 0 gives true.
    /// </summary>
    private static readonly IValueConverter VisibleWhen = new FuncValueConverter<object?, bool>(v => v is bool b ? b : v is string s ? s.Length > 0 : v is not null);

    /// <summary>
    /// Changes the given box in place and returns it, so it can be nested inside collection
    /// initializers and helper calls.
    /// </summary>
    private static TextBox Named(TextBox box, string placeholder, string automationId)
    {
        box.PlaceholderText = placeholder;
        AutomationProperties.SetAutomationId(box, automationId);
        return box;
    }

    /// <summary>
    /// Left alignment keeps buttons at their natural width inside the stretching StackPanels. The
    /// command is taken from the view model by name.
    /// </summary>
    private static Button Action(string text, string command, string automationId) => new()
    {
        Content = text, HorizontalAlignment = HorizontalAlignment.Left,
        [!Button.CommandProperty] = new Binding(command),
        [AutomationProperties.AutomationIdProperty] = automationId,
    };

    /// <summary>
    /// The selection is bound TwoWay, so the user's choice is written back to the view model
    /// property named by selected. The minimum width keeps short lists from shrinking the picker.
    /// </summary>
    private static ComboBox Pick(string items, string selected, string automationId) => new()
    {
        MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left,
        [!ItemsControl.ItemsSourceProperty] = new Binding(items),
        [!ComboBox.SelectedItemProperty] = new Binding(selected) { Mode = BindingMode.TwoWay },
        [AutomationProperties.AutomationIdProperty] = automationId,
    };

    /// <summary>Where a new ONNX model runs: CPU or one of the GPUs found.</summary>
    private static ContentControl Runs(string path) => new()
    {
        ContentTemplate = DevicePickerTemplate(),
        [!ContentControl.ContentProperty] = new Binding(path),
    };

    /// <summary>
    /// side is added first and docked right, and main comes last so it fills what is left. The
    /// 6-unit right margin on main keeps a gap between them, and it replaces any margin main
    /// already had.
    /// </summary>
    private static DockPanel Row(Control main, Control side)
    {
        DockPanel.SetDock(side, Dock.Right);
        main.Margin = new Thickness(0, 0, 6, 0);
        return new DockPanel { Children = { side, main } };
    }

    /// <summary>
    /// Stacks the parts in the order given, inside a thin rounded border drawn with the theme's
    /// BorderSubtleBrush. The bottom margin spaces each form from the next label.
    /// </summary>
    private static Border Form(params Control[] parts)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.AddRange(parts);
        return new Border
        {
            BorderBrush = App.Theme("BorderSubtleBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6), Child = panel,
        };
    }
}
