using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeRex.Converters
{
    // True when every value is true (a number counts as true when it is not zero).
    public sealed class AndBooleanMultiConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is null || values.Count == 0)
                return false;

            return values.All(value => value switch
            {
                bool flag => flag,
                int number => number != 0,
                long number => number != 0,
                double number => number != 0,
                _ => false
            });
        }
    }
}
