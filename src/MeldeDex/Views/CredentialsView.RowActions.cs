/*
 * Builds, in code, the controls for one credentials row: a text block showing the row item's
 * DisplayName and a wrapping strip of action buttons. Each button takes its command from the
 * view's own DataContext and passes the row item as the parameter, so one view-model command
 * serves every row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace MeldeDex.Views;

public partial class CredentialsView : UserControl
{
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private Control BuildRowActions()
    {
        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 4)
        };

        // Connect's label comes from the row's ConnectLabel, and it shares CanConnect with
        // Refresh, so the two show and hide together.
        var connect = CreateRowButton("credentials.row.connect", "ConnectCommand");
        connect.Bind(ContentControl.ContentProperty, new Binding("ConnectLabel"));
        connect.Bind(Visual.IsVisibleProperty, new Binding("CanConnect"));
        panel.Children.Add(connect);

        var disconnect = CreateRowButton("credentials.row.disconnect", "DisconnectCommand");
        disconnect.Content = "Disconnect";
        // Bindings without a Source resolve against the button's inherited DataContext, which is
        // the row item, not the view model.
        disconnect.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));
        panel.Children.Add(disconnect);

        var refresh = CreateRowButton("credentials.row.refresh", "RefreshCommand");
        refresh.Content = "Refresh";
        refresh.Bind(Visual.IsVisibleProperty, new Binding("CanConnect"));
        panel.Children.Add(refresh);

        var test = CreateRowButton("credentials.row.test", "TestCommand");
        test.Content = "Test";
        test.Bind(Visual.IsVisibleProperty, new Binding("SupportsTest"));
        // The tooltip is a resource found from this view, looked up once when the row is built.
        ToolTip.SetTip(test, this.FindResource("TestEndpointHelpText"));
        panel.Children.Add(test);

        // Edit and Delete have no visibility binding and appear on every row.
        var edit = CreateRowButton("credentials.row.edit", "EditCommand");
        edit.Content = "Edit";
        panel.Children.Add(edit);

        var delete = CreateRowButton("credentials.row.delete", "DeleteCommand");
        delete.Content = "Delete";
        panel.Children.Add(delete);

        return panel;
    }

    private static Control BuildRowText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }

    private Button CreateRowButton(string automationId, string commandName)
    {
        var button = new Button
        {
            Margin = new Thickness(2, 2, 2, 2)
        };
        button.Classes.Add("ghost");
        AutomationProperties.SetAutomationId(button, automationId);
        // The view as source, not an ancestor: see RoutesView's upstream Delete button.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}") { Source = this });
        // An empty binding yields the button's DataContext, so the command receives the clicked
        // row's item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
