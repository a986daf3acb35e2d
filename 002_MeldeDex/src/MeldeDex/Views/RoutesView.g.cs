using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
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
        private partial class XamlClosure_9
        {
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var footer = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(12, 10, 12, 10)
                };
                footer.SetValue(Border.BackgroundProperty, LookupResource(serviceProvider, "PanelAltBrush"));
                footer.SetValue(Border.BorderBrushProperty, LookupResource(serviceProvider, "BorderSubtleBrush"));

                var content = new StackPanel();
                footer.Child = content;

                var keyEditor = new ContentControl();
                keyEditor.Bind(ContentControl.ContentProperty, new Binding("Selected"));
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
                noCredentialsHint.Bind(Visual.IsVisibleProperty, new Binding("HasNoCredentials"));
                content.Children.Add(noCredentialsHint);

                var credentialList = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<RouteCredentialItemViewModel>(
                        (item, scope) => (Control)Build_2(serviceProvider))
                };
                credentialList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Credentials"));
                content.Children.Add(credentialList);

                var addCredentialButton = new Button
                {
                    Content = "Add credential",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 120
                };
                addCredentialButton.Classes.Add("ghost");
                AutomationProperties.SetAutomationId(addCredentialButton, "routes.detail.addCredential");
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
                return new StaticResourceExtension(key).ProvideValue(serviceProvider);
            }
        }
    }
}
