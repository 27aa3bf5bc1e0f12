using Aspose.Email.Mapi;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Globalization;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RalmeRex.Converters;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using Xunit;

namespace RalmeRex.Tests;

// The calendar tab as MainWindow hosts it (CalendarView over MainWindowViewModel.CalendarView),
// filled the way MailView fills it after opening an archive (PopulateTree, UpdateCalendar).
public class CalendarViewTests
{
    [AvaloniaFact]
    public async Task Calendar_folder_events_show_in_the_list_day_week_and_month_views()
    {
        // Each run gets its own temporary folder, so the archive file never clashes with another
        // test's.
        var archive = OlmTestArchive.Create(Directory.CreateTempSubdirectory().FullName);
        var main = App.ServiceProvider!.GetRequiredService<MainWindowViewModel>();
        var calendar = main.CalendarView;
        var view = new CalendarView { DataContext = calendar };
        // The fixed size gives the layout pass room, so the pixel offsets asserted below are
        // stable.
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();

        // PopulateTree selects the first folder; the view loads its events (MailView's RefreshTree then also calls
        // UpdateCalendar, which empties the list when it comes after that load: left out here)
        await calendar.PopulateTree(archive);
        var list = (ListViewModel)calendar.ListView.DataContext!;
        // PopulateTree returns before the list is filled, so the test waits for both events.
        await UiTest.WaitUntil(() => list.FilteredCalendars.Count == 2);

        // List view (the one shown first): both events, the first one's details
        Assert.Equal(["Holiday", "Team meeting"], list.FilteredCalendars.Select(c => c.Subject));
        Assert.Equal("Holiday", list.SelectedCalendar?.Subject);
        Assert.Contains("Team meeting", UiTest.Texts(calendar.ListView));
        Assert.Contains("Holiday", UiTest.Texts(calendar.ListView));

        // Day view on the weekly meeting's day
        var day = (DayViewModel)calendar.DayView.DataContext!;
        // The date is set before switching views, so the day view already holds the meeting when
        // its button is clicked.
        calendar.CalendarDate = new DateTime(2024, 3, 11);
        await UiTest.WaitUntil(() => day.CalendarDay?.Appointments.Count == 1);
        view.FindControl<ToggleButton>("DayViewButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The switch can reload the day, so the test waits again before reading it.
        await UiTest.WaitUntil(() => day.CalendarDay?.Appointments.Count == 1);
        Assert.Same(calendar.DayView, calendar.CurrentView);
        Assert.Equal("Team meeting", day.CalendarDay.Appointments[0].Subject);
        Assert.Contains(UiTest.Texts(calendar.DayView), t => t.Contains("Team meeting"));
        // at its offsets from the schedule's top-left: 10:00 is 600 px down
        var schedule = calendar.DayView.FindControl<ItemsControl>("DaySchedule")!;
        var dayAppointment = schedule.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("appointment-info"));
        // A 10:00 start lands 600 px down, which means 60 px per hour (10 × 60).
        Assert.Equal(new Point(0, 600), dayAppointment.TranslatePoint(default, schedule));
        // a click on it opens its details: the folder's title, the subject, its start and end
        var detailTexts = UiTest.Texts(await ClickForDetails(window, dayAppointment));
        Assert.Contains(calendar.SelectedNode!.Name, detailTexts);
        Assert.Contains("Team meeting", detailTexts);
        Assert.Contains(DateTimeToStringConverter.Format(new DateTime(2024, 3, 11, 10, 0, 0), CultureInfo.CurrentCulture), detailTexts);
        Assert.Contains(DateTimeToStringConverter.Format(new DateTime(2024, 3, 11, 11, 0, 0), CultureInfo.CurrentCulture), detailTexts);

        // Week view: the holiday in the day headings, the meeting in Monday's column
        view.FindControl<ToggleButton>("WeekViewButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var week = (WeekViewModel)calendar.WeekView.DataContext!;
        await UiTest.WaitUntil(() => week.CalendarDays.Any(d => d.Appointments.Count == 1));
        var weekTexts = UiTest.Texts(calendar.WeekView);
        Assert.Contains("Holiday", weekTexts);
        // Only the end of the text is matched, because the week column's text can carry something
        // before the subject.
        Assert.Contains(weekTexts, t => t.EndsWith("Team meeting"));
        var weekAppointment = calendar.WeekView.GetVisualDescendants().OfType<Border>().Single(b => b.DataContext is AppointmentInfo);
        var column = weekAppointment.FindAncestorOfType<ItemsControl>()!;
        // The column's DataContext is its CalendarDay, which places the meeting on Monday the
        // 11th.
        Assert.Equal(new DateTime(2024, 3, 11), ((CalendarDay)column.DataContext!).Date);
        Assert.Equal(new Point(0, 600), weekAppointment.TranslatePoint(default, column));

        // Month view: the weekly meeting on each Monday from the 11th, the yearly all-day holiday on the 15th
        view.FindControl<ToggleButton>("MonthViewButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var month = (MonthViewModel)calendar.MonthView.DataContext!;
        // The month view fills after the switch; the holiday on the 15th is the last cell the test
        // reads.
        await UiTest.WaitUntil(() => month.CalendarDays.Any(d => d.Date == new DateTime(2024, 3, 15) && d.Events.Count == 1));
        Assert.Same(calendar.MonthView, calendar.CurrentView);
        Assert.Equal("March, 2024", month.CurrentMonthYear);
        // 11, 18 and 25 are the Mondays of March 2024 from the meeting's start onwards.
        Assert.All([11, 18, 25], monday => Assert.Equal("Team meeting", month.CalendarDays.Single(d => d.Date == new DateTime(2024, 3, monday)).Appointments.Single().Subject));
        Assert.Equal("Holiday", month.CalendarDays.Single(d => d.Date == new DateTime(2024, 3, 15)).Events.Single().Subject);
        var monthTexts = UiTest.Texts(calendar.MonthView);
        Assert.Contains("Team meeting", monthTexts);
        Assert.Contains("Holiday", monthTexts);

        // Picking a day opens the drawer with that day's events
        month.SelectedDay = month.CalendarDays.Single(d => d.Date == new DateTime(2024, 3, 15));
        await UiTest.WaitUntil(() => calendar.MonthView.FindControl<Border>("Offcanvas")!.IsVisible);
        var events = calendar.MonthView.FindControl<ListBox>("EventsListBox")!;
        Assert.Single(events.Items);
        await Task.Delay(400); // the drawer's own animation delay
        // a click on the event opens its details under the folder's title
        await UiTest.WaitUntil(() => events.GetVisualDescendants().OfType<Border>().Any(b => FlyoutBase.GetAttachedFlyout(b) != null));
        var monthEvent = events.GetVisualDescendants().OfType<Border>().Single(b => FlyoutBase.GetAttachedFlyout(b) != null);
        Assert.Contains(calendar.SelectedNode!.Name, UiTest.Texts(await ClickForDetails(window, monthEvent)));
        window.Close();
        // Close leaves work queued on the dispatcher; running it here keeps it from spilling into
        // the next test.
        Dispatcher.UIThread.RunJobs();
    }

    // Clicks a control with the headless mouse and returns its details flyout's content once it shows
    private static async Task<Control> ClickForDetails(Window window, Control target)
    {
        // The headless mouse takes window coordinates, so a point 5 px inside the target is
        // translated to the window.
        var at = target.TranslatePoint(new Point(5, 5), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // The attached flyout's content is the details panel the click should reveal.
        var details = (Control)((Flyout)FlyoutBase.GetAttachedFlyout(target)!).Content!;
        await UiTest.WaitUntil(() => details.IsEffectivelyVisible);
        return details;
    }

    // The month view's recurrence rule: a weekly event on two weekdays falls on both, and not where an occurrence was removed
    [AvaloniaFact]
    public void A_weekly_event_on_two_weekdays_falls_on_both_but_not_on_a_removed_occurrence()
    {
        var month = (MonthViewModel)App.ServiceProvider!.GetRequiredService<MainWindowViewModel>().CalendarView.MonthView.DataContext!;
        // Monday and Wednesday are flagged together, so one weekly pattern yields two days per
        // week.
        var pattern = new MapiCalendarWeeklyRecurrencePattern { DayOfWeek = MapiCalendarDayOfWeek.Monday | MapiCalendarDayOfWeek.Wednesday, StartDate = new DateTime(2024, 3, 11) };
        // The exception's OriginalStartDate carries the meeting's 10:00 start on the 18th, so it
        // removes that Monday's occurrence.
        pattern.Exceptions.Add(new MapiCalendarExceptionInfo { OriginalStartDate = new DateTime(2024, 3, 18, 10, 0, 0) });
        var meeting = new MapiCalendar { StartDate = new DateTime(2024, 3, 11, 10, 0, 0) };
        meeting.Recurrence.RecurrencePattern = pattern;

        // The 13th is a Wednesday and the 25th a Monday, so both fall in the pattern. The 12th is
        // a Tuesday, and the 18th is removed.
        Assert.True(month.DateOccursInRecurrencePattern(meeting, new DateTime(2024, 3, 13)));
        Assert.True(month.DateOccursInRecurrencePattern(meeting, new DateTime(2024, 3, 25)));
        Assert.False(month.DateOccursInRecurrencePattern(meeting, new DateTime(2024, 3, 12)));
        Assert.False(month.DateOccursInRecurrencePattern(meeting, new DateTime(2024, 3, 18)));
    }

    // A month cell shows two entries (three when maximized) and counts the ones it leaves out
    [AvaloniaFact]
    public void A_day_with_four_entries_counts_the_ones_it_does_not_show()
    {
        var day = new CalendarDay();
        for (var i = 0; i < 4; i++)
            day.Events.Add(new EventInfo { Subject = "Event " + i });

        // With four events and two shown, two are left out. Maximized shows three, which leaves
        // one.
        Assert.Equal("+2", day.OverflowText);
        day.IsMaximized = true;
        Assert.Equal("+1", day.OverflowText);
    }
}

internal static class UiTest
{
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        // The deadline uses UTC, so a local clock change cannot stretch or cut the wait.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("The view did not reach the expected state.");
            }
            // Headless tests have no running message loop, so queued UI work only happens when it
            // is pumped here.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // One more pump applies the bindings that the satisfied condition triggered, before the
        // caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    // Texts of the TextBlocks that a control shows (after a layout pass)
    public static List<string> Texts(Control control)
    {
        // Pending jobs and a layout pass come first, so freshly bound texts are realized and their
        // visibility is known.
        Dispatcher.UIThread.RunJobs();
        (TopLevel.GetTopLevel(control) as Window)?.UpdateLayout();
        return control.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text))
            .Select(t => t.Text!).ToList();
    }
}
