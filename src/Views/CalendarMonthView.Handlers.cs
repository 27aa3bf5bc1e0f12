/*
 * Code-behind for a month calendar view that slides a side panel named Offcanvas in and out and
 * opens flyouts attached to pressed controls. OpenDrawer and CloseDrawer are the only paths that
 * change the panel; cell presses, list selection, the back icon and the view model's open and
 * close events all route into them. Each raises OffcanvasViewStateChanged and keeps the view
 * model's IsOffcanvasOpen flag in step with the panel's visibility. The appointments and events
 * lists clear each other's selection.
 */
using global::Avalonia;
using global::Avalonia.Collections;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Media;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Styling;
using global::RalmeRex.Helpers;
using global::RalmeRex.ViewModels;
using System;
using System.Threading.Tasks;

namespace RalmeRex.Views;

public partial class CalendarMonthView : UserControl
{
    public event EventHandler<CustomEventArgs> OffcanvasViewStateChanged;
    public CalendarMonthView()
    {
        InitializeComponent();

        // The view model is read only after attachment, so a DataContext of any other type leaves
        // its open and close events unhooked.
        this.AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is MonthViewModel vm)
            {
                vm.OffcanvasOpened += async (_, _) => await OpenDrawer();
                vm.OffcanvasClosed += async (_, _) => await CloseDrawer();
            }
        };
    }

    public void EventPopup_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }

        // Marking the press handled stops it from bubbling to ancestor pointer handlers.
        e.Handled = true;
    }

    private void ToggleOffCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
    }

    private async void MonthViewBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        await OpenDrawer();
    }

    private async void MonthViewListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        await OpenDrawer();
    }

    /// <summary>
    /// Does nothing unless DataContext is a MonthViewModel; opening makes the border visible before
    /// resetting its offset, then waits 300 ms before the returned task completes.
    /// </summary>
    public async Task OpenDrawer()
    {
        var vm = DataContext as MonthViewModel;
        if (vm  is not null)
        {
            var drawerHost = this.FindControl<Border>("Offcanvas");
            drawerHost.IsVisible = true;
            OffcanvasViewStateChanged?.Invoke(this, new CustomEventArgs() { IsOpened = true });
            drawerHost.RenderTransform = new TranslateTransform(0, 0);

            vm.IsOffcanvasOpen = true;
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// Reverses the open order: it shifts the border 300 units right and waits 300 ms, then raises
    /// the closed event and hides it, so the border stays visible during the wait.
    /// </summary>
    public async Task CloseDrawer()
    {
        var vm = DataContext as MonthViewModel;
        if (vm  is not null)
        {
            var drawerHost = this.FindControl<Border>("Offcanvas");
            drawerHost.RenderTransform = new TranslateTransform(300, 0);

            vm.IsOffcanvasOpen = false;
            await Task.Delay(300);
            OffcanvasViewStateChanged?.Invoke(this, new CustomEventArgs() { IsOpened = false });
            drawerHost.IsVisible = false;
        }
    }

    private async void BackIcon_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        await CloseDrawer();
    }

    private void OffcanvasEvent_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    private void OffcanvasAppointment_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    /// <summary>
    /// Clearing the other list raises that list's own SelectionChanged handler in turn.
    /// </summary>
    private void AppointmentsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (EventsListBox.SelectedItem != null)
        {
            EventsListBox.SelectedItem = null;
        }
    }

    private void EventsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (AppointmentsListBox.SelectedItem != null)
        {
            AppointmentsListBox.SelectedItem = null;
        }
    }

    private async void OverflowBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        await OpenDrawer();
    }
}
