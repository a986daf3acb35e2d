/*
 * Builds in code the Avalonia controls for one group of vault choices and for a single choice
 * button. A group panel binds to its item's IsVisible, Title, Choices and HasChoices. It shows the
 * choices as wrapping buttons or, when there are none, one Use button for the whole group. Every
 * button takes its enabled state and command from the DataContext of the nearest UserControl above
 * it and passes its own item as the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MeldeDex.Core.Session;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

public partial class SetupView : UserControl
{
    /// <summary>An item of PopulateLayout's vault list: the group's title, its choice buttons, or a button that uses the group.</summary>
    private static Control BuildChoiceGroup()
    {
        var group = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Binding to the item's IsVisible hides the whole group, title and buttons included.
        group.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("hint");
        group.Children.Add(title);

        // BuildChoiceButton renders each choice. The template ignores its arguments, and the
        // button takes the choice view model as its DataContext.
        var choices = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>((_, _) => BuildChoiceButton())
        };
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        group.Children.Add(choices);

        var useButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 130
        };
        // The leading ! negates HasChoices, so this button appears only when the group has no
        // choices.
        useButton.Bind(Visual.IsVisibleProperty, new Binding("!HasChoices"));
        useButton.Bind(InputElement.IsEnabledProperty, ParentViewModelBinding("!DataContext.IsBusy"));
        useButton.Bind(Button.CommandProperty, ParentViewModelBinding("DataContext.UseGroupCommand"));
        // A Binding with no path passes the DataContext itself, here the group, as the command
        // parameter.
        useButton.Bind(Button.CommandParameterProperty, new Binding());

        var useText = new TextBlock();
        // A group titled Recent shows Use Recent.
        useText.Bind(TextBlock.TextProperty, new Binding("Title") { StringFormat = "Use {0}" });
        useButton.Content = useText;
        group.Children.Add(useButton);

        return group;
    }

    /// <summary>A choice button, in a group and in PopulateLayout's list of actions.</summary>
    private static Control BuildChoiceButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 6),
            MinWidth = 130
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(InputElement.IsEnabledProperty, ParentViewModelBinding("!DataContext.IsBusy"));
        button.Bind(Button.CommandProperty, ParentViewModelBinding("DataContext.SelectChoiceCommand"));
        // A Binding with no path passes the choice view model itself to SelectChoiceCommand.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Walks up to the nearest UserControl, whose DataContext holds IsBusy and the commands,
    /// because each item's own DataContext is the group or the choice.
    /// </summary>
    private static Binding ParentViewModelBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };
}
