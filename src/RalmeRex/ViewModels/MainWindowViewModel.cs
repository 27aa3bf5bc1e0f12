/*
 * Holds the main window's state: the OLM file path and list of paths, flags for open files and
 * demo mode, and one child view model for each of mail, calendar, contacts, tasks and notes. The
 * constructor keeps both injected services and builds all five children, giving each the same data
 * service. Only the mail view also gets the settings service.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Models;
using RalmeRex.Services;
using System.Collections.ObjectModel;

namespace RalmeRex.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly IOLMDataService _olmDataService;
        private readonly ISettingsService _settingsService;

        [ObservableProperty]
        public string _olmFilePath;

        [ObservableProperty]           
        private bool isFilesOpen;

        [ObservableProperty]
        private bool _isDemo;

        [ObservableProperty]
        public MailViewModel _mailView;

        [ObservableProperty]
        public CalendarViewModel _calendarView;

        [ObservableProperty]
        public ContactViewModel _contactView;

        [ObservableProperty]
        public TaskViewModel _taskView;

        [ObservableProperty]
        public NoteViewModel _noteView;

        /// <summary>
        /// Starts as an empty collection, so bindings see an empty list, not null, before any path
        /// is added.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<string> _olmFilePaths = new ObservableCollection<string>();

        public MainWindowViewModel(IOLMDataService olmDataService, ISettingsService settingsService)
        {
            _olmDataService = olmDataService;
            _settingsService = settingsService;

            // Setting the children through the generated properties raises change notifications.
            // Every child shares the one data service instance passed in here.
            MailView = new MailViewModel(olmDataService, settingsService);
            CalendarView = new CalendarViewModel(olmDataService);
            ContactView = new ContactViewModel(olmDataService);
            TaskView = new TaskViewModel(olmDataService);
            NoteView = new NoteViewModel(olmDataService);

        }
    }
}
