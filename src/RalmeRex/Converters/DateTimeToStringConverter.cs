using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // A date with its time, e.g. "Mon, Jan 5, 2026 9:00 AM"; "None" where the item has no date.
    public sealed class DateTimeToStringConverter : IValueConverter
    {
        internal static string Format(DateTime date, CultureInfo culture) =>
            date.ToString("ddd, MMM d, yyyy h:mm tt", culture);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is DateTime date && date != DateTime.MinValue ? Format(date, culture) : "None";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
