/*
 * Builds a margin that only sets the left and top edges from three bound doubles: container
 * spacing, a horizontal offset and a vertical offset. Only the horizontal offset is scaled by the
 * spacing.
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
    public sealed class OffsetsToMarginConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is null || values.Count != 3)
                throw new NotSupportedException();
            // Unset or null entries pass this check, so an unresolved binding ends in DoNothing
            // instead of throwing. Any other type throws.
            if (!values.All(x => x is double || x is UnsetValueType || x == null))
                throw new NotSupportedException();


            if (values[0] is double containerSpacing
                && values[1] is double offsetX
                && values[2] is double offsetY)
            {
                // With spacing 8, offsetX 3 and offsetY 12, the left margin is 24 and the top
                // margin is 12.
                return new Thickness(offsetX * containerSpacing, offsetY, 0, 0);
            }

            return BindingOperations.DoNothing;
        }

        /// <summary>
        /// The conversion only works one way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
