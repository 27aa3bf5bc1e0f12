/*
 * Holds export choices for a given list of MAPI messages: mailbox type, archive name, and a
 * destination folder filled from the platform folder picker.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RalmeRex.ViewModels
{
    public partial class SelectedExportViewModel : ViewModelBase
    {
        /// <summary>
        /// The toolkit generates the observable properties SelectedMailboxOption, ArchiveName and
        /// DestinationPath from these fields, so bind to those.
        /// </summary>
        [ObservableProperty]
        public Helpers.Enums.MailboxType selectedMailboxOption;

        [ObservableProperty]
        public string archiveName;

        [ObservableProperty]
        public string destinationPath;

        public List<MapiMessage> Messages = new List<MapiMessage>();
        public SelectedExportViewModel(List<MapiMessage> messages)
        {   
            // Keeps the caller's list reference, so later changes to that list show here.
            Messages = messages;
        }

        [RelayCommand]
        public async Task DestinationPathFolder()
        {
            if (App.TopLevel?.StorageProvider is { } provider)
            {
                var folders = await App.TopLevel.StorageProvider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions { Title = "Select Destination Folder" });

                // An empty result means the picker was cancelled, and DestinationPath keeps its
                // value.
                if (folders.Count > 0)
                {
                    var uri = folders[0].Path; // Uri

                    // Convert to a normal local path
                    string path = uri.IsAbsoluteUri
                        ? uri.LocalPath
                        : Path.GetFullPath(uri.OriginalString);

                    DestinationPath = path;
                }
            }
        }
    
    }
}
