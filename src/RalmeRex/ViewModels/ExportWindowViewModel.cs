/*
 * Holds the export window's options: which item types to export, incremental mode, a date range,
 * the destination folder, the archive name and the mailbox type. It also builds a tree of TreeNode
 * objects from OLM files. The constructor takes a collection of file paths and runs
 * CreateTreeAsync on each one. That method opens the file with OlmStorage, skips top-level folders
 * whose names are in a fixed exclusion list, and calls CreateDirectoryNodeAsync to recurse through
 * subfolders. The DestinationPathFolder command fills DestinationPath from a folder picker. Helper
 * methods map folder names to icon keys and container classes to type labels, test whether any
 * node is checked, and check a folder name for forbidden characters.
 */
using Aspose.Email.Storage.Olm;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MailBoxType = RalmeRex.Helpers.Enums.MailboxType;

namespace RalmeRex.ViewModels
{
    internal partial class ExportWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isIncrementalChecked=true;

        [ObservableProperty]
        private bool isDateFilterChecked;

        [ObservableProperty]
        public string destinationPath;

        [ObservableProperty]
        private MailBoxType selectedMailboxOption;
        [ObservableProperty]
        private string archiveName;
        [ObservableProperty]
        private bool isDemo;
        [ObservableProperty]
        private bool isMail=true;
        [ObservableProperty]
        private bool isContact=true;
        [ObservableProperty]
        private bool isCalendar=true;
        [ObservableProperty]
        private bool isTask=true;
        [ObservableProperty]
        private bool isNote=true;


        [ObservableProperty]
        private DateTimeOffset? startDate;

        [ObservableProperty]
        private DateTimeOffset? endDate;

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        public ObservableCollection<string> OstFiles { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// Folder names excluded from the tree, matched ordinally and ignoring case;
        /// CreateDirectoryNodeAsync reads this field, while CreateTreeAsync uses its own local
        /// copy.
        /// </summary>
        List<string> TFolders = new List<string>
        {
            "Local Failures", "Quick Step Settings", "RSS Feeds", "Sync Issues", "Yammer Root",
            "Conflicts", "Server Failures", "Clutter", "Conversation Action Settings",  "Files", "PersonMetadata"
        };

        public ExportWindowViewModel(ObservableCollection<string> pstFile)
        {
            // The caller's collection replaces the initializer instance, so the view model and the
            // caller share the same collection object.
            OstFiles = pstFile;
            foreach (var x in OstFiles)
            {
                // Blocks until each file's tree is built, so Nodes holds one root per path, in
                // input order, when construction ends; a file that fails to open throws out of the
                // constructor.
                CreateTreeAsync(x).GetAwaiter().GetResult();
            }
        }

        [RelayCommand]
        public async Task DestinationPathFolder()
        {
            {
                // Without a top-level window or storage provider the command does nothing.
                if (App.TopLevel?.StorageProvider != null)
                {
                    // Start async operation to open the dialog.
                    var files = await App.TopLevel.
                        StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
                        {
                            Title = "Select Destination Folder"
                        });
                    // A cancelled picker returns no items and leaves DestinationPath unchanged; if
                    // several folders come back, only the first is used.
                    if (files.Count>=1)
                    {
                        var folderPath = files[0].Path;
                        var localPath = folderPath.IsAbsoluteUri 
                           ? folderPath.LocalPath 
                           : Path.GetFullPath(folderPath.OriginalString);  
                       DestinationPath=localPath;
                    }
                }
            } 
        }

        public async Task CreateTreeAsync(string PSTFilePath)
        {
            // This local list hides the field and only filters the top-level folders.
            List<string> TFolders = new List<string>
        {
            "Local Failures", "Quick Step Settings", "RSS Feeds", "Sync Issues", "Yammer Root",
            "Conflicts", "Server Failures", "Clutter", "Conversation Action Settings",  "Files", "PersonMetadata"
        };
            TreeNode RootNode = new TreeNode(
                Path.GetFileNameWithoutExtension(PSTFilePath), 
                PSTFilePath,
                "",0, "PersonMailRegular",true, false,"");
            RootNode.File = PSTFilePath;
            // Open OLM and get folder hierarchy
            using (var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var OLM = new OlmStorage(stream))
            {
                // Each top-level folder is looked up again by name through GetFolder before
                // recursion, and the result is passed to CreateDirectoryNodeAsync.
                foreach (var folder in OLM.FolderHierarchy)
                {
                    if (!TFolders.Any(f => f.Equals(folder.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        OlmFolder Folder =  OLM.GetFolder(folder.Name, true);
                        RootNode.Nodes.Add(await CreateDirectoryNodeAsync(Folder, PSTFilePath));
                    }
                    
                }
            }
            // The root is added after the file is closed, even when every folder was filtered out
            // and the root has no children.
            Nodes.Add(RootNode);
        }
        public async Task<TreeNode> CreateDirectoryNodeAsync(OlmFolder parentFolder, string PSTFilePath)
        {
            // For "Inbox (This computer only)" the label becomes "Inbox " with a trailing space,
            // while the icon lookup uses the unchanged name and falls back to FolderRegular.
            // Trailing backslashes are trimmed from the path, and the container class is always
            // "IPF.Note".
            TreeNode directoryNode = new TreeNode(
                parentFolder.Name.Replace("(This computer only)", ""),
                PSTFilePath,
                parentFolder.Path.TrimEnd('\\'),
                parentFolder.MessageCount,
                GetFolderIcon(parentFolder.Name), 
                true,
                true,
                "IPF.Note");
            // A null or empty SubFolders list makes this node a leaf.
            if (parentFolder.SubFolders != null && parentFolder.SubFolders.Count > 0)
            {
                foreach (OlmFolder folder in parentFolder.SubFolders)
                {
                    // An excluded subfolder is dropped together with its whole subtree.
                    if (!TFolders.Any(f => f.Equals(folder.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        directoryNode.Nodes.Add(await CreateDirectoryNodeAsync(folder, PSTFilePath));
                    }
                    
                }
            }
            return directoryNode;
        }

        private string GetFolderIcon(string folderName)
        {
            // Matches are exact and case-sensitive; any other name gets the generic folder icon.
            switch (folderName)
            {
                case "Inbox":
                    return "MailInboxRegular";
                case "Sent":
                    return "SendRegular";
                case "Sent Items":
                    return "SendRegular";

                case "Outbox":
                    return "MailOutboxRegular";
                case "Drafts":
                    return "DraftsRegular";
                case "Deleted Items":
                    return "DeleteRegular";
                case "Junk E-mail":
                    return "FolderJunkRegular";
                case "Contacts":
                    return "ContactsRegular";
                case "Calendar":
                    return "CalendarRegular";
                case "Tasks":
                    return "TaskListRegular";
                case "Notes":
                    return "NoteRegular";
                case "Journals":
                    return "NotebookRegular";
                default:
                    return "FolderRegular";
            }
        }

        public string GetFolderType(string containerClass)
        {
            // A null containerClass becomes null through ?. and falls to the default case;
            // "IPM.Note.Custom" also falls to the default, because only whole values match.
            switch (containerClass?.ToLower())
            {
                case "ipm.note":
                    return "Mail";
                case "ipm.contact":
                    return "Contacts";
                case "ipm.appointment":
                    return "Calendar";
                case "ipm.task":
                    return "Tasks";
                case "ipm.stickynote":
                    return "Notes";
                default:
                    return "FolderRegular";
            }
        }

        public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
        {
            // Searches depth-first and stops at the first checked node; an empty collection
            // returns false.
            return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
        }

        public bool ContainsInvalidFolderCharacters(string folderName)
        {

            // A null or empty name is reported as having no invalid characters, so emptiness has
            // to be checked separately.
            if (string.IsNullOrEmpty(folderName))
                return false;

            // Besides the usual path separators and wildcards, square brackets are rejected too,
            // so "Archive[1]" returns true.
            char[] invalidCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' ,'[',']'};
            return folderName.IndexOfAny(invalidCharacters) >= 0;
        }

    }
}
