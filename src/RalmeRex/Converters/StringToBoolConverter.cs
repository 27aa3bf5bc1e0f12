/*
 * Converts between text and a flag in both directions.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // "True"/"False" text to a bool and back.
    public sealed class StringToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Case and surrounding spaces are ignored, so " true " is true; unparsable or null text is
        /// false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            bool.TryParse(value as string, out var flag) && flag;

        /// <summary>
        /// Non-bool values write back as "False".
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool flag ? flag.ToString() : bool.FalseString;
    }
}
