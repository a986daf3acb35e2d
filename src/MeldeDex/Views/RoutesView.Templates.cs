/*
 * Builds in code the footer of a route's detail pane: a proxy-key editor, the route's attached
 * credentials with a form to attach one more, and a filter-profile picker. Controls use bindings
 * by property name with no explicit source, so they resolve against the DataContext the footer
 * inherits where it is placed. The one exception is the attach form, which rebinds its own
 * DataContext to NewEntry. Brushes, templates and help texts are static resources resolved through
 * the IServiceProvider handed to Build, which passes it on to every helper and to the per-item row
 * template.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views
{
    public partial class RoutesView : UserControl
    {
        private partial class RouteDetails
        {
            /// <summary>
            /// Children are added to one vertical StackPanel in display order: key editor,
            /// separator, credentials section, separator, filter section. The returned control is
            /// the outer Border, not the panel.
            /// </summary>
            public static Control Build(IServiceProvider serviceProvider)
            {
                var footer = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(12, 10, 12, 10)
                };
                // LookupResource returns object, so resource values are assigned through SetValue
                // on the property rather than in the typed object initializer above.
                footer.SetValue(Border.BackgroundProperty, LookupResource(serviceProvider, "PanelAltBrush"));
                footer.SetValue(Border.BorderBrushProperty, LookupResource(serviceProvider, "BorderSubtleBrush"));

                var content = new StackPanel();
                footer.Child = content;

                var keyEditor = new ContentControl();
                // The ContentControl puts ProxyKey in as content, so bindings inside
                // ProxyKeyEditorTemplate see ProxyKey as their DataContext rather than the route.
                keyEditor.Bind(ContentControl.ContentProperty, new Binding("ProxyKey"));
                keyEditor.SetValue(ContentControl.ContentTemplateProperty, LookupResource(serviceProvider, "ProxyKeyEditorTemplate"));
                content.Children.Add(keyEditor);

                content.Children.Add(CreateSeparator(serviceProvider));

                var credentialsLabel = new TextBlock
                {
                    Text = "Credentials attached to this route"
                };
                credentialsLabel.Classes.Add("label");
                ToolTip.SetTip(credentialsLabel, LookupResource(serviceProvider, "MultiCredentialHelpText"));
                content.Children.Add(credentialsLabel);

                var noCredentialsHint = new TextBlock
                {
                    Margin = new Thickness(0, 0, 0, 6),
                    Text = "None — requests are forwarded to the upstream with nothing attached."
                };
                noCredentialsHint.Classes.Add("hint");
                // Visibility depends only on HasNoCredentials. The control never inspects the
                // Credentials collection itself.
                noCredentialsHint.Bind(Visual.IsVisibleProperty, new Binding("HasNoCredentials"));
                content.Children.Add(noCredentialsHint);

                // The template lambda ignores its item and scope arguments. Each row is built
                // without data and gets its RouteCredentialItemViewModel as DataContext from its
                // item container, which is how the row's bindings resolve. FuncDataTemplate<T>
                // matches only items of that type.
                var credentialList = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<RouteCredentialItemViewModel>(
                        (item, scope) => BuildAttachedCredentialRow(serviceProvider))
                };
                credentialList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Credentials"));
                content.Children.Add(credentialList);

                // This form is placed between the attached list and the Add button. Its bindings
                // resolve against NewEntry, not the route.
                content.Children.Add(BuildAttachCredentialForm(serviceProvider));

                var addCredentialButton = new Button
                {
                    Content = "Add credential",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 120
                };
                addCredentialButton.Classes.Add("ghost");
                AutomationProperties.SetAutomationId(addCredentialButton, "routes.detail.addCredential");
                // The button sits outside the form, so AddCredentialCommand is looked up on the
                // route's DataContext, not on NewEntry.
                addCredentialButton.Bind(Button.CommandProperty, new Binding("AddCredentialCommand"));
                ToolTip.SetTip(addCredentialButton, LookupResource(serviceProvider, "MultiCredentialHelpText"));
                content.Children.Add(addCredentialButton);

                content.Children.Add(CreateSeparator(serviceProvider));

                var filterPicker = new ContentControl();
                filterPicker.Bind(ContentControl.ContentProperty, new Binding("FilterProfile"));
                filterPicker.SetValue(ContentControl.ContentTemplateProperty, LookupResource(serviceProvider, "FilterProfilePickerTemplate"));
                content.Children.Add(filterPicker);

                var filterHint = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                    Text = "Checks each request's query and its JSON, form or text body (up to 1 MB). A route that carries uploads is best left on None."
                };
                filterHint.Classes.Add("hint");
                content.Children.Add(filterHint);

                return footer;
            }

            // One attached credential: its name, where it is sent, Remove.
            public static Control BuildAttachedCredentialRow(IServiceProvider serviceProvider)
            {
                // Column 0 (*) gives the name and placement text all remaining width. Column 1
                // (Auto) sizes itself to the Remove button.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4) };

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var name = new TextBlock();
                name.Bind(TextBlock.TextProperty, new Binding("CredentialName"));
                text.Children.Add(name);
                // Avalonia reads the comma-separated family names as a fallback list, tried in
                // order.
                var placement = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Cascadia Code, Consolas") };
                placement.Bind(TextBlock.TextProperty, new Binding("PlacementText"));
                placement.SetValue(TextBlock.ForegroundProperty, LookupResource(serviceProvider, "MutedTextBrush"));
                text.Children.Add(placement);
                var missing = new TextBlock { FontSize = 11, Text = "⚠ this credential was deleted — nothing is sent here" };
                missing.SetValue(TextBlock.ForegroundProperty, LookupResource(serviceProvider, "ErrorBrush"));
                // The warning only adds a line. Name and placement stay visible, so a deleted
                // credential still shows what it was.
                missing.Bind(Visual.IsVisibleProperty, new Binding("CredentialMissing"));
                text.Children.Add(missing);
                row.Children.Add(text);

                var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Center };
                remove.Classes.Add("ghost");
                Grid.SetColumn(remove, 1);
                AutomationProperties.SetAutomationId(remove, "routes.detail.removeCredential");
                // RemoveCommand resolves on the row's own item, so each Remove button acts on the
                // credential of its row.
                remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
                row.Children.Add(remove);
                return row;
            }

            // The form of the next credential to attach: which one and where it is sent.
            public static Control BuildAttachCredentialForm(IServiceProvider serviceProvider)
            {
                var form = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
                // From here down every binding resolves against NewEntry. So "Credentials" at the
                // next ComboBox is NewEntry's list of choosable records, not the route's attached
                // Credentials bound in Build.
                form.Bind(StyledElement.DataContextProperty, new Binding("NewEntry"));

                var credential = new ComboBox { Width = 260, PlaceholderText = "Credential to attach…" };
                credential.Bind(ItemsControl.ItemsSourceProperty, new Binding("Credentials"));
                credential.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCredential") { Mode = BindingMode.TwoWay });
                // Records are displayed by their Name. The template's discarded arguments are fine
                // because the TextBlock binds through its DataContext, which is the record.
                credential.ItemTemplate = new FuncDataTemplate<MeldeDex.Core.Models.CredentialRecord>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") });
                AutomationProperties.SetAutomationId(credential, "routes.detail.credential");
                form.Children.Add(credential);

                var fields = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                // Placement, name and prefix fields stay hidden until HasSelectedCredential is
                // true.
                fields.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedCredential"));
                var location = new ComboBox { Width = 100 };
                location.Bind(ItemsControl.ItemsSourceProperty, new Binding("Placements"));
                location.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPlacement") { Mode = BindingMode.TwoWay });
                location.SetValue(ToolTip.TipProperty, LookupResource(serviceProvider, "CredentialPlacementHelpText"));
                fields.Children.Add(location);
                var name = new TextBox { Width = 160, Margin = new Thickness(6, 0, 0, 0) };
                name.Bind(TextBox.TextProperty, new Binding("PlacementName") { Mode = BindingMode.TwoWay });
                // The placeholder comes from PlacementNameLabel instead of a fixed string, so the
                // view model can change the hint.
                name.Bind(TextBox.PlaceholderTextProperty, new Binding("PlacementNameLabel"));
                fields.Children.Add(name);
                var prefix = new TextBox { Width = 100, Margin = new Thickness(6, 0, 0, 0), PlaceholderText = "Value prefix" };
                prefix.Bind(TextBox.TextProperty, new Binding("ValuePrefix") { Mode = BindingMode.TwoWay });
                prefix.SetValue(ToolTip.TipProperty, LookupResource(serviceProvider, "ValuePrefixHelpText"));
                fields.Children.Add(prefix);
                form.Children.Add(fields);

                var preview = new TextBlock();
                preview.Classes.Add("hint");
                // StringFormat wraps the bound value. A PlacementPreview of "abc" would display as
                // "Upstream receives: abc".
                preview.Bind(TextBlock.TextProperty, new Binding("PlacementPreview") { StringFormat = "Upstream receives: {0}" });
                preview.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedCredential")); // else "nothing" reads as the route's state
                form.Children.Add(preview);
                return form;
            }

            /// <summary>
            /// Each call returns a new Border, because a control can have only one parent and Build
            /// adds two separators. Only the top edge is drawn, 1 pixel thick, with 10 pixels of
            /// margin above and below.
            /// </summary>
            private static Border CreateSeparator(IServiceProvider serviceProvider)
            {
                var separator = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(0, 10, 0, 10)
                };
                separator.SetValue(Border.BorderBrushProperty, LookupResource(serviceProvider, "BorderSubtleBrush"));
                return separator;
            }

            private static object LookupResource(IServiceProvider serviceProvider, string key)
            {
                // The extension is resolved once, at build time, with the caller's service
                // provider. StaticResource semantics mean the control keeps that value and does
                // not track later changes to the resource.
                return new StaticResourceExtension(key).ProvideValue(serviceProvider);
            }
        }
    }
}
