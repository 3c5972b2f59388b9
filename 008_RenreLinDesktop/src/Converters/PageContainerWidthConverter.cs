/*
 * Derives a page container width from a viewport width for single-page, two-page and card layouts.
 * Both the single-value and multi-value forms use 800 as the viewport when the input is missing,
 * non-positive, or neither double nor int. Neither form converts back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace RenreLin.Converters
{
    public class PageContainerWidthConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double viewportWidth = 800;
            if (value is double d && d > 0) viewportWidth = d;
            else if (value is int i && i > 0) viewportWidth = i;
            // A null parameter or an unknown mode uses the single-page formula.
            var mode = parameter?.ToString() ?? "Single";
            if (string.Equals(mode, "TwoPages", StringComparison.OrdinalIgnoreCase))
            {
                // Two pages share the width after 48 of spacing: 1000 gives (1000-48)/2 = 476, and
                // any width below 288 clamps to 120.
                return Math.Max(120, (viewportWidth - 48) / 2);
            }
            if (string.Equals(mode, "ContinuousCard", StringComparison.OrdinalIgnoreCase))
            {
                // Classic capped width for readability
                if (viewportWidth >= 1600) return 380.0;
                // Card width is stepped rather than proportional: 1600 and up gives 380, 1200 to
                // 1599 gives 340, and 900 to 1199 gives 300.
                if (viewportWidth >= 1200) return 340.0;
                if (viewportWidth >= 900) return 300.0;
                // Below 900 the card follows the viewport minus 64 but never drops under 240, so
                // 600 gives 536.
                return Math.Max(240, viewportWidth - 64);
            }
            // Single page: 800 gives 768, with a floor of 120.
            return Math.Max(120, viewportWidth - 32);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or empty array returns 800 directly, not the 768 that the single-page formula
            // would give for the default.
            if (values == null || values.Length < 1) return 800.0;
            double viewportWidth = 800;
            if (values[0] is double d && d > 0) viewportWidth = d;
            else if (values[0] is int i && i > 0) viewportWidth = i;
            bool isTwoPages = false;
            // A missing or non-bool second value means single-page. This form has no
            // ContinuousCard case.
            if (values.Length > 1 && values[1] is bool b)
            {
                isTwoPages = b;
            }
            if (isTwoPages)
            {
                return Math.Max(120, (viewportWidth - 48) / 2);
            }
            return Math.Max(120, viewportWidth - 32);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
