/*
 * Sets up the day view by swapping in code-built layout and item templates, then opens the
 * attached flyout of whichever appointment or event is pressed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;

namespace RalmeRex.Views;

public partial class CalendarDayView : UserControl
{
    public CalendarDayView()
    {
        // Runs first so that the named DaySchedule and AllDayEvents controls exist before their
        // templates are set.
        InitializeComponent();
        // The item templates are built in code
        DaySchedule.ItemsPanel = new FuncTemplate<Panel?>(BuildTimelineCanvas);
        // Both lambdas ignore their arguments and build a new control for each item.
        AllDayEvents.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEventItem());
        DaySchedule.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAppointmentTemplate());
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A sender that is not a Control is ignored.
        if (sender is Control c) FlyoutBase.ShowAttachedFlyout(c);
    }

    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control c) FlyoutBase.ShowAttachedFlyout(c);
    }
}
