/*
 * Turns calendar items into lightweight display records holding a subject, a start date and a
 * brush. Both factory methods apply the same rule: a subject containing "Birthday"
 * (case-sensitive) gets a cake emoji prefix. Each record's color comes from
 * ColorHelper.GetRandomColor, so converting the same item twice may give different colors.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Aspose.Email.Mapi;
using RalmeRex.Helpers;
using System.Collections.ObjectModel;

namespace RalmeRex.Models
{
    public class EventInfo
    {
        public string Subject { get; set; }
        public DateTime Date { get; set; }
        public IBrush Color { get; set; }


        public static EventInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The explicit cast requires the converted item to be a MapiCalendar; any other item
            // type throws InvalidCastException.
            var mapiAppointment = (MapiCalendar)mapiMessage.ToMapiMessageItem();
            return new EventInfo
            {
                Subject = mapiAppointment.Subject.Contains("Birthday") ? " 🎂 " + mapiAppointment.Subject : mapiAppointment.Subject,
                Date = mapiAppointment.StartDate,
                Color = ColorHelper.GetRandomColor()
            };
        }
        public static EventInfo FromMapiCalendar(MapiCalendar calendar)
        {
            return new EventInfo
            {
                Subject = calendar.Subject.Contains("Birthday") ? " 🎂 " + calendar.Subject : calendar.Subject,
                Date = calendar.StartDate,
                Color = ColorHelper.GetRandomColor()
            };
        }

        /// <summary>
        /// Builds two fixed sample events dated at the current local time with fixed brushes,
        /// without the birthday-prefix rule or random colors.
        /// </summary>
        private static ObservableCollection<EventInfo> GenerateDummyData()
        {
            var events = new ObservableCollection<EventInfo>
            {
                 new EventInfo
                 {
                     Subject = "Jane Doe's 🎂",
                     Date = DateTime.Now,
                     Color = Avalonia.Media.Brushes.Green
                 },
                 new EventInfo
                 {
                     Subject = "John Roe's bday",
                     Date = DateTime.Now,
                     Color = Avalonia.Media.Brushes.Purple
                 }
            };
            return events;
        }
    }
}
