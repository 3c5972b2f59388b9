/*
 * Acts as a two-way selector. Convert reports whether the value's text equals the parameter,
 * ignoring case. ConvertBack writes the parameter back only when it is given true.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace RenreLin.Converters
{
    /// <summary>
    /// Converts string to boolean by comparing with parameter (true when equal).
    /// </summary>
    public class StringEqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string? strValue = value?.ToString();
            string? strParam = parameter?.ToString();
            // Two nulls compare equal, so a null value with no parameter returns true.
            return string.Equals(strValue, strParam, StringComparison.OrdinalIgnoreCase);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b && b && parameter != null)
            {
                return parameter.ToString();
            }
            // Binding.DoNothing makes false or non-bool input leave the source unchanged.
            return Binding.DoNothing;
        }
    }
}
