using Avalonia.Data.Converters;
using RalmeRex.Helpers.Enums;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // Only a file that is still being processed can be cancelled.
    public sealed class StatusToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Status status && status == Status.Processing;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
