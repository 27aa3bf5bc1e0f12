/*
 * Formats a date for a day header with the binding's culture, so the abbreviated weekday name
 * follows that culture.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // Week-day and day of month, e.g. "Mon 5".
    public sealed class DateTimeToWeekDayDayConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not a DateTime, including null, gives an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is DateTime date ? date.ToString("ddd d", culture) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
