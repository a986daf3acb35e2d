/*
 * Builds the Avalonia controls for the cells of the routes grid in code: each static builder
 * returns a fresh control whose text and visibility come from bindings resolved against the row's
 * data context. Colours and the proxy-key help text are looked up from the application's resources
 * when the cell is built, so the builders must run after those resources are loaded. Warning lines
 * stay hidden until their bound flag turns true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace MeldeDex.Views;

public partial class RoutesView : UserControl
{
    private static Control BuildTokensSentCell()
    {
        var text = new TextBlock();
        text.TextWrapping = TextWrapping.Wrap; text.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; // several credentials do not fit the column on one line
        text.Bind(TextBlock.TextProperty, new Binding("TokensSent"));
        return text;
    }

    /// <summary>
    /// Stacks the endpoint value over its note; the whole cell shows the row's Summary as a
    /// tooltip.
    /// </summary>
    private static Control BuildLocalEndpointCell()
    {
        var panel = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        panel.Bind(ToolTip.TipProperty, new Binding("Summary"));

        // A borderless, transparent read-only TextBox looks like plain text but still lets the
        // user select and copy the endpoint.
        var match = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
            FontSize = 11,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            Foreground = (IBrush)Application.Current!.FindResource("AccentBrush")!,
        };
        // TextBox.Text binds two-way by default, so OneWay keeps the box from ever writing back to
        // LocalEndpoint.
        match.Bind(TextBox.TextProperty, new Binding("LocalEndpoint") { Mode = BindingMode.OneWay });

        var text = new TextBlock { FontSize = 11 };
        text.Bind(TextBlock.TextProperty, new Binding("EndpointNote"));
        text.Foreground = (IBrush)Application.Current!.FindResource("MutedTextBrush")!;

        panel.Children.Add(match);
        panel.Children.Add(text);
        return panel;
    }

    private static Control BuildProxyKeyCell()
    {
        var text = new TextBlock();
        // The path walks through ProxyKey, so a row without a key shows no expiry text.
        text.Bind(TextBlock.TextProperty, new Binding("ProxyKey.ExpiryText"));
        text.Classes.Add("hint");
        // Adds the "expired" style class while ProxyKey.IsExpired is true and removes it when it
        // turns false.
        text.BindClass("expired", new Binding("ProxyKey.IsExpired"), null!);

        var warning = new TextBlock
        {
            Text = "⚠ expired — this route answers 403",
            FontSize = 11,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = (IBrush)Application.Current!.FindResource("ErrorBrush")!,
        };
        warning.Bind(Visual.IsVisibleProperty, new Binding("ProxyKey.IsExpired"));

        var panel = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = { text, warning } };
        // The tooltip is one static resource rather than a binding, so every row shows the same
        // help text.
        ToolTip.SetTip(panel, Application.Current!.FindResource("ProxyKeyHelpText"));
        return panel;
    }

    private static Control BuildForwardsToCell()
    {
        var name = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("UpstreamName"));

        var address = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 11,
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
        };
        address.Bind(TextBlock.TextProperty, new Binding("UpstreamAddress"));
        address.Foreground = (IBrush)Application.Current!.FindResource("MutedTextBrush")!;

        var warning = new TextBlock
        {
            Text = "⚠ upstream missing — this route is not served",
            FontSize = 11,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = (IBrush)Application.Current!.FindResource("ErrorBrush")!,
        };
        // Shown only while UpstreamMissing is true; otherwise the cell holds just the name and
        // address.
        warning.Bind(Visual.IsVisibleProperty, new Binding("UpstreamMissing"));

        var panel = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = { name, address, warning } };
        panel.Bind(ToolTip.TipProperty, new Binding("Summary"));
        return panel;
    }
}
