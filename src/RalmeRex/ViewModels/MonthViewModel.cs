/*
 * Builds a month grid of CalendarDay cells, padded with days from the neighbouring months so it
 * starts on a Sunday and ends on a Saturday. The month commands snap CurrentDate to the first of
 * the month before shifting it, then rebuild the grid through UpdateCalendar. Each in-month cell
 * is filled from every CalendarViewModel.CalendarDictionary entry whose key matches the date or
 * whose recurrence pattern covers it. The grid is built in a local list and copied into
 * CalendarDays in one UI-thread call. The view model also listens to its own PropertyChanged to
 * raise open and close events when IsOffcanvasOpen changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Helpers;
using RalmeRex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Avalonia.Threading;

namespace RalmeRex.ViewModels
{
    public partial class MonthViewModel : CalendarViewBase
    {
        public ObservableCollection<CalendarDay> CalendarDays { get; set; }
        private CalendarViewModel CalendarViewModel { get; }
        [ObservableProperty]
        public bool _isOffcanvasOpen;
        [ObservableProperty]
        public CalendarDay _selectedDay;
        [ObservableProperty] private bool _isMaximized;
        [ObservableProperty] public string _currentMonthYear;
        public event EventHandler<CustomEventArgs>? TodayButtonClicked;
        public event EventHandler<CustomEventArgs>? OffcanvasOpened;
        public event EventHandler<CustomEventArgs>? OffcanvasClosed;

        public MonthViewModel(CalendarViewModel calendarViewModel)
        {
            CalendarViewModel = calendarViewModel;
            CurrentMonthYear = _currentDate.ToString("MMMM, yyyy");
            SelectedDay = new CalendarDay();
            CalendarDays = new ObservableCollection<CalendarDay>();

            PreviousMonthCommand = new RelayCommand(PreviousMonth);
            NextMonthCommand = new RelayCommand(NextMonth);
            TodayCommand = new RelayCommand(GoToToday);
            // Subscribing to its own notifications turns changes to the generated IsOffcanvasOpen
            // property into the OffcanvasOpened and OffcanvasClosed events.
            PropertyChanged += OnPropertyChanged;
            IsMaximized = false;
            UpdateCalendar();
        }

        public RelayCommand PreviousMonthCommand { get; }
        public RelayCommand NextMonthCommand { get; }
        public RelayCommand TodayCommand { get; }

        public override DateTime Previous() { return CurrentDate.AddMonths(-1); }
        public override DateTime Next() { return CurrentDate.AddMonths(1); }

        private async void PreviousMonth()
        {
            // Stepping from day 1 avoids AddMonths clamping. 31 March minus one month would give
            // 29 February in 2024, and later steps would then stay on day 29.
            CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, 1).AddMonths(-1);
            await UpdateCalendar();
        }

        private async void NextMonth()
        {
            CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, 1).AddMonths(1);
            await UpdateCalendar();
        }

        private async void GoToToday()
        {
            CurrentDate = DateTime.Now;
            await UpdateCalendar();
        }

        private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsOffcanvasOpen))
            {
                if (IsOffcanvasOpen)
                    OffcanvasOpened?.Invoke(this, new CustomEventArgs { Message = "Offcanvas opened in Month View." });
                else OffcanvasClosed?.Invoke(this, new CustomEventArgs { Message = "Offcanvas closed in Month View." });
                Console.WriteLine($"IsOffcanvasOpen changed to: {IsOffcanvasOpen}");
            }
        }

        public override async Task UpdateCalendar()
        {
            CurrentMonthYear = CurrentDate.ToString("MMMM, yyyy");
            var firstDayOfMonth = new DateTime(CurrentDate.Year, CurrentDate.Month, 1);
            var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);

            var temp = new List<CalendarDay>();

            // Backs up to the preceding Sunday. For March 2024, whose first day is a Friday
            // (DayOfWeek 5), the grid starts on 25 February with five empty padding cells.
            var firstDayOfCalendar = firstDayOfMonth.AddDays(-(int)firstDayOfMonth.DayOfWeek);
            for (var date = firstDayOfCalendar; date < firstDayOfMonth; date = date.AddDays(1))
            {
                temp.Add(new CalendarDay { Date = date });
            }

            for (var date = firstDayOfMonth; date <= lastDayOfMonth; date = date.AddDays(1))
            {
                var day = new CalendarDay { Date = date };
                var index = date.ToString("d-MM-yy");
                // Every dictionary entry is scanned for each day, so items whose key names another
                // date still appear when their recurrence covers this one.
                foreach (var calendarList in CalendarViewModel.CalendarDictionary)
                {
                    foreach (var calendarItem in calendarList.Value.Where(item => calendarList.Key == index || DateOccursInRecurrencePattern(item, date)))
                    {
                        if (calendarItem.IsAllDay) day.Events.Add(EventInfo.FromMapiCalendar(calendarItem));
                        else day.Appointments.Add(AppointmentInfo.FromMapiCalendar(calendarItem));
                    }
                }
                temp.Add(day);
            }

            // Pads forward to Saturday. 31 March 2024 is a Sunday (0), so six cells up to 6 April
            // are added, giving 42 cells for that month.
            var lastDayOfCalendar = lastDayOfMonth.AddDays(6 - (int)lastDayOfMonth.DayOfWeek);
            for (var date = lastDayOfMonth.AddDays(1); date <= lastDayOfCalendar; date = date.AddDays(1))
            {
                temp.Add(new CalendarDay { Date = date });
            }

            // Contents are swapped inside one UI-thread call, so the bound collection is never
            // changed off that thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CalendarDays.Clear();
                foreach (var item in temp)
                {
                    CalendarDays.Add(item);
                }
            });

            // Post queues the event without waiting, so UpdateCalendar can return before handlers
            // run.
            Dispatcher.UIThread.Post(() =>
            {
                TodayButtonClicked?.Invoke(this, new CustomEventArgs { Message = "Today button clicked in Day View." });
            });
        }

        /// <summary>
        /// Non-recurring items match on their start date alone. A recurring item must lie within
        /// the pattern's start and end dates and match the stepping in DoesDateOccurOnRecurrence.
        /// When its recurrence is flagged as an exception, it must also not fall on any exception's
        /// original start date.
        /// </summary>
        public bool DateOccursInRecurrencePattern(MapiCalendar calendarItem, DateTime date)
        {
            if (calendarItem.Recurrence == null)
                return calendarItem.StartDate.Date == date.Date;

            var recurrence = calendarItem.Recurrence;
            if (recurrence == null) return false;

            if (recurrence.RecurrencePattern == null || date < recurrence.RecurrencePattern.StartDate ||
                date > recurrence.RecurrencePattern.EndDate)
                return false;

            var occurs = DoesDateOccurOnRecurrence(recurrence.RecurrencePattern, recurrence.RecurrencePattern.StartDate,
                date);
            if (occurs && calendarItem.Recurrence.IsException)
            {
                foreach (var exception in calendarItem.Recurrence.RecurrencePattern.Exceptions)
                {
                    if (exception.OriginalStartDate.Date == date.Date)
                        return false;
                }
            }

            return occurs;
        }

        /// <summary>
        /// Walks forward from the start date's day in pattern steps until it passes dateToCheck.
        /// The daily and monthly branches need an exact date hit, and pattern types not handled
        /// here return false.
        /// </summary>
        private static bool DoesDateOccurOnRecurrence(MapiCalendarRecurrencePattern pattern, DateTime startDate,
            DateTime dateToCheck)
        {
            var patternStartDate = startDate.Date;

            switch (pattern.PatternType)
            {
                // Adds Period days per step. Starting 1 March with Period 2 visits 1, 3 and 5
                // March, so 5 March matches and 4 March does not.
                case MapiCalendarRecurrencePatternType.Day:
                    while (patternStartDate <= dateToCheck)
                    {
                        if (patternStartDate == dateToCheck)
                            return true;
                        patternStartDate =
                            patternStartDate.AddDays(((MapiCalendarDailyRecurrencePattern)pattern).Period);
                    }

                    break;

                case MapiCalendarRecurrencePatternType.Week:
                    var weeklyPattern = (MapiCalendarWeeklyRecurrencePattern)pattern;
                    // Bit for the checked weekday, tested against the pattern's DayOfWeek mask:
                    // Sunday gives 1, Monday 2, and so on up to Saturday 64.
                    var dayFlag = (MapiCalendarDayOfWeek)(1 << (int)dateToCheck.DayOfWeek);
                    // Aligns to the Sunday of the start's week, then jumps Period weeks at a time,
                    // so a date in a skipped week is overshot and returns false. Starting
                    // Wednesday 6 March 2024 with Period 2, windows begin 3 and 17 March. Monday
                    // 18 March is therefore checked against the mask, while 11 March is not.
                    patternStartDate = patternStartDate.AddDays(-(int)patternStartDate.DayOfWeek);
                    while (patternStartDate <= dateToCheck)
                    {
                        // Once the window holding dateToCheck is found, the start date itself
                        // counts even if its weekday bit is clear. Earlier days of that first week
                        // are excluded.
                        if (dateToCheck < patternStartDate.AddDays(7))
                            return dateToCheck >= startDate.Date &&
                                   (dateToCheck == startDate.Date || (weeklyPattern.DayOfWeek & dayFlag) != 0);
                        patternStartDate = patternStartDate.AddDays(7 * weeklyPattern.Period);
                    }

                    break;

                case MapiCalendarRecurrencePatternType.Month:
                    var monthlyPattern = (MapiCalendarYearlyAndMonthlyRecurrencePattern)pattern; // monthly and yearly
                    while (patternStartDate <= dateToCheck)
                    {
                        if (patternStartDate == dateToCheck)
                            return true;
                        // Period is added in months with clamping. A 31 January start with Period
                        // 1 becomes 29 February 2024 and then 29 March, so later 31sts are missed.
                        patternStartDate = patternStartDate.AddMonths((int)monthlyPattern.Period);
                    }

                    break;
            }

            return false;
        }
    }
}
