/*
 * Dialog that collects bulk migration options: which item kinds to move (mail, contacts, calendar,
 * tasks, notes), an optional date range, an incremental flag, and one of three destination modes
 * with a folder name. The caller reads the public fields once the window closes. Next copies
 * control states into those fields, validates them, and sets Result to Ok and closes only when
 * every check passes. The radio handlers keep the three destination modes mutually exclusive by
 * clearing the other modes' check box, radio button and text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using RalmeRex.Helpers.Enums;
using RalmeRex.Views;
using System;
using System.Linq;

namespace RalmeRex
{
    public partial class BulkMigrationOptionWindow : Window
    {
        /// <summary>
        /// These defaults hold only until Next copies the control states over them.
        /// </summary>
        public bool IsPrimaryChecked = true;
        public bool IsIncrementalChecked = true;
        public bool IsMail = true;
        public bool IsContact = true;
        public bool IsCalendar = true;
        public bool IsTask = true;
        public bool IsNote = true;
        public bool IsGroupChecked;
        /// <summary>
        /// Set only when one of the three destination radio buttons is checked, and then may be an
        /// empty string.
        /// </summary>
        public string ArchiveName;
        public bool IsDemo;
        public bool IsDateFilterChecked { get; set; }
        public DateTimeOffset? StartDate;
        public DateTimeOffset? EndDate;
        public DialogResult Result { get; set; }
        private Window HostWindow => TopLevel.GetTopLevel(this) as Window;
        public BulkMigrationOptionWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Fields are overwritten before validation, so they change even when a check fails. Each
        /// failure shows a message and returns, leaving the window open and Result unchanged.
        /// </summary>
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            #region Get control values
            IsMail = Email?.IsChecked ?? false;
            IsContact = Contacts?.IsChecked ?? false;
            IsCalendar = Calendar?.IsChecked ?? false;
            IsTask = Tasks?.IsChecked ?? false;
            IsNote = Notes?.IsChecked ?? false;
            IsDateFilterChecked = DateFilter?.IsChecked ?? false;
            // The pickers are found by position: items 1 and 3 of the date check box's parent
            // StackPanel, each a Viewbox wrapping a DatePicker. If that layout changes, these
            // become null, and with the filter on, the both-dates message appears.
            StartDate = (((DateFilter?.Parent as StackPanel)?.Children[1] as Viewbox)?.Child as DatePicker)?.SelectedDate;
            EndDate = (((DateFilter?.Parent as StackPanel)?.Children[3] as Viewbox)?.Child as DatePicker)?.SelectedDate;
            IsPrimaryChecked = rbtnPrimary.IsChecked ?? false;
            IsGroupChecked = rbtnGroup.IsChecked ?? false;
            IsIncrementalChecked = IncrementalCheckbox.IsChecked ?? false;
            #endregion
            if (!IsMail && !IsContact && !IsCalendar && !IsTask && !IsNote)
            {
                await MessageBox.ShowAsync(HostWindow, "Please select at least one migrate option (Mail, Contacts, Calendar, Tasks, or Notes).", "Messages", showCancel: false, okButtonText: "OK");
                return;
            }
            // The primary and archive checks compare with "" so a whitespace-only name passes
            // here, while the group check below rejects whitespace.
            if (checkPrimary.IsChecked.Value && PrimaryText.Text == "")
            {
                await MessageBox.ShowAsync(this, "Please enter a folder name to migrate OLM file data inside that folder!", "Message", showCancel: false, okButtonText: "OK");
                return;
            }
            if (checkArchive.IsChecked.Value && ArchiveText.Text == "")
            {
                await MessageBox.ShowAsync(this, "Please enter folder name to migrate OLM file data inside that folder!", "Message", showCancel: false, okButtonText: "OK");
                return;
            }
            if ((checkGroup.IsChecked ?? false) && string.IsNullOrWhiteSpace(GroupText.Text))
            {
                await MessageBox.ShowAsync(this, "Please enter folder name to migrate OLM file data inside that folder!", "Message", showCancel: false, okButtonText: "OK");
                return;
            }

            if (IsDateFilterChecked)
            {
                // Equal start and end dates are accepted; only a start later than the end is
                // rejected.
                if (!StartDate.HasValue || !EndDate.HasValue)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please select both start and end dates to apply date filter.", "Message", showCancel: false, okButtonText: "OK");
                    return;
                }
                else if (StartDate > EndDate)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please select a valid date range to filter messages by date.", "Message", showCancel: false, okButtonText: "OK");
                    return;
                }
            }

            // Primary text wins if its radio is checked, then archive; otherwise GroupText is used
            // even when no radio is checked. Example: rbtnArchive checked with ArchiveText "Old"
            // gives "Old".
            string secondaryFolderName = rbtnPrimary.IsChecked ?? false ? PrimaryText.Text : rbtnArchive.IsChecked ?? false ? ArchiveText.Text : GroupText.Text;
            // An empty name skips the character check.
            if (!string.IsNullOrEmpty(secondaryFolderName) && ContainsInvalidFolderCharacters(secondaryFolderName))
            {
                await MessageBox.ShowAsync(HostWindow, "The folder name should not contain any character from ('\\', '/', ':', '*', '?', '', '<', '>', '|', '[', ']' ).", "Invalid Folder Name", showCancel: false, okButtonText: "OK");
                return;
            }
            // With no radio checked, ArchiveName keeps its previous value.
            if ((rbtnPrimary.IsChecked ?? false) || (rbtnArchive.IsChecked ?? false) || (rbtnGroup.IsChecked ?? false))
                ArchiveName = secondaryFolderName;

            Result = DialogResult.Ok;
            Close();
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }


        /// <summary>
        /// Clearing the other modes' text means a name typed earlier for archive or group cannot be
        /// submitted with primary.
        /// </summary>
        private void PrimaryRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            checkArchive.IsChecked = false;
            rbtnArchive.IsChecked = false;
            ArchiveText.Text = "";
            checkGroup.IsChecked = false;
            rbtnGroup.IsChecked = false;
            GroupText.Text = "";
        }

        private void ArchiveRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            checkPrimary.IsChecked = false;
            rbtnPrimary.IsChecked = false;
            PrimaryText.Text = "";
            checkGroup.IsChecked = false;
            rbtnGroup.IsChecked = false;

            GroupText.Text = "";
        }

        /// <summary>
        /// Unchecking wipes the name so the text box does not hold a value for a mode that is off.
        /// </summary>
        private void checkPrimary_UnChecked(object sender, RoutedEventArgs e)
        {
            PrimaryText.Text = "";
        }
        private void checkArchive_UnChecked(object sender, RoutedEventArgs e)
        {
            ArchiveText.Text = "";
        }

        private void GroupRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            checkPrimary.IsChecked = false;
            rbtnPrimary.IsChecked = false;
            PrimaryText.Text = "";
            checkArchive.IsChecked = false;
            rbtnArchive.IsChecked = false;
            ArchiveText.Text = "";
        }

        private void checkGroup_UnChecked(object sender, RoutedEventArgs e)
        {
            GroupText.Text = "";
        }

        /// <summary>
        /// IndexOfAny returns the first position of any listed character or -1. For "Q1/Reports",
        /// it finds '/' at index 2, giving true.
        /// </summary>
        public bool ContainsInvalidFolderCharacters(string name)
        {
            char[] invalidChars = new char[]
            {
                '\\', '/', ':', '*', '?', '"', '<', '>', '|', '[', ']'
            };
            return name.IndexOfAny(invalidChars) >= 0;
        }
    }
}
