/*
 * Code-behind for an Avalonia user control that copies the list box's selected calendar into its
 * ListViewModel data context whenever the selection changes.
 */
using Avalonia.Controls;

namespace RalmeRex.Views;

public partial class CalendarListView : UserControl
{
    public CalendarListView()
    {
        InitializeComponent();
    }

    private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ViewModels.ListViewModel viewModel)
        {
            try
            {
                var selectedCalendar = CalListView.SelectedItem as Models.CalendarInfo;
                // A cleared selection or an item that is not a CalendarInfo gives null here, so
                // the view model keeps its previous calendar.
                if (selectedCalendar != null)
                {
                    viewModel.SelectedCalendar = selectedCalendar;
                }
            }
            catch (System.Exception)
            {
                // Silently handle selection errors
            }
        }
    }
}
