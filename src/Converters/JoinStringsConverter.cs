using System.Globalization;
using Avalonia.Data.Converters;

namespace Jalvitec.UI.Converters;

public sealed class JoinStringsConverter : IValueConverter
{
    public static readonly JoinStringsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IEnumerable<string> items ? string.Join(", ", items) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
