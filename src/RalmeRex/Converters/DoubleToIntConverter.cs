/*
 * Converts between double and int both ways; other types give zero.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class DoubleToIntConverter : IValueConverter
    {
        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double number ? (int)Math.Round(number) : 0;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int number ? (double)number : 0d;
    }
}
