/*
 * Joins a start and an end DateTime into one label in 12-hour form with the culture's AM/PM
 * designator. For example, 09:05 and 14:30 under en-US give "09:05AM - 02:30PM". If either value
 * is not a DateTime, the result is an empty string.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class DateTimeToTimeRangeConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] is DateTime from && values[1] is DateTime to)
            {
                var fromStr = from.ToString("hh:mmtt", culture);
                var toStr = to.ToString("hh:mmtt", culture);
                return fromStr + " - " + toStr;
            }

            return string.Empty;
        }
    }
}
