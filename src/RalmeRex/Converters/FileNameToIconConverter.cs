/*
 * Picks an icon for a file name by its extension through FileIconHelper.
 */
using Avalonia.Data.Converters;
using RalmeRex.Helpers;
using System;
using System.Globalization;
using System.IO;

namespace RalmeRex.Converters
{
    public sealed class FileNameToIconConverter : IValueConverter
    {
        /// <summary>
        /// Null or non-string values and names without a dot both reach FileIconHelper as an empty
        /// extension.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            FileIconHelper.GetIconForExtension(Path.GetExtension(value as string ?? string.Empty));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
