/*
 * Builds, in code, the control trees for the individual cells of the API bridge grid. Each factory
 * returns a new control whose bindings use relative paths, so the controls show data only once the
 * hosting row supplies a data context that has those properties. Colours and the proxy-key tooltip
 * come from resource lookups, which resolve from the tree the cell is placed in. Every cell only
 * displays its row except the Enabled checkbox, which writes back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MeldeDex.Views
{
    public partial class ApiBridgeView : UserControl
    {
        /// <summary>
        /// Each call creates a fresh set of controls, so no control instance is shared between
        /// rows.
        /// </summary>
        private static class CellTemplates
        {
            public static Control EndpointCell()
            {
                var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

                // A read-only TextBox keeps the URL selectable. The OneWay binding on the next
                // line means it never writes EndpointUrl back to the row.
                var url = new TextBox();
                panel.Children.Add(url);
                url.Bind(TextBox.TextProperty, new Binding("EndpointUrl") { Mode = BindingMode.OneWay });
                url.IsReadOnly = true;
                url.FontFamily = new FontFamily("Cascadia Code, Consolas");
                url.FontSize = 11d;
                url.Background = Brushes.Transparent;
                url.BorderThickness = new Thickness(0d);
                url.Padding = new Thickness(0d);
                // Zero border, padding and minimum height let the box shrink to the height of its
                // text, so it lines up with the plain Name label below it.
                url.MinHeight = 0d;
                url.Bind(TemplatedControl.ForegroundProperty, url.GetResourceObservable("AccentBrush"));

                var name = new TextBlock();
                panel.Children.Add(name);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                name.FontSize = 11d;
                name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("MutedTextBrush"));

                return panel;
            }

            public static Control RouteCell()
            {
                var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

                var route = new TextBlock();
                panel.Children.Add(route);
                route.Bind(TextBlock.TextProperty, new Binding("RouteName"));
                route.FontSize = 11d;
                route.TextWrapping = TextWrapping.Wrap;

                var warning = new TextBlock();
                panel.Children.Add(warning);
                // The warning text is fixed. It is shown only while the row's IsUnconfigured is
                // true.
                warning.Text = "⚠ tool calls will fail until a route is set";
                warning.FontSize = 11d;
                warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("ErrorBrush"));
                warning.TextWrapping = TextWrapping.Wrap;
                warning.Bind(Visual.IsVisibleProperty, new Binding("IsUnconfigured"));

                return panel;
            }

            public static Control NoteWithDiagnosticCell()
            {
                var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

                var note = new TextBlock();
                panel.Children.Add(note);
                note.Bind(TextBlock.TextProperty, new Binding("Note"));
                note.FontSize = 11d;
                note.TextWrapping = TextWrapping.Wrap;

                var diagnostic = new TextBlock();
                panel.Children.Add(diagnostic);
                diagnostic.Bind(TextBlock.TextProperty, new Binding("Diagnostic"));
                diagnostic.FontSize = 11d;
                diagnostic.Bind(TextBlock.ForegroundProperty, diagnostic.GetResourceObservable("MutedTextBrush"));
                // A long diagnostic is cut to one line with an ellipsis, while the note above
                // wraps in full.
                diagnostic.TextTrimming = TextTrimming.CharacterEllipsis;

                return panel;
            }

            public static Control ProxyKeyCell()
            {
                var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // The tooltip comes from a resource rather than the row, so every row shows the
                // same help text.
                panel.Bind(ToolTip.TipProperty, panel.GetResourceObservable("ProxyKeyHelpText"));

                var hint = new TextBlock();
                panel.Children.Add(hint);
                hint.Bind(TextBlock.TextProperty, new Binding("ProxyKey.ExpiryText"));
                hint.Classes.Add("hint");
                // The "expired" style class is added on top of the fixed "hint" class while
                // ProxyKey.IsExpired is true, so styles can restyle the expiry text.
                hint.BindClass("expired", new Binding("ProxyKey.IsExpired"), null);

                var expired = new TextBlock();
                panel.Children.Add(expired);
                expired.Text = "⚠ expired — this bridge answers 403";
                expired.FontSize = 11d;
                expired.TextWrapping = TextWrapping.Wrap;
                expired.Bind(TextBlock.ForegroundProperty, expired.GetResourceObservable("ErrorBrush"));
                // The same flag drives the class above and this banner, so the two always appear
                // together.
                expired.Bind(Visual.IsVisibleProperty, new Binding("ProxyKey.IsExpired"));

                return panel;
            }

            public static Control EnabledCell()
            {
                var enabled = new CheckBox();
                // The TwoWay binding makes each toggle write Enabled back to the row object. This
                // is the only cell here that changes data.
                enabled.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
                enabled.HorizontalAlignment = HorizontalAlignment.Center;
                enabled.VerticalAlignment = VerticalAlignment.Center;
                ToolTip.SetTip(enabled, "Uncheck to stop serving this endpoint without deleting it.");
                return enabled;
            }
        }
    }
}
