/*
 * Compares a password with its confirmation from two bindings and returns true when they differ,
 * so true signals a mismatch.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class PasswordMatchToBoolConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null first value gives false, so no mismatch is reported.
            if (values[0] is null && values[0] is null)
                return false;

            if (values is not null
                && values.Count == 2
                && values[0] is string password
                && values[1] is string confirmPassword)
            {
                // This is an ordinal comparison, so "abc" against "ABC" gives true.
                return password != confirmPassword;
            }

            // Any other input, such as a value that is not a string, leaves the target unchanged.
            return BindingOperations.DoNothing;
        }
    }
}
