/*
 * Builds the filters screen in code rather than markup. The constructor runs InitializeComponent,
 * stores the template from DevicePickerTemplate() as a resource, replaces Content with the result
 * of BuildLayout(), and hooks a middle-click handler that closes the view model's flyout.
 * BuildProfileCard creates one expandable profile card. Its header shows the name, a summary, and
 * Duplicate and Remove buttons. Its body holds a rename box, an error line and a list of filter
 * rows. Every binding in the card uses a relative path, so each one resolves against whatever
 * DataContext the card inherits.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

public partial class FiltersView : UserControl
{
    public FiltersView()
    {
        InitializeComponent();
        // The template is stored under its key before Content is built, so it is already present
        // when the layout is created.
        Resources["DevicePickerTemplate"] = DevicePickerTemplate();
        // Assigning Content here replaces anything InitializeComponent set from markup.
        Content = BuildLayout();

        // The handler sits on the whole view, so a press anywhere inside it arrives here unless a
        // child marks the event handled first.
        PointerPressed += OnFlyoutPointerPressed;
    }

    private void OnFlyoutPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the middle button counts; left and right presses pass through untouched.
        if (e.GetCurrentPoint(this).Properties.IsMiddleButtonPressed)
        {
            if (DataContext is FiltersViewModel vm && vm.IsFlyoutOpen)
            {
                // The event is marked handled only when a flyout was actually open; otherwise it
                // keeps bubbling.
                vm.CloseFlyoutCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private static Control BuildProfileCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 14)
        };
        card.Classes.Add("card");

        var expander = new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));
        card.Child = expander;

        // The star column gives the titles all remaining width, and the two Auto columns shrink to
        // fit the buttons placed in columns 1 and 2.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        expander.Header = header;

        var titles = new StackPanel();
        header.Children.Add(titles);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        titles.Children.Add(title);

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        summary.Bind(TextBlock.TextProperty, new Binding("UsedBySummary"));
        summary.Classes.Add("hint");
        titles.Children.Add(summary);

        var duplicate = new Button
        {
            Content = "Duplicate",
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(duplicate, 1);
        duplicate.Classes.Add("ghost");
        duplicate.Bind(Button.CommandProperty, new Binding("DuplicateCommand"));
        // Automation IDs give UI tests stable handles that do not depend on the button text.
        AutomationProperties.SetAutomationId(duplicate, "filters.profile.duplicate");
        header.Children.Add(duplicate);

        var remove = new Button
        {
            Content = "Remove",
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("ghost");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        AutomationProperties.SetAutomationId(remove, "filters.profile.remove");
        header.Children.Add(remove);

        var body = new StackPanel();
        expander.Content = body;

        var nameRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        body.Children.Add(nameRow);

        var nameLabel = new TextBlock
        {
            Text = "Name",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        nameLabel.Classes.Add("label");
        nameRow.Children.Add(nameLabel);

        var nameBox = new TextBox
        {
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(nameBox, 1);
        // With LostFocus, typing "abc" pushes NameText once when the box loses focus, not three
        // times, one per keystroke.
        nameBox.Bind(TextBox.TextProperty, new Binding("NameText")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        });
        AutomationProperties.SetAutomationId(nameBox, "filters.profile.rename");
        nameRow.Children.Add(nameBox);

        var nameError = new TextBlock();
        nameError.Bind(TextBlock.TextProperty, new Binding("NameError"));
        nameError.Classes.Add("error");
        // Visibility follows the same NameError value: null or empty hides the line, any text
        // shows it.
        nameError.Bind(Visual.IsVisibleProperty, new Binding("NameError")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        body.Children.Add(nameError);

        var filters = new ItemsControl();
        filters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Both template arguments are ignored; each built card binds through its DataContext,
        // which is the row item.
        filters.ItemTemplate = new FuncDataTemplate<McpFunnelFilterItemViewModel>(
            (item, _) => BuildFilterCard());
        body.Children.Add(filters);

        return card;
    }
}
