/*
 * Builds the data template that shows a DevicePickerViewModel as one horizontal "Runs on" row with
 * two combo boxes, each bound by property name to the view model in its data context.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;

public partial class FiltersView : UserControl
{
    /// <summary>
    /// The builder ignores both lambda arguments, so every binding resolves against the data
    /// context the template host gives the built controls.
    /// </summary>
    private static IDataTemplate DevicePickerTemplate()
        => new FuncDataTemplate<DevicePickerViewModel>((_, _) =>
        {
            var cpu = new ComboBox { Width = 90 };
            cpu.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(DevicePickerViewModel.DeviceKinds)));
            cpu.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(DevicePickerViewModel.SelectedDeviceKind)));
            AutomationProperties.SetAutomationId(cpu, "filters.device");
            /* CPU is usually faster for short tool calls. A GPU that cannot start the model falls back to the CPU, and
               the activity log says so. */
            ToolTip.SetTip(cpu, "CPU is usually faster for short tool calls. A GPU that cannot start the model falls back to the CPU, and the activity log says so.");

            // This list appears only while GpuVisible is true; otherwise the row shrinks to the
            // label and the kind picker.
            var gpu = new ComboBox { Width = 320 };
            gpu.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(DevicePickerViewModel.Gpu)));
            gpu.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(DevicePickerViewModel.SelectedGpu)));
            gpu.Bind(Control.IsVisibleProperty, new Binding(nameof(DevicePickerViewModel.GpuVisible)));
            // Automation ids let UI automation find each picker, and this id extends the kind
            // picker's id.
            AutomationProperties.SetAutomationId(gpu, "filters.device.gpu");

            // Child order sets the left-to-right order: label, kind picker, then GPU list.
            return new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = {
                        new TextBlock { Text = "Runs on", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center },
                        cpu,
                        gpu,
                    }
            };
        });
}
