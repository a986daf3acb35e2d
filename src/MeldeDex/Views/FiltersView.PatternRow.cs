/*
 * Builds, in code, the controls for one pattern row in the filters view: a grid holding a wrapping
 * name label, a monospace regex editor and a reset button, with an error line stacked underneath.
 * Each of these four controls gets its content through bindings on property names such as Name,
 * Regex, CanReset and Error, so the row shows whatever data context it is given. Each call to
 * Build returns a new tree.
 */
namespace MeldeDex.Views {
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class FiltersView : UserControl
    {
        private partial class PatternRowTemplate
        {
            public static Control Build()
            {
                var panel = new StackPanel
                {
                    Margin = new Thickness(0, 0, 0, 6)
                };

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("190,*,Auto")
                };
                panel.Children.Add(grid);

                var label = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.TextWrapping = TextWrapping.Wrap; // long names ("German social security number") wrap instead of being cut
                label.Bind(TextBlock.TextProperty, new Binding("Name"));
                label.Bind(ToolTip.TipProperty, new Binding("Hint"));
                grid.Children.Add(label);

                var patternBox = new TextBox
                {
                    FontFamily = new FontFamily("Cascadia Code, Consolas"),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                Grid.SetColumn(patternBox, 1);
                // With LostFocus, Regex is written back only when the box loses focus, not on
                // every keystroke.
                patternBox.Bind(TextBox.TextProperty, new Binding("Regex")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                });
                // These automation ids give the pattern box and the reset button stable handles
                // for UI automation.
                AutomationProperties.SetAutomationId(patternBox, "filters.pattern.regex");
                grid.Children.Add(patternBox);

                var resetButton = new Button();
                Grid.SetColumn(resetButton, 2);
                resetButton.Classes.Add("ghost");
                resetButton.Bind(ContentControl.ContentProperty, new Binding("ResetLabel"));
                resetButton.Bind(InputElement.IsEnabledProperty, new Binding("CanReset"));
                resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
                AutomationProperties.SetAutomationId(resetButton, "filters.pattern.reset");
                grid.Children.Add(resetButton);

                var errorText = new TextBlock();
                errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
                errorText.Classes.Add("error");
                // When Error is null or empty, the error line is hidden and takes no layout space.
                errorText.Bind(Visual.IsVisibleProperty, new Binding("Error")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                // This is added to the outer panel rather than the grid, so the error spans the
                // full row width below the three columns.
                panel.Children.Add(errorText);

                return panel;
            }
        }
    }
}
