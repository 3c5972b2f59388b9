/*
 * Picks a brush for a confidence score, with one colour each for 80 and above, 50 up to 80, and
 * below 50.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenreLin.Converters
{
    public class OcrConfidenceToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double matches, so an int score such as 85 falls through to the grey
            // brush.
            if (value is double d)
            {
                // Arms are tried top down, so 80 hits the first arm and 79.9 the second. NaN fails
                // both relational arms and gets red.
                return d switch
                {
                    >= 80 => new SolidColorBrush(Color.FromRgb(22, 163, 74)),  // Green
                    >= 50 => new SolidColorBrush(Color.FromRgb(202, 138, 4)),  // Yellow
                    _ => new SolidColorBrush(Color.FromRgb(220, 38, 38)),      // Red
                };
            }
            return new SolidColorBrush(Color.FromRgb(130, 130, 130));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
