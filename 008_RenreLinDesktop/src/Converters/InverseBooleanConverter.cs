/*
 * Negates a bool in both binding directions, so the same instance can sit on a TwoWay binding.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace RenreLin.Converters
{
    /// <summary>
    /// Converts boolean values to their inverse (true -> false, false -> true).
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            // Null or non-bool input yields true in both directions, never false.
            return true;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            return true;
        }
    }
}
