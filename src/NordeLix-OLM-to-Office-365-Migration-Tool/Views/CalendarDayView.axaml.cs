using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace RalmeRex.Views;

public partial class CalendarDayView : UserControl
{
    public CalendarDayView()
    {
        InitializeComponent();
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control c) FlyoutBase.ShowAttachedFlyout(c);
    }

    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control c) FlyoutBase.ShowAttachedFlyout(c);
    }
}
