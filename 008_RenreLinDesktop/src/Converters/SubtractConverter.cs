/*
 * Returns the value minus a numeric parameter as a double, floored at zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace RenreLin.Converters
{
    /// <summary>
    /// Subtracts a parameter numeric from a value numeric.
    /// </summary>
    public class SubtractConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double val = 0;
            // A double or int is used directly. Any other non-null value is parsed from its text
            // with invariant culture, so '.' is the decimal point whatever the UI culture is. Text
            // that cannot be parsed counts as 0.
            if (value is double d) val = d;
            else if (value is int i) val = i;
            else if (value != null && double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) val = p;
            double sub = 0;
            // A missing or unparseable parameter subtracts nothing.
            if (parameter != null && double.TryParse(parameter.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sp)) sub = sp;
            // Negative results clamp, so 100 minus 120 gives 0.
            return Math.Max(0, val - sub);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
