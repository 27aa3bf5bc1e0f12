using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // "Week N" of the year, weeks starting on Sunday as in the week view.
    public sealed class DateToWeekNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime date)
                return string.Empty;

            int week = culture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
            return $"Week {week}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
