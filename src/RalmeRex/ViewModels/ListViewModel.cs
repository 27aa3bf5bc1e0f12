/*
 * Holds a list of calendar entries and a filtered, subject-sorted copy for display. Setting
 * FilterText refilters through the generated change hook. UpdateCalendar instead resets the
 * displayed list to all of Calendars in their stored order and selects the first entry.
 */
using RalmeRex.Helpers;
using RalmeRex.Models;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRex.ViewModels
{
    public partial class ListViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _filterText;

        [ObservableProperty]
        public CalendarInfo _selectedCalendar;

        public ObservableCollection<CalendarInfo> Calendars { get; set; } = new ObservableCollection<CalendarInfo>();

        public ObservableCollection<CalendarInfo> FilteredCalendars { get; } = new ObservableCollection<CalendarInfo>();

        public ListViewModel()
        {
            UpdateCalendar();
        }

        private void ApplyFilter()
        {          
            // Case-insensitive substring match on Subject. An empty FilterText matches every
            // entry, so it yields all of them sorted by subject.
            var filtered = Calendars.Where(p => p.Subject.Contains(FilterText, System.StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Subject).ToList();

            FilteredCalendars.Clear();
            foreach (var cal in filtered)
            {
                FilteredCalendars.Add(cal);
            }
        }

        partial void OnFilterTextChanged(string value)
        {
            ApplyFilter();
        }
        public void UpdateCalendar()
        {
            FilteredCalendars.Clear();

            // Selection is cleared first so it never points at an entry dropped from the rebuilt
            // list, and it stays null when Calendars is empty.
            SelectedCalendar = null;

            foreach (var cal in Calendars)
            {
                FilteredCalendars.Add(cal);
            }

            if (FilteredCalendars.Count > 0)
                SelectedCalendar = FilteredCalendars[0];
        
            OnPropertyChanged(nameof(FilteredCalendars));         
        }
    }
}
