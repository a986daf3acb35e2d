using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace MeldeDex.Behaviors;

/// <summary>Lets a DataGrid row be unselected by clicking it again, so its row details
/// (shown when selected) open on the first click and close on the second.</summary>
public static class RowSelectionToggle
{
    public static readonly AttachedProperty<bool> EnableProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>("Enable", typeof(RowSelectionToggle));

    static RowSelectionToggle()
    {
        EnableProperty.Changed.AddClassHandler<DataGrid>((grid, e) =>
        {
            // Removing first means setting Enable to true repeatedly still leaves a single
            // handler.
            grid.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            if (e.NewValue is true)
                grid.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        });
    }

    public static bool GetEnable(DataGrid grid) => grid.GetValue(EnableProperty);
    public static void SetEnable(DataGrid grid, bool value) => grid.SetValue(EnableProperty, value);

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button toggles the selection.
        if (sender is not DataGrid grid || e.Source is not Visual source
            || !e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed)
            return;
        if (Toggle(grid, source))
            e.Handled = true;
    }

    /// <summary>Unselects the row <paramref name="source"/> lies in when that row is the selected one and the
    /// press was on its cells (not on its details or on a control inside a cell). Returns true when it did.</summary>
    public static bool Toggle(DataGrid grid, Visual source)
    {
        foreach (var visual in source.GetSelfAndVisualAncestors())
        {
            // Presses on row details or editing controls keep the row selected so those controls
            // still work.
            if (visual is DataGridDetailsPresenter or Button or TextBox or ComboBox)
                return false;
            if (visual is DataGridRow row)
            {
                // A press on a row that is not selected falls through to normal selection.
                if (row.DataContext is null || !ReferenceEquals(row.DataContext, grid.SelectedItem))
                    return false;
                grid.SelectedItem = null;
                return true;
            }
            // The walk stops at the grid, so nothing outside it can toggle.
            if (ReferenceEquals(visual, grid))
                return false;
        }
        return false;
    }
}
