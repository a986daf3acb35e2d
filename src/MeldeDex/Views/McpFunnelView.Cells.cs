/*
 * Builds the cell controls for a funnel grid's columns in code, one factory method per column.
 * Every call returns new controls, and their bindings use paths that resolve against each row's
 * data context. Brushes and the help tooltip come from resource lookups, so they follow later
 * resource changes. The methods share no state.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MeldeDex.Views;

public partial class McpFunnelView
{
    private static class GridCells
    {
        // Proxy key row: selectable read-only key above its state line.
        public static StackPanel BuildProxyKey()
        {
            StackPanel panel = new() { VerticalAlignment = VerticalAlignment.Center };

            TextBox key = new();
            panel.Children.Add(key);
            // OneWay keeps the displayed key from ever being written back to the row, even though
            // a TextBox would normally push its text back.
            key.Bind(TextBox.TextProperty, new Binding("ProxyKey.DisplayKey") { Mode = BindingMode.OneWay });
            // A read-only TextBox rather than a TextBlock lets the user select and copy the key.
            // Removing the background, border, padding and minimum height below makes it look like
            // plain text.
            key.IsReadOnly = true;
            key.FontFamily = new FontFamily("Cascadia Code, Consolas");
            key.FontSize = 11;
            key.Background = Brushes.Transparent;
            key.BorderThickness = new Thickness(0);
            key.Padding = new Thickness(0);
            key.MinHeight = 0;
            key.Bind(TemplatedControl.ForegroundProperty, key.GetResourceObservable("AccentBrush"));

            TextBlock state = new();
            panel.Children.Add(state);
            state.Bind(TextBlock.TextProperty, new Binding("KeyCreatedText"));
            state.FontSize = 11;
            state.Bind(TextBlock.ForegroundProperty, state.GetResourceObservable("MutedTextBrush"));

            return panel;
        }

        public static TextBlock BuildSourcePrefix()
        {
            TextBlock prefix = new();
            prefix.Bind(TextBlock.TextProperty, new Binding("Prefix"));
            prefix.VerticalAlignment = VerticalAlignment.Center;
            return prefix;
        }

        // Expiry column: hint line plus a warning shown only for expired funnels.
        public static StackPanel BuildKeyExpiry()
        {
            StackPanel panel = new() { VerticalAlignment = VerticalAlignment.Center };
            // The tooltip covers the whole cell, both the hint and the warning.
            panel.Bind(ToolTip.TipProperty, panel.GetResourceObservable("ProxyKeyHelpText"));

            TextBlock hint = new();
            panel.Children.Add(hint);
            hint.Bind(TextBlock.TextProperty, new Binding("ProxyKey.ExpiryText"));
            hint.Classes.Add("hint");
            // The "expired" class is on the hint only while ProxyKey.IsExpired is true, so styles
            // can restyle expired hints.
            hint.BindClass("expired", new Binding("ProxyKey.IsExpired"), null!);

            TextBlock warn = new();
            panel.Children.Add(warn);
            warn.Text = "⚠ expired — this funnel answers 403";
            warn.FontSize = 11;
            warn.TextWrapping = TextWrapping.Wrap;
            warn.Bind(TextBlock.ForegroundProperty, warn.GetResourceObservable("ErrorBrush"));
            // This shares the same flag as the hint's class, so the warning and the expired
            // styling always appear together.
            warn.Bind(Visual.IsVisibleProperty, new Binding("ProxyKey.IsExpired"));

            return panel;
        }

        public static CheckBox BuildEnabledBox()
        {
            CheckBox enabled = new();
            // TwoWay writes each toggle straight back to the row's Enabled value.
            enabled.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
            enabled.HorizontalAlignment = HorizontalAlignment.Center;
            enabled.VerticalAlignment = VerticalAlignment.Center;
            return enabled;
        }

        public static Button BuildDeleteButton()
        {
            Button delete = new()
            {
                Content = "Delete",
                Margin = new Thickness(2),
            };
            delete.Classes.Add("ghost");
            // Each row's button gets this same automation id.
            AutomationProperties.SetAutomationId(delete, "funnels.funnel.delete");
            // A Binding with no path passes the row's data context itself as the command
            // parameter.
            delete.Bind(Button.CommandParameterProperty, new Binding());
            return delete;
        }
    }
}
