/*
 * Holds one row of a bulk migration list: the source file path, the target mailbox user, the
 * mailbox type, the item-category switches, an optional date range and subfolder, and the row's
 * validation state. Each [ObservableProperty] field generates a change-notifying property that the
 * UI can bind to. IsValidAsync checks the row in a fixed order and stops at the first failure.
 * Each failure goes through SetInvalidAsync, which sets IsInvalid, ErrorMessage and RowBackground
 * together, and a passing row resets those three to their defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using RalmeRex.Helpers;
using RalmeRex.ViewModels;
using Microsoft.Graph;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RalmeRex.Models
{
    public partial class BulkMigrationInfo : ViewModelBase
    {
        [ObservableProperty]
        public bool isChecked;

        [ObservableProperty]
        private string pstFilePath;
        /// <summary>
        /// OstFilePath has no storage of its own: it reads and writes PstFilePath, so both names
        /// refer to one path, and only PstFilePath's change notification is raised.
        /// </summary>
        public string OstFilePath
        {
            get { return PstFilePath; }
            set
            {
                PstFilePath = value;
            }
        }

        [ObservableProperty]
        private string userName;

        [ObservableProperty]
        private string server;

        [ObservableProperty]
        private bool isDateFilterChecked;

        [ObservableProperty]
        private DateTimeOffset? startDate;

        [ObservableProperty]
        private DateTimeOffset? endDate;

        [ObservableProperty]
        private string subFolderName;


        /// <summary>
        /// All five category switches start on, so a new row passes the at-least-one-category check
        /// unless the user clears every one.
        /// </summary>
        [ObservableProperty]
        private bool isMail = true;

        [ObservableProperty]
        private bool isContact = true;

        [ObservableProperty]
        private bool isCalendar = true;

        [ObservableProperty]
        private bool isTask = true;

        [ObservableProperty]
        private bool isNote = true;

        [ObservableProperty]
        private bool isIncrementalChecked = true;

        [ObservableProperty]
        private Helpers.Enums.MailboxType selectedMailboxType;

        /// <summary>
        /// The constructor replaces this empty collection with the three mailbox type names, in the
        /// order Primary, Archive, Group.
        /// </summary>
        public ObservableCollection<string> MailboxTypeOptions { get; set; } = new ObservableCollection<string>();


        public BulkMigrationInfo()
        {
            MailboxTypeOptions = new ObservableCollection<string>()
            {
                Helpers.Enums.MailboxType.Primary.ToString(),
                Helpers.Enums.MailboxType.Archive.ToString(),
                Helpers.Enums.MailboxType.Group.ToString()
            };
            // Defaulting to Primary means validation checks user credentials rather than a group
            // address unless Group is picked.
            SelectedMailboxType = Helpers.Enums.MailboxType.Primary;
            // A transparent background is the same state that a successful IsValidAsync restores.
            RowBackground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Transparent);

        }




        [ObservableProperty]
        private bool isInvalid;

        [ObservableProperty]
        private string errorMessage;

        [ObservableProperty]
        private SolidColorBrush rowBackground;

        /// <summary>
        /// The local checks (file exists, username not blank) run before any Graph call, so a row
        /// with a missing file never reaches the network. Group rows are checked as group addresses
        /// and all other types as user credentials. On success it returns (true, empty string); on
        /// failure the tuple's message equals ErrorMessage.
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> IsValidAsync(GraphServiceClient _graphClient)
        {
            // Check if PstFilePath is empty or doesn't exist
            if (string.IsNullOrWhiteSpace(PstFilePath) || !File.Exists(PstFilePath))
            {
                return await SetInvalidAsync("PST file path is either empty or does not exist.");
            }

            // Check if UserName is empty
            if (string.IsNullOrWhiteSpace(UserName))
            {
                return await SetInvalidAsync("Username can not be empty.");
            }

            bool isValid = false;
            if (SelectedMailboxType == Helpers.Enums.MailboxType.Group)
            {
                isValid = await GraphOfficeHelper.IsGroupAddressValid(_graphClient, UserName);
            }
            else
            {
                isValid = await GraphOfficeHelper.ValidateCredentialsAsync(_graphClient, UserName);
            }

            // Check if UserName is valid
            if (!isValid)
            {
                return await SetInvalidAsync("Username is invalid.");
            }


            // Check if at least one of the migrate options is selected
            if (!IsMail && !IsContact && !IsCalendar && !IsTask && !IsNote)
            {
                return await SetInvalidAsync("Please select at least one migrate option (Mail, Contacts, Calendar, Tasks, or Notes).");
            }

            // Check if SubFolderName contains any restricted characters (\\, /, :, *, ?, ", <, >, |, [, ])
            if (!string.IsNullOrEmpty(SubFolderName))
            {
                // For example, the name "Old/Archive" fails because of '/'. A null or empty name
                // skips this check.
                if (ContainsInvalidFolderCharacters(SubFolderName))
                {
                    return await SetInvalidAsync("The folder name should not contain any character from ('\\', '/', ':', '*', '?', '\"', '<', '>', '|', '[', ']').");
                }
            }

            // All validations passed
            IsInvalid = false;
            RowBackground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Transparent);
            ErrorMessage = string.Empty;
            return (true, string.Empty);
        }

        /// <summary>
        /// Runs synchronously despite its async signature, and always returns false together with
        /// the given message.
        /// </summary>
        private async Task<(bool, string)> SetInvalidAsync(string message)
        {
            IsInvalid = true;
            ErrorMessage = message;
            // If there is no current Application, the null-conditional yields null and the
            // LightCoral brush is used instead.
            RowBackground = (Avalonia.Media.SolidColorBrush)Avalonia.Application.Current?.Resources["SystemAccentColor"] ?? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.LightCoral);
            return (false, message);
        }

        public bool ContainsInvalidFolderCharacters(string name)
        {
            // The same set is repeated in the user-facing message in IsValidAsync, so changes here
            // must be mirrored there.
            char[] invalidChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '[', ']' };
            return name.IndexOfAny(invalidChars) >= 0;
        }
    }
}
