/*
 * Code-behind for a calendar screen that loads calendar items for the folder picked in a tree,
 * fills a list model with them and keeps day, week, month and list views in step. Selecting a tree
 * node clears the current items, fetches new ones through OLMHelper, adds those with a subject on
 * the UI thread and sorts them by subject. Four toggle buttons act as one choice: each handler
 * refreshes its view model, makes it the current view and unchecks the other three. A date change
 * pushes the view model's CalendarDate into the day, week and month models, and a dimming overlay
 * is faded in or out as the month view's off-canvas panel opens or closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using Avalonia.Animation;
using Avalonia.Markup.Xaml;
using Aspose.Email.Mapi;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace RalmeRex.Views
{
    public partial class CalendarView : UserControl
    {
        /// <summary>
        /// Starts as DateTime.MinValue, so the first real date picked always differs and triggers a
        /// refresh.
        /// </summary>
        private DateTime _lastSelectedDate;

        /// <summary>
        /// Null when this control is not hosted in a Window, and the dialog buttons then do
        /// nothing, since ShowDialog needs an owner.
        /// </summary>
        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
        public CalendarView()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                var viewModel = DataContext as CalendarViewModel;
            };

        }

        /// <summary>
        /// Maps the panel's open or closed state onto the overlay, so the dimming follows the
        /// off-canvas panel.
        /// </summary>
        private async void OnOffcanvasViewStateChanged(object? sender, Helpers.CustomEventArgs e)
        {
            if (e.IsOpened)
            {
                await ShowOverlay();
            }
            else
            {
                await HideOverlay();
            }
        }

        public async Task ShowOverlay()
        {
            var overlay = this.FindControl<Avalonia.Controls.Shapes.Rectangle>("Overlay");
            // Made visible before opacity rises, so the fade is drawn rather than the overlay
            // popping in at full strength.
            overlay.IsVisible = true;
            overlay.Opacity = 0.8; // Fade-in effect
            await Task.Delay(300); // Small delay for smooth fade-in
        }
        public async Task HideOverlay()
        {
            var overlay = this.FindControl<Avalonia.Controls.Shapes.Rectangle>("Overlay");
            // Opacity drops while the overlay is still visible; hiding it first would cut the fade
            // short.
            overlay.Opacity = 0.0; // Fade-out effect
            await Task.Delay(300); // Wait for fade-out transition
            // Hidden only after the delay, so a fully transparent overlay stops covering the
            // calendar.
            overlay.IsVisible = false;
        }

        private async void AboutButton_Click(object? sender, RoutedEventArgs e)
        {  
            if (HostWindow != null)
            {
                var aboutWindow = new AboutWindow();
                await aboutWindow.ShowDialog(HostWindow);
            }
        }

        private async void OfflineActivationButton_Click(object? sender, RoutedEventArgs e)
        {
            if (HostWindow != null)
            {
                var offlineActivation = new OfflineLicenseWindow();
                await offlineActivation.ShowDialog(HostWindow);
            }
        }

        private void SoftwareGuideButton_Click(object? sender, RoutedEventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://www.converter-vendor.example/olm-to-pst-converter/how-it-works.php",
                UseShellExecute = true
            };
            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Each new selection starts from an empty list and dictionary, so items from the previous
        /// folder never linger, even when the new node has no entry id.
        /// </summary>
        private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var viewModel = this.DataContext as CalendarViewModel;
            if (viewModel != null)
            {
                var calendarListViewModel = (ListViewModel)viewModel.ListView.DataContext;
                calendarListViewModel?.Calendars.Clear();
                viewModel.CalendarDictionary.Clear();
                var context = CalendarFolderTree.SelectedItem as TreeNode;
                if (context != null && !string.IsNullOrEmpty(context.EntryIdString))
                {
                    // ConfigureAwait(true) brings the rest of the handler back to the UI thread,
                    // where the bound collections are read and replaced.
                    viewModel.CalendarDictionary = await OLMHelper.FetchCalendarItemsForDateAsync(context.File, context.EntryIdString).ConfigureAwait(true);
                    foreach (var calendarList in viewModel.CalendarDictionary.Values)
                    {
                        foreach (var calendar in calendarList)
                        {
                            // Each item is posted at Background priority and awaited one by one,
                            // so input and rendering can run between additions on a large folder.
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                // Items without a subject are skipped; they are still in
                                // CalendarDictionary but never reach the list.
                                if (!string.IsNullOrWhiteSpace(calendar.Subject))
                                {
                                    calendarListViewModel.Calendars.Add(CalendarInfo.FromMapiCalendar(calendar));

                                }
                            }, DispatcherPriority.Background);
                        }
                    }
                    // Replaces the collection instead of sorting in place, so bindings see one new
                    // sorted list; three subjects "b", "A", "c" come out as "A", "b", "c" by the
                    // default string comparer.
                    calendarListViewModel.Calendars = new ObservableCollection<CalendarInfo>(calendarListViewModel.Calendars.OrderBy(c => c.Subject));
                }
                // Runs even when nothing was fetched, so the list model refreshes to the emptied
                // state.
                calendarListViewModel.UpdateCalendar();
            }
        }


        // Show DayView
        private void ToggleButtonDay_Checked(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is CalendarViewModel viewModel)
            {
                var dayView = (DayViewModel)viewModel.DayView.DataContext;
                dayView.UpdateCalendar();
                viewModel.CurrentView = viewModel.DayView;
                // The three unchecks make the four toggle buttons behave like one exclusive
                // choice.
                WeekViewButton.IsChecked = false;
                MonthViewButton.IsChecked = false;
                ListViewButton.IsChecked = false;
            }
        }

        // Show WeekView
        private void ToggleButtonWeek_Checked(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is CalendarViewModel viewModel)
            {
                var weekView = (WeekViewModel)viewModel.WeekView.DataContext;
                weekView.UpdateCalendar();
                viewModel.CurrentView = viewModel.WeekView;
                DayViewButton.IsChecked = false;
                MonthViewButton.IsChecked = false;
                ListViewButton.IsChecked = false;

            }
        }

        // Show MonthView
        private void ToggleButtonMonth_Checked(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is CalendarViewModel viewModel)
            {
                viewModel.CurrentView = viewModel.MonthView;
                var monthView = (MonthViewModel)viewModel.MonthView.DataContext;
                monthView.UpdateCalendar();
                DayViewButton.IsChecked = false;
                WeekViewButton.IsChecked = false;
                ListViewButton.IsChecked = false;

            }
        }
        // Show ListView
        private void ToggleButtonList_Checked(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is CalendarViewModel viewModel)
            {
                viewModel.CurrentView = viewModel.ListView;
                var listView = (ListViewModel)viewModel.ListView.DataContext;
                listView.UpdateCalendar();
                // Cleared first, so the null check below always holds and the first filtered entry
                // is chosen whenever the list has calendars.
                listView.SelectedCalendar = null;
                if (listView.Calendars.Count > 0)
                {
                    if (listView.SelectedCalendar == null)
                    {
                        listView.SelectedCalendar = listView.FilteredCalendars[0];
                    }
                }
                DayViewButton.IsChecked = false;
                WeekViewButton.IsChecked = false;
                MonthViewButton.IsChecked = false;
            }
        }

        private async void Calendar_SelectedDatesChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                var selectedDate = (DateTime)e.AddedItems[0]!;
                var viewModel = DataContext as CalendarViewModel;
                // Skips repeat events for the same date, so the three views are not refreshed
                // twice for one pick.
                if (viewModel != null && _lastSelectedDate != selectedDate)
                {
                    _lastSelectedDate = selectedDate;
                    var dayView = viewModel.DayView.DataContext as CalendarViewBase;
                    if (dayView != null)
                    {
                        // Takes CalendarDate from the view model, not selectedDate from the event,
                        // and the list view is not refreshed here.
                        dayView.CurrentDate = viewModel.CalendarDate;
                        // Each view is awaited in turn: day, then week, then month.
                        await dayView.UpdateCalendar();
                    }
                    var weekView = viewModel.WeekView.DataContext as CalendarViewBase;
                    if (weekView != null)
                    {
                        weekView.CurrentDate = viewModel.CalendarDate;
                        await weekView.UpdateCalendar();
                    }
                    var monthView = viewModel.MonthView.DataContext as CalendarViewBase;
                    if (monthView != null)
                    {
                        monthView.CurrentDate = viewModel.CalendarDate;
                        await monthView.UpdateCalendar();
                    }
                }
            }
        }

        /// <summary>
        /// A tap on the dimmed area closes the month view's off-canvas panel and fades the overlay
        /// out.
        /// </summary>
        private async void Overlay_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
        {

            var viewModel = this.DataContext as CalendarViewModel;
            if (viewModel != null)
            {
                var monthView = (MonthViewModel)viewModel.MonthView.DataContext;
                monthView.IsOffcanvasOpen = false;
                await HideOverlay();
            }
        }
    }
}
