using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace RenreLin.Converters
{
    /// <summary>
    /// Converts null or whitespace strings to a specific visibility.
    /// By default maps null/empty/whitespace -> Collapsed, otherwise -> Visible.
    /// If the value is "--" or empty, it treats it as null.
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        public static readonly NullToVisibilityConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A string that is "--" after trimming counts as null, as do null, empty and
            // whitespace-only strings.
            bool isNull = value == null
                || (value is string s && (string.IsNullOrWhiteSpace(s) || s.Trim() == "--"));
            // The parameter match is exact and case-sensitive; any other parameter keeps the
            // default mapping.
            if (parameter?.ToString() == "Inverse")
            {
                return isNull ? Visibility.Visible : Visibility.Collapsed;
            }
            return isNull ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
