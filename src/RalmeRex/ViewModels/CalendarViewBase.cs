/*
 * Base for calendar view models: CurrentDate starts at the current local time, and subclasses
 * supply Previous/Next date steps and their own UpdateCalendar refresh.
 */
using RalmeRex.Models;
using System.Threading.Tasks;
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRex.ViewModels
{
    public abstract partial class CalendarViewBase : ViewModelBase
    {
        [ObservableProperty] public DateTime _currentDate;
        public abstract DateTime Previous();
        public abstract DateTime Next();
        public abstract Task UpdateCalendar();
        public CalendarViewBase() => _currentDate = DateTime.Now;
    }
}
