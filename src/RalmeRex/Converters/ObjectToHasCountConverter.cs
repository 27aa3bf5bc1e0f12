using Avalonia.Data.Converters;
using RalmeRex.Models;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // Whether the folder holds items; the parameter "True" turns the answer round (the empty state).
    public sealed class ObjectToHasCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool hasCount = value is TreeNode node && node.Count > 0;
            bool invert = string.Equals(parameter?.ToString(), "True", StringComparison.OrdinalIgnoreCase);
            return hasCount != invert;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
