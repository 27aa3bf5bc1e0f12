/*
 * Each converter switches on the runtime type of the bound item, so one item template can bind
 * subject, colour, kind and dates without knowing which kind it holds. The date converters reuse
 * the Format helpers of DateToStringConverter and DateTimeToStringConverter, so their text matches
 * the standalone date converters. None supports binding back.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using RalmeRex.Models;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{
    // Month-view items are events (all day) or appointments: these converters read either kind.
    public sealed class ObjectToSubjectConverter : IValueConverter
    {
        /// <summary>
        /// Any other value, null included, gives an empty subject rather than null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
        {
            EventInfo calendarEvent => calendarEvent.Subject,
            AppointmentInfo appointment => appointment.Subject,
            _ => string.Empty
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class ObjectToColorConverter : IValueConverter
    {
        /// <summary>
        /// DoNothing for unknown items leaves the target's current colour in place instead of
        /// setting it to null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
        {
            EventInfo calendarEvent => calendarEvent.Color,
            AppointmentInfo appointment => appointment.Color,
            _ => BindingOperations.DoNothing
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class ObjectToIsEventBoolConverter : IValueConverter
    {
        /// <summary>
        /// Together with ObjectToIsAppointmentConverter, exactly one is true for an event or an
        /// appointment, and both are false for anything else, null included.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is EventInfo;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class ObjectToIsAppointmentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is AppointmentInfo;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class EventDateToStringConverter : IValueConverter
    {
        /// <summary>
        /// Reads the event's Date in the long form, without a time of day.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is EventInfo calendarEvent ? DateToStringConverter.Format(calendarEvent.Date, culture) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class StartDateToStringConverter : IValueConverter
    {
        /// <summary>
        /// Appointments get date and time, and EndDateToStringConverter uses the same format so
        /// start and end read alike.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is AppointmentInfo appointment ? DateTimeToStringConverter.Format(appointment.StartDate, culture) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class EndDateToStringConverter : IValueConverter
    {
        /// <summary>
        /// Only an AppointmentInfo has an end date here; events and other values give an empty
        /// string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is AppointmentInfo appointment ? DateTimeToStringConverter.Format(appointment.EndDate, culture) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
