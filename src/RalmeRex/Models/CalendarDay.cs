/*
 * A calendar day's view model holds that day's events and appointments and exposes a short preview
 * list plus an overflow count for display. The preview and overflow properties are recomputed on
 * every read from Count and IsMaximized. A handler set up in the constructor re-raises their
 * change notifications whenever IsMaximized changes. Factories build a day from a MAPI calendar
 * message or make five placeholder days.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Aspose.Email.Mapi;

namespace RalmeRex.Models
{
    public partial class CalendarDay : ViewModelBase
    {
        [ObservableProperty] private bool _isMaximized;
        public DateTime Date { get; set; }
        public int Day => Date.Day;
        public int OverlapCount { get; set; }

        public string WeekDay => Date.ToString("ddd");
        public string DayString => Date.ToString("ddd d");

        public bool HasAdditionalItems => IsMaximized ? Count > 3 : Count > 2;
        public ObservableCollection<object> VisibleItems
        {
            get
            {
                var allItems = Events.Cast<object>().Concat(Appointments).ToList();
                // Events come before appointments, capped at 3 when maximized and 2 otherwise;
                // with 4 events and 1 appointment, maximized shows the first 3 events.
                var maxVisible = IsMaximized ? Math.Min(3, allItems.Count) : Math.Min(2, allItems.Count);
                return new ObservableCollection<object>(allItems.Take(maxVisible));
            }
        }

        public bool ShowOverflow => IsMaximized ? Count > 3 : Count > 2;

        public int Count => Events.Count + Appointments.Count;
        /// <summary>
        /// With 5 items and not maximized this yields "+3"; with 2 or fewer it is empty.
        /// </summary>
        public string OverflowText => HasAdditionalItems ? $"+{Count - (IsMaximized ? Math.Min(3, Count) : Math.Min(2, Count))}" : string.Empty;

        public ObservableCollection<EventInfo> Events { get; set; }
        public ObservableCollection<AppointmentInfo> Appointments { get; set; }

        public CalendarDay()
        {
            Date = DateTime.Now;
            Events = new ObservableCollection<EventInfo>();
            Appointments = new ObservableCollection<AppointmentInfo>();

            // These properties are computed rather than stored, so raising IsMaximized alone would
            // not tell bindings to reread them.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(IsMaximized))
                {
                    OnPropertyChanged(nameof(VisibleItems));
                    OnPropertyChanged(nameof(OverflowText));
                    OnPropertyChanged(nameof(ShowOverflow));
                    OnPropertyChanged(nameof(HasAdditionalItems));
                }
            };
        }

        public static CalendarDay FromMapiMessage(MapiMessage mapiMessage)
        {
            // The cast throws if the message is not a calendar item, and only its start date is
            // copied, leaving both lists empty.
            var mapiAppointment = (MapiCalendar)mapiMessage.ToMapiMessageItem();
            return new CalendarDay
            {
                Date = mapiAppointment.StartDate
            };
        }

        public static ObservableCollection<CalendarDay> GenerateDummyData()
        {
            var days = new ObservableCollection<CalendarDay>();
            // All five days get the current date and no items.
            for (int i = 0; i < 5; i++)
            {
                var day = new CalendarDay
                {
                    Date = DateTime.Now,
                };
                days.Add(day);
            }
            return days;
        }

        static Random random = new Random();
    }
}
