/*
 * Reports whether a bound value is null; IsNotNullConverter overrides Convert to give the opposite
 * answer, and neither converts back.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    public class IsNullConverter : IValueConverter
    {
        /// <summary>
        /// Only a real null gives true; an empty string or zero is not null.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class IsNotNullConverter : IsNullConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is not null;
    }
}
