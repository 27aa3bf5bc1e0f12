/*
 * Reads the Name of a bound TreeNode for a one-way header binding.
 */
using Avalonia.Data.Converters;
using RalmeRex.Models;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // The title shown over a folder's items: the folder's name.
    public sealed class TreeNodeToTitleConverter : IValueConverter
    {
        /// <summary>
        /// Null or any other type gives an empty title, so an unset selection shows an empty header
        /// rather than failing the binding.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is TreeNode node ? node.Name : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
