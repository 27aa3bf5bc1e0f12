/*
 * Picks a fill for a flag by handing the true case to BoolToAccentColorConverter, whose result for
 * true is returned as is.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // True: the accent colour; false: transparent.
    public sealed class BooleanToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is true)
                return new BoolToAccentColorConverter().Convert(true, targetType, parameter, culture);

            // Null, false and non-bool values all fall through to transparent.
            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
