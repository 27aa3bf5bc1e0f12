/*
 * Tests whether a bound sequence has any items; IsListNotEmptyConverter reuses the same check and
 * negates it.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections;
using System.Globalization;

namespace RalmeRex.Converters
{
    // A missing list counts as empty.
    public class IsListEmptyConverter : IValueConverter
    {
        /// <summary>
        /// Probes only for a first element, so any IEnumerable works without a Count; a string
        /// counts too, "" as empty and "ab" as not.
        /// </summary>
        protected static bool IsEmpty(object value) =>
            value is not IEnumerable list || !list.GetEnumerator().MoveNext();

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            IsEmpty(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class IsListNotEmptyConverter : IsListEmptyConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !IsEmpty(value);
    }
}
