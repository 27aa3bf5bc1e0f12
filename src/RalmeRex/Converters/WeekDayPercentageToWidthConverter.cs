using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeRex.Converters
{
    // The week view splits the scroller's width into seven day columns.
    public sealed class WeekDayPercentageToMinWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double width ? width / 7 : BindingOperations.DoNothing;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    // Width of an entry in a day column: its share (Percentage) of the day's width, the whole day without one.
    public sealed class WeekDayPercentageToWidthConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is null || values.Count < 1 || values[0] is not double width)
                return BindingOperations.DoNothing;

            double share = values.Count > 1 && values[1] is double percentage ? percentage : 1d;
            return width / 7 * share;
        }
    }

    // Margin of an entry in the week grid: [day width, day index, minutes offset].
    public sealed class WeekOffsetsToMarginConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is null || values.Count != 3)
                return BindingOperations.DoNothing;

            if (values[0] is double dayWidth && values[1] is double dayIndex && values[2] is double offsetY)
                return new Thickness(dayWidth * dayIndex, offsetY, 0, 0);

            return BindingOperations.DoNothing;
        }
    }

    // The search flyout takes the window's width less its margins, never under 300.
    public sealed class SearchFlyoutWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double width ? Math.Max(300, width - 40) : BindingOperations.DoNothing;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
