/*
 * Maps a flag to a font weight for one-way bindings.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class BoolToFontWeightConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives bold; false, null or any other type gives normal.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? FontWeight.Bold : FontWeight.Normal;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
