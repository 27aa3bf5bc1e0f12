/*
 * Measures an Aspose MAPI attachment by the length of its binary data and formats it in binary
 * units.
 */
using Aspose.Email.Mapi;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // An attachment's size as text: "512 B", "12.3 KB", "1.5 MB".
    public sealed class MapiAttachmentToSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MapiAttachment attachment)
                return string.Empty;

            // An attachment without data counts as 0 B.
            double size = attachment.BinaryData?.Length ?? 0;
            if (size < 1024)
                return $"{size} B";
            // Thresholds are powers of 1024, e.g. 12600 bytes gives 12600 / 1024 = 12.3 KB, and
            // the "0.#" format drops a trailing .0.
            if (size < 1024 * 1024)
                return (size / 1024).ToString("0.#", culture) + " KB";
            return (size / (1024 * 1024)).ToString("0.#", culture) + " MB";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
