/*
 * Turns Aspose MAPI calendar items into flat, display-ready appointment records, and can build a
 * fixed sample day for use without a data source. Both converters copy the same fields and derive
 * a whole-minute duration from the start and end times. They take the brush from ColorHelper
 * rather than from the source item. FromMapiMessage first unwraps a generic MAPI message into a
 * MapiCalendar, then fills the record the same way FromMapiCalendar does.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Aspose.Email.Mapi;
using RalmeRex.Helpers;

namespace RalmeRex.Models
{
    public class CalendarInfo
    {
        public string Subject { get; set; }
        public string Location { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Length in whole minutes. The converters compute it as EndDate minus StartDate, while the
        /// sample data sets it by hand to match.
        /// </summary>
        public int Duration { get; set; }
        public IBrush Color { get; set; }
        public bool IsAllDay { get; set; }
        /// <summary>
        /// True when the source's recurrence carries a pattern; sample entries leave it, like
        /// IsAllDay, at false.
        /// </summary>
        public bool IsRecurring { get; set; }

        public static CalendarInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The message must hold a calendar item: ToMapiMessageItem yields the typed item, and
            // if it is any other kind the explicit cast throws InvalidCastException.
            var calendar = (MapiCalendar)mapiMessage.ToMapiMessageItem();
            // The int cast truncates fractional minutes: 09:00 to 10:30 gives 90, and 09:00 to
            // 09:00:45 gives 0. An end before the start yields a negative value.
            return new CalendarInfo
            {
                Subject = calendar.Subject,
                Location = calendar.Location,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
                Duration = (int)(calendar.EndDate - calendar.StartDate).TotalMinutes,
                Color = ColorHelper.GetRandomColor(),
                IsAllDay = calendar.IsAllDay,
                IsRecurring = calendar.Recurrence.RecurrencePattern != null 
            };
        }

        /// <summary>
        /// Same mapping as FromMapiMessage, for callers that already hold a MapiCalendar, so no
        /// unwrapping or cast is needed.
        /// </summary>
        public static CalendarInfo FromMapiCalendar(MapiCalendar calendar)
        {
            return new CalendarInfo
            {
                Subject = calendar.Subject,
                Location = calendar.Location,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
                Duration = (int)(calendar.EndDate - calendar.StartDate).TotalMinutes,
                Color = ColorHelper.GetRandomColor(),
                IsAllDay = calendar.IsAllDay,
                IsRecurring = calendar.Recurrence.RecurrencePattern != null
            };
        }


        /// <summary>
        /// Generates a list of 7 dummy CalendarInfo objects covering a typical day.
        /// Each appointment has distinct times, locations, subjects, and colors.
        /// </summary>
        /// <returns>An ObservableCollection of dummy CalendarInfo objects.</returns>
        public static ObservableCollection<CalendarInfo> GenerateDummyData()
        {
            // Midnight of the current local day. Every sample time is an offset from it, so the
            // entries always fall on today.
            var today = DateTime.Today;

            return new ObservableCollection<CalendarInfo>
            {
                new CalendarInfo
                {
                    // Entries run in chronological order with no overlaps, and each uses a fixed
                    // named color instead of one from ColorHelper.
                    Subject = "Team Meeting",
                    Location = "Conference Room A",
                    StartDate = today.AddHours(9),
                    EndDate = today.AddHours(10),
                    Duration = 60,
                    Color = new SolidColorBrush(Colors.LightBlue)
                },
                new CalendarInfo
                {
                    Subject = "Dentist Appointment",
                    Location = "Dental Clinic",
                    StartDate = today.AddHours(11),
                    EndDate = today.AddHours(12),
                    Duration = 60,
                    Color = new SolidColorBrush(Colors.LightGreen)
                },
                new CalendarInfo
                {
                    Subject = "Lunch with Client",
                    Location = "Bistro Downtown",
                    StartDate = today.AddHours(12).AddMinutes(30),
                    EndDate = today.AddHours(13).AddMinutes(30),
                    Duration = 60,
                    Color = new SolidColorBrush(Colors.LightSalmon)
                },
                new CalendarInfo
                {
                    Subject = "Project Review",
                    Location = "Meeting Room B",
                    StartDate = today.AddHours(14),
                    EndDate = today.AddHours(16),
                    Duration = 120,
                    Color = new SolidColorBrush(Colors.LightPink)
                },
                new CalendarInfo
                {
                    Subject = "Gym",
                    Location = "FitLife Center",
                    StartDate = today.AddHours(18),
                    EndDate = today.AddHours(19),
                    Duration = 60,
                    Color = new SolidColorBrush(Colors.LightSeaGreen)
                },
                new CalendarInfo
                {
                    Subject = "Dinner with Family",
                    Location = "Home",
                    StartDate = today.AddHours(20),
                    EndDate = today.AddHours(21),
                    Duration = 60,
                    Color = new SolidColorBrush(Colors.Lavender)
                },
                new CalendarInfo
                {
                    Subject = "Read a Book",
                    Location = "Home Office",
                    StartDate = today.AddHours(21).AddMinutes(30),
                    EndDate = today.AddHours(22).AddMinutes(30),
                    Duration = 60,
                    Color = new SolidColorBrush(Colors.LightGoldenrodYellow)
                },
            };
        }
    }
}
