/*
 * Adds a numeric ConverterParameter to a bound value and returns a double; the reverse direction
 * is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenreLin.Converters;

/// <summary>
/// Converter cộng giá trị số dựa vào parameter truyền vào.
/// Cách sử dụng: {Binding Width, Converter={StaticResource AddConverter}, ConverterParameter=-40}
/// </summary>
public class AddConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Doubles and ints are used directly, anything else is parsed from its text with invariant
        // culture, and null or unparsable input counts as 0.
        double val = 0;
        if (value is double dbl)
            val = dbl;
        else if (value is int i)
            val = i;
        else if (value != null && double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            val = parsed;

        double param = 0;
        if (parameter != null && double.TryParse(parameter.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var paramParsed))
            param = paramParsed;

        // Example: Width 200 with parameter -40 gives 160.0.
        return val + param;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
