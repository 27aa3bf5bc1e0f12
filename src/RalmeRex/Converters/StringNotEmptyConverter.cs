/*
 * Tests a bound string for visible text.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class StringNotEmptyConverter : IValueConverter
    {
        /// <summary>
        /// Whitespace-only text such as "  " counts as empty, and a non-string value is treated
        /// like null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !string.IsNullOrWhiteSpace(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
