using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using Aspose.Email.Storage.Olm;
using System.Linq;
namespace RalmeRex.ViewModels
{
    public partial class CalendarViewModel : ViewModelBase    
    {
        private readonly IOLMDataService _olmDataService;
        public CalendarViewModel(IOLMDataService olmDataService)
        {
            _olmDataService = olmDataService;
            var dayViewModel = new DayViewModel(this);
            var weekViewModel = new WeekViewModel(this);
            var monthViewModel = new MonthViewModel(this);
            dayViewModel.TodayButtonClicked += OnDayViewTodayButtonClick;
            weekViewModel.TodayButtonClicked += OnWeekViewTodayButtonClick;
            monthViewModel.TodayButtonClicked += OnMonthViewTodayButtonClick;
            DayView = new Views.CalendarDayView { DataContext = dayViewModel };
            WeekView = new Views.CalendarWeekView { DataContext = weekViewModel };
            MonthView = new Views.CalendarMonthView { DataContext = monthViewModel };
            ListView = new Views.CalendarListView { DataContext = new ListViewModel() };
            CalendarDate = DateTime.Now;
            CurrentView = ListView;
        }
        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private UserControl _currentView;

        [ObservableProperty]
        private DateTime _calendarDate;

        // Loading of the selected folder's events (the view shows a spinner until it completes)
        [ObservableProperty]
        private Task _loadingStatus = Task.CompletedTask;

        public ObservableCollection<TreeNode> Nodes { get; set; } = [];

        [ObservableProperty]
        private Dictionary<string, List<MapiCalendar>> calendarDictionary = [];

        public UserControl DayView { get; }
        public UserControl WeekView { get; }
        public Views.CalendarMonthView MonthView { get; }
        public UserControl ListView { get; }


        #region METHODS

        public async Task PopulateTree(string ostFilePath)
        {
            if (!string.IsNullOrEmpty(ostFilePath))
            {
                var allFolders = await _olmDataService.GetCalendarFoldersAsync(ostFilePath).ConfigureAwait(false);
                var rootNode = await OLMHelper.PopulateTreeAsync(ostFilePath, allFolders).ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Nodes.Add(rootNode);
                    SelectedNode = null;
                });
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (ListView.DataContext is ListViewModel lstViewModel)
                    {
                        lstViewModel.Calendars.Clear();
                        lstViewModel.UpdateCalendar();

                    }
                });
                if (rootNode.Nodes.Count > 0)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        SelectedNode = Nodes[0].Nodes.FirstOrDefault();
                    });
                }
            }
        }
        /// <summary>
        /// Asynchronously updates the day, week and month calendar views by fetching the latest data,
        /// then refreshes the list view.
        /// </summary>
        /// <remarks>This method updates the day, week and month calendar views concurrently. Ensure that
        /// the `CalendarDate` property is set to the desired start date before calling this method, as it determines the
        /// period for which data is fetched.</remarks>
        public async Task UpdateCalendar()
        {
            var dayViewModel = (DayViewModel)DayView.DataContext;
            var weekViewModel = (WeekViewModel)WeekView.DataContext;
            var monthViewModel = (MonthViewModel)MonthView.DataContext;
            var listViewModel = (ListViewModel)ListView.DataContext;
            await Task.WhenAll(
                   [
                       dayViewModel.UpdateCalendar(),
                       weekViewModel.UpdateCalendar(),
                       monthViewModel.UpdateCalendar()
                   ]
               ).ConfigureAwait(false);

            if (listViewModel != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    listViewModel.Calendars.Clear();
                    listViewModel.UpdateCalendar();
                });
            }
        }
        #endregion METHODS

        #region EVENTS
        /// <summary>
        /// Handles the event triggered when the "Today" button is clicked in the day view.
        /// </summary>
        /// <remarks>This method updates the calendar date and scrolls the day view to the first
        /// appointment of the day. It accesses and modifies UI elements and view models on the UI thread.</remarks>
        private async void OnDayViewTodayButtonClick(object sender, CustomEventArgs e)
        {
            if (DayView != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var dayViewModel = (DayViewModel)DayView.DataContext;

                    var scroller = DayView.FindControl<ScrollViewer>("DayScheduleScroller");

                    if (scroller != null && dayViewModel.CalendarDay.Appointments.Count > 0)
                    {
                        scroller.Offset = new Vector(0, dayViewModel.CalendarDay.Appointments[0].YOffset);
                    }

                    CalendarDate = dayViewModel.CurrentDate;

                });

            }
        }
        /// <summary>
        /// Handles the event triggered when the "Today" button is clicked in the week view.
        /// </summary>
        /// <remarks>This method updates the calendar date and scrolls the week view to the appointment
        /// closest to the top of the visible area for the current week. If no appointments are found, the scroll position
        /// is reset to the top. The operation is performed on the UI thread to ensure thread safety and responsiveness.</remarks>
        private async void OnWeekViewTodayButtonClick(object sender, CustomEventArgs e)
        {
            if (WeekView != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var weekViewModel = (WeekViewModel)WeekView.DataContext;
                    // Find the nearest appointment to the top of the view
                    var scroller = WeekView.FindControl<ScrollViewer>("WeekScheduleScroller");
                    if (scroller != null && weekViewModel.CalendarDays.Count > 0)
                    {
                        var nearestY = weekViewModel.CalendarDays
                            .Select(day => day.Appointments.Count > 0 ? day.Appointments[0].YOffset : double.MaxValue)
                            .Min();

                        scroller.Offset = new Vector(0, nearestY == double.MaxValue ? 0 : nearestY);
                    }

                    CalendarDate = weekViewModel.CurrentDate;

                });
            }
        }
        /// <summary>
        /// Handles the event triggered when the "Today" button is clicked in the month view.
        /// </summary>
        /// <remarks>This method updates the calendar date to reflect the current month being viewed.
        /// It ensures that the UI elements are accessed and modified on the UI thread to maintain thread safety and
        /// responsiveness.</remarks>
        private async void OnMonthViewTodayButtonClick(object sender, CustomEventArgs e)
        {
            if (MonthView != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var monthViewModel = (MonthViewModel)MonthView.DataContext;
                    CalendarDate = monthViewModel.CurrentDate;
                });
            }
        }
        #endregion
    }
}
