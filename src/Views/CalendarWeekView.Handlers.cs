 /*
  * Builds the week view's controls in the constructor, then opens an element's attached flyout
  * when an event or appointment is pressed; both handlers behave the same.
  */
 using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace RalmeRex.Views;

public partial class CalendarWeekView : UserControl
{
    public CalendarWeekView()
    {
        BuildLayout(this);
    }

    private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control element)
        {
            // Only a flyout set on this element through FlyoutBase.AttachedFlyout is shown.
            Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(element);
        }
    }

    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Senders that are not controls are ignored.
        if (sender is Control element)
        {
            Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(element);
        }
    }
}
