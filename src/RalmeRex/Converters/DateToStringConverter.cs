/*
 * Formats a date in long form; Format is shared so that EventDateToStringConverter renders event
 * dates the same way.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // The long date of an all-day entry, e.g. "Monday, January 5, 2026".
    public sealed class DateToStringConverter : IValueConverter
    {
        /// <summary>
        /// Uses the passed culture for day and month names; the time part of the date is ignored.
        /// </summary>
        internal static string Format(DateTime date, CultureInfo culture) =>
            date.ToString("dddd, MMMM d, yyyy", culture);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is DateTime date ? Format(date, culture) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
