/*
 * Turns a MailboxType into its enum name for display, and turns edited text back into a
 * MailboxType, ignoring case.
 */
using RalmeRex.Helpers.Enums;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class MailboxTypeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any value that is not a MailboxType gives null instead of an error.
            if (value is not MailboxType mailboxType)
                return null;

            return mailboxType.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string stringValue && Enum.TryParse<MailboxType>(stringValue, ignoreCase: true, out var type))
                return type;

            // Text that names no member falls back to Primary, so the binding always gets a valid
            // value.
            return MailboxType.Primary;
        }
    }
}
