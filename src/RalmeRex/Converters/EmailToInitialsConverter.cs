/*
 * Derives up to two uppercase initials from the local part of an email address, the text before
 * the first '@'. Separators are '.', space and '_'. With two or more parts, the result is the
 * first letters of the first two parts, so "first.last@…" gives "FL". With one part, it is that
 * part's first two characters, so "admin@…" gives "AD".
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class EmailToInitialsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string emailAddress || string.IsNullOrWhiteSpace(emailAddress))
                return string.Empty;

            var localPart = emailAddress.Split('@')[0];

            if (string.IsNullOrWhiteSpace(localPart))
                return string.Empty;

            var parts = localPart.Split(new[] { '.', ' ', '_' }, StringSplitOptions.RemoveEmptyEntries);

            // This happens only when the local part is made entirely of separators, for example
            // "._". The raw characters are then used instead.
            if (parts.Length == 0)
                return localPart.Length < 2 ? localPart.ToUpperInvariant() : localPart.Substring(0, 2).ToUpperInvariant();

            if (parts.Length == 1)
                return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0].Substring(0, 2).ToUpperInvariant();

            var first = parts[0][0].ToString().ToUpperInvariant();
            var second = parts[1][0].ToString().ToUpperInvariant();

            return first + second;
        }

        /// <summary>
        /// Nothing is converted back; the source stays unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            BindingOperations.DoNothing;
    }
}
