/*
 * Shows one day's calendar items. The previous, next and today commands move CurrentDate by a day
 * or to the present moment, then call UpdateCalendar. UpdateCalendar rebuilds CalendarDay from the
 * CalendarViewModel's CalendarDictionary entries stored under that date's key, putting all-day
 * items in Events and the rest in Appointments. Appointments then go through
 * OLMHelper.AdjustOverlappingAppointments, and the collection changes and the adjusted list are
 * applied through the Avalonia UI thread dispatcher.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Helpers;
using RalmeRex.Models;

namespace RalmeRex.ViewModels
{
    public partial class DayViewModel : CalendarViewBase
    {
        /// <summary>
        /// Shared source of calendar entries; its CalendarDictionary is read again on each refresh.
        /// </summary>
        private CalendarViewModel CalendarViewModel { get; }
        [ObservableProperty]
        public CalendarDay _calendarDay;
        public event EventHandler<CustomEventArgs>? TodayButtonClicked;

        public DayViewModel(CalendarViewModel calendarViewModel)
        {
            CalendarViewModel = calendarViewModel;
            // Gives the bound CalendarDay a value for CurrentDate before the first UpdateCalendar
            // has filled it.
            CalendarDay = new CalendarDay { Date = CurrentDate };
            PreviousDayCommand = new RelayCommand(PreviousDay);
            NextDayCommand = new RelayCommand(NextDay);
            TodayCommand = new RelayCommand(GoToToday);
            UpdateCalendar();
        }

        public RelayCommand PreviousDayCommand { get; }
        public RelayCommand NextDayCommand { get; }
        public RelayCommand TodayCommand { get; }

        private async void PreviousDay()
        {
            CurrentDate = Previous();

            await UpdateCalendar();
        }

        private async void NextDay()
        {
            CurrentDate = Next();

            await UpdateCalendar();
        }

        private async void GoToToday()
        {
            CurrentDate = DateTime.Now;

            await UpdateCalendar();
        }

        public override DateTime Previous()
        {
            return CurrentDate.AddDays(-1);
        }
        public override DateTime Next()
        {
            return CurrentDate.AddDays(1);
        }
        public override async Task UpdateCalendar()
        {
            // The outgoing instance is reset on the UI thread before a fresh CalendarDay replaces
            // it on the next line.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CalendarDay.Date = CurrentDate;
                CalendarDay.Appointments.Clear();
                CalendarDay.Events.Clear();
            });

            CalendarDay = new CalendarDay { Date = CurrentDate };
            // Keys use the "d-MM-yy" format, so 5 March 2024 becomes "5-03-24". Only items stored
            // under exactly that key appear, and recurrences are not expanded here.
            var index = CurrentDate.ToString("d-MM-yy");
            if (CalendarViewModel.CalendarDictionary.ContainsKey(index))
            {
                foreach (var calendar in CalendarViewModel.CalendarDictionary[index])
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (calendar.IsAllDay)
                            CalendarDay.Events.Add(EventInfo.FromMapiCalendar(calendar));
                        else CalendarDay.Appointments.Add(AppointmentInfo.FromMapiCalendar(calendar));
                    });
                }
            }

            if (CalendarDay.Appointments.Count > 0)
            {
                // ConfigureAwait(false) lets the code after this await run off the UI thread,
                // which is why the adjusted list is assigned back through the dispatcher.
                var adjusted =
                    await OLMHelper.AdjustOverlappingAppointments(CalendarDay.Appointments).ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() => { CalendarDay.Appointments = adjusted; });
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Raised at the end of each refresh, whichever command started it.
                TodayButtonClicked?.Invoke(this, new CustomEventArgs { Message = "Today button clicked in Day View." });
            });
        }
    }
}
