/*
 * Picks a display color for an email address by passing it to the ColorMapper of the MailViewModel
 * bound as the first value. Any other pairing of types yields DoNothing.
 */
using RalmeRex.ViewModels;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeRex.Converters
{
    public sealed class EmailToColorConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must always supply exactly two values; any other count, or null, throws
            // rather than being ignored.
            if (values is null || values.Count != 2)
                throw new NotSupportedException();
            if (values[0] is MailViewModel mailViewModel 
                && values[1] is string emailAddress)
            {
                return mailViewModel.ColorMapper.GetColorForEmail(emailAddress);
            }

            return Avalonia.Data.BindingOperations.DoNothing;
        }
    }
}
