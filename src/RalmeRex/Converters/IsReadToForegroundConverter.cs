using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // An unread message is drawn in the accent colour, a read one in the normal text colour.
    public sealed class IsReadToForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is false)
                return new BoolToAccentColorConverter().Convert(true, targetType, parameter, culture);

            if (Avalonia.Application.Current?.TryFindResource("SystemControlForegroundBaseHighBrush", out var brush) == true)
                return brush!;

            return Brushes.Black;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
