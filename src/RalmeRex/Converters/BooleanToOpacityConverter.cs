/*
 * Maps a flag to an opacity; BoolToOpacityConverter adds nothing and behaves identically.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // True: fully shown; false: hidden (or the opacity given as parameter).
    public class BooleanToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is true)
                return 1d;

            // Parsed with the invariant culture, so the parameter "0.3" gives 0.3 under any
            // locale; a missing or unparsable parameter gives 0.
            return double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity) ? opacity : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Inherits all behaviour, so either name converts the same way.
    /// </summary>
    public sealed class BoolToOpacityConverter : BooleanToOpacityConverter
    {
    }
}
