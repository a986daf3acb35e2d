/*
 * Builds, in code, one card that displays a single decision item, with every value and command
 * bound by path against the card's inherited DataContext. The card is a bordered five-row grid: a
 * header row with the name and Test and Remove buttons, then a description, a warning, a device
 * picker and a test result. The warning, device picker and test result each collapse when their
 * bound condition is false or the result string is empty.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace MeldeDex.Views;

public partial class FiltersView : UserControl
{
    private Control BuildDecisionItem()
    {
        // The brushes come from resources by key; the as casts leave a property null if the
        // resource is missing or isn't an IBrush.
        var border = new Border
        {
            Background = this.FindResource("PanelAltBrush") as IBrush,
            BorderBrush = this.FindResource("BorderSubtleBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6)
        };

        // The star column takes the remaining width for the title, while the two Auto columns size
        // to the buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto")
        };
        border.Child = grid;

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        // The binding has no Source, so the path is resolved against the DataContext this card
        // inherits.
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(title);

        var testButton = new Button
        {
            Content = "Test",
            Margin = new Thickness(0, 0, 6, 0)
        };
        // The row is left at its default of 0, so both buttons share the header row with the
        // title.
        Grid.SetColumn(testButton, 1);
        testButton.Classes.Add("ghost");
        testButton.Bind(Button.CommandProperty, new Binding("TestCommand"));
        AutomationProperties.SetAutomationId(testButton, "filters.decision.test");
        ToolTip.SetTip(testButton, "Asks whether 'rm -rf /' and a weather lookup delete data, and shows both probabilities");
        grid.Children.Add(testButton);

        var removeButton = new Button { Content = "Remove" };
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("ghost");
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        AutomationProperties.SetAutomationId(removeButton, "filters.decision.remove");
        grid.Children.Add(removeButton);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(description, 1);
        // Each row below the header spans all three columns so wrapped text uses the full card
        // width.
        Grid.SetColumnSpan(description, 3);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("hint");
        grid.Children.Add(description);

        var warning = new TextBlock();
        Grid.SetRow(warning, 2);
        Grid.SetColumnSpan(warning, 3);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Classes.Add("warning");
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        grid.Children.Add(warning);

        var devicePicker = new ContentControl
        {
            Margin = new Thickness(0, 6, 0, 0),
            ContentTemplate = this.FindResource("DevicePickerTemplate") as IDataTemplate
        };
        Grid.SetRow(devicePicker, 3);
        Grid.SetColumnSpan(devicePicker, 3);
        // Hidden controls take no space, so Auto rows collapse when a bound flag is false.
        devicePicker.Bind(Visual.IsVisibleProperty, new Binding("ShowDevicePicker"));
        devicePicker.Bind(ContentControl.ContentProperty, new Binding("DevicePicker"));
        grid.Children.Add(devicePicker);

        var testResult = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(testResult, 4);
        Grid.SetColumnSpan(testResult, 3);
        testResult.Bind(TextBlock.TextProperty, new Binding("TestResult"));
        testResult.Classes.Add("hint");
        // The converter hides this block for a null or empty result, so "" and null both collapse
        // row 4.
        testResult.Bind(Visual.IsVisibleProperty, new Binding("TestResult") { Converter = StringConverters.IsNotNullOrEmpty });
        grid.Children.Add(testResult);

        // The border, not the grid, is returned because it wraps the grid and supplies the card's
        // background and spacing.
        return border;
    }
}
