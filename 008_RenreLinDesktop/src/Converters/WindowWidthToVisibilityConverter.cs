/*
 * Shows or collapses an element by comparing a bound double width against a parameter of the form
 * "OP:number", such as "LT:900".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace RenreLin.Converters
{
    public class WindowWidthToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-double value or a missing parameter keeps the element visible.
            if (!(value is double width) || parameter is not string param) return Visibility.Visible;
            var parts = param.Split(':');
            // A malformed parameter such as "LT900" or "LT:abc" also stays visible. The number is
            // parsed with the current thread culture.
            if (parts.Length != 2 || !double.TryParse(parts[1], out double limit)) return Visibility.Visible;
            // Operator names ignore case, and an unknown one such as "EQ" means visible. With
            // "GTE:1200", width 1200 is visible and 1199.5 is collapsed.
            var cond = parts[0].ToUpperInvariant();
            bool visible = cond switch
            {
                "GTE" => width >= limit,
                "GT" => width > limit,
                "LT" => width < limit,
                "LTE" => width <= limit,
                _ => true,
            };
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
