using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Converters;

/// <summary>The colour of a credential row's status dot.</summary>
public sealed class CredentialStatusBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Connected and Ready share the OK colour. Null or any other value is muted.
        var key = value switch
        {
            CredentialStatus.Connected or CredentialStatus.Ready => "OkBrush",
            CredentialStatus.Pending => "AccentBrush",
            CredentialStatus.Expired => "WarningBrush",
            CredentialStatus.Failed => "ErrorBrush",
            _ => "MutedBrush"
        };
        // Falls back to gray when no theme brush is found, for example outside a running App.
        return App.Theme(key) ?? Brushes.Gray;
    }

    /// <summary>
    /// The conversion is one-way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("A status brush cannot be turned back into a status.");
}
