using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using MeldeDex.Converters;

namespace MeldeDex.Views;

public partial class CredentialsView : UserControl
{
	// Resource registered under the key "StatusBrush".
	private static CredentialStatusBrushConverter CreateStatusBrushConverter()
	{
		return new CredentialStatusBrushConverter();
	}

	// Cell showing a single text value, centred vertically and optionally wrapped.
	private static TextBlock BuildTextCell(string bindingPath, bool wrap)
	{
		var text = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center
		};
		if (wrap)
			text.TextWrapping = TextWrapping.Wrap;
		text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
		return text;
	}

	// Cell showing a coloured status dot followed by a wrapped label.
	private Control BuildStatusCell(string statusPath, string labelPath)
	{
		var panel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};

		// Dot 8 plus gap 7 plus label 140 makes 155, which leaves 15 of the 170-wide status column
		// spare.
		var dot = new Ellipse
		{
			Width = 8d,
			Height = 8d,
			Margin = new Thickness(0d, 0d, 7d, 0d),
			VerticalAlignment = VerticalAlignment.Center
		};
		// The converter is looked up once, when the cell is built, so StatusBrush must already be
		// in the view's resources by then. A missing key makes the cast null, and the fill is then
		// bound without any conversion.
		dot.Bind(Shape.FillProperty, new Binding(statusPath)
		{
			Converter = this.FindResource("StatusBrush") as IValueConverter
		});
		panel.Children.Add(dot);

		var label = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 140d, // the status column is 170 wide: wrap the expiry instead of clipping it
			VerticalAlignment = VerticalAlignment.Center
		};
		label.Bind(TextBlock.TextProperty, new Binding(labelPath));
		panel.Children.Add(label);

		return panel;
	}
}
