/*
 * Multiplies a bound container width by a bound fraction to get a width in pixels.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeRex.Converters
{

    public sealed class PercentageToWidthConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is null || values.Count != 2)
                throw new NotSupportedException();
            // Unset or null inputs pass this check and leave the target unchanged. Any other type
            // throws.
            if (!values.All(x => x is double || x is UnsetValueType || x == null))
                throw new NotSupportedException();

            if (values[0] is double containerWidth
                && values[1] is double percentage)
            {
                // The percentage is used as a fraction: 0.25 of a width of 400 gives 100, while 25
                // would give 10000.
                return percentage * containerWidth;
            }

            return BindingOperations.DoNothing;
        }
    }
}
