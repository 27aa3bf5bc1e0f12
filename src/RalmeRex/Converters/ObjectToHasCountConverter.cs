using Avalonia.Data.Converters;
using RalmeRex.Models;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // Parameter "True": the folder holds items; "False": the folder is empty. No folder: false.
    public sealed class ObjectToHasCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not TreeNode node)
                return false;

            bool wanted = !string.Equals(parameter?.ToString(), "False", StringComparison.OrdinalIgnoreCase);
            return (node.Count > 0) == wanted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
