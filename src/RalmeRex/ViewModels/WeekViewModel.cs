/*
 * Shows a seven-day week starting from the Sunday that StartOfWeek returns for CurrentDate. The
 * previous and next commands snap CurrentDate to that Sunday and move it one week, and the today
 * command sets it to now. Each then calls UpdateCalendar, which looks up each day's entries in
 * CalendarViewModel.CalendarDictionary by exact date key, adjusts overlapping appointments and
 * records an overlap count. Finished days are copied into CalendarDays on the UI thread, and
 * TodayButtonClicked is posted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Helpers;
using RalmeRex.Models;

namespace RalmeRex.ViewModels
{
    public class WeekViewModel : CalendarViewBase
    {
        public ObservableCollection<CalendarDay> CalendarDays { get; set; }
        private CalendarViewModel CalendarViewModel { get; }
        public event EventHandler<CustomEventArgs>? TodayButtonClicked;

        public WeekViewModel(CalendarViewModel calendarViewModel)
        {
            CalendarViewModel = calendarViewModel;
            CalendarDays = new ObservableCollection<CalendarDay>();
            PreviousWeekCommand = new RelayCommand(PreviousWeek);
            NextWeekCommand = new RelayCommand(NextWeek);
            TodayCommand = new RelayCommand(GoToToday);
            UpdateView();
        }

        public RelayCommand PreviousWeekCommand { get; }
        public RelayCommand NextWeekCommand { get; }
        public RelayCommand TodayCommand { get; }

        /// <summary>
        /// Previous and Next shift by whole weeks without snapping to Sunday, unlike the command
        /// handlers.
        /// </summary>
        public override DateTime Previous()
        {
            return CurrentDate.AddDays(-7);
        }
        public override DateTime Next()
        {
            return CurrentDate.AddDays(7);
        }

        public async void PreviousWeek()
        {
            CurrentDate = CurrentDate.StartOfWeek(DayOfWeek.Sunday).AddDays(-7);

            await UpdateCalendar();
        }

        public async void NextWeek()
        {
            CurrentDate = CurrentDate.StartOfWeek(DayOfWeek.Sunday).AddDays(7);

            await UpdateCalendar();
        }

        private async void GoToToday()
        {
            CurrentDate = DateTime.Now;

            await UpdateCalendar();
        }

        /// <summary>
        /// Lets the constructor start the asynchronous refresh, which it cannot await.
        /// </summary>
        public async void UpdateView()
        {
            await UpdateCalendar();
        }

        public override async Task UpdateCalendar()
        {
            var startOfWeek = CurrentDate.StartOfWeek(DayOfWeek.Sunday);

            var temp = new List<CalendarDay>(7);

            for (var i = 0; i < 7; i++)
            {
                var day = new CalendarDay { Date = startOfWeek.AddDays(i) };

                var index = day.Date.ToString("d-MM-yy");
                // Only items stored under the exact day key are picked up. Recurrences are not
                // expanded here, unlike in the month view.
                if (CalendarViewModel.CalendarDictionary.ContainsKey(index))
                {
                    foreach (var calendarItem in CalendarViewModel.CalendarDictionary[index])
                    {
                        if (calendarItem.IsAllDay) day.Events.Add(EventInfo.FromMapiCalendar(calendarItem));
                        else day.Appointments.Add(AppointmentInfo.FromMapiCalendar(calendarItem));
                    }

                    // ConfigureAwait(false) lets later loop iterations run off the UI thread,
                    // which is why the bound CalendarDays is touched only inside the dispatcher
                    // call below.
                    if (day.Appointments.Count > 0)
                        day.Appointments =
                            await OLMHelper.AdjustOverlappingAppointments(day.Appointments).ConfigureAwait(false);
                }

                // Inverse of the narrowest appointment Width, truncated: a minimum of 0.25 gives 4
                // and 0.3 gives 3. Days without appointments get 1.
                day.OverlapCount = day.Appointments.Count > 0
                    ? (int)(1 / day.Appointments.Select(x => x.Width).Min())
                    : 1;
                temp.Add(day);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CalendarDays.Clear();
                foreach (var item in temp)
                {
                    CalendarDays.Add(item);
                }
            });

            Dispatcher.UIThread.Post(() =>
            {
                TodayButtonClicked?.Invoke(this, new CustomEventArgs { Message = "Today button clicked in Week View." });
            });
        }
    }
}
