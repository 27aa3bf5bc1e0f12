/*
 * Opens an OLM archive from a path and returns groups of its folders (email, calendar, contact,
 * task, note), chosen by case-insensitive substring matches on folder names. Each method opens its
 * own read-only stream and OlmStorage, walks storage.FolderHierarchy once, and disposes both on
 * return. Calls share no state beyond the fixed TFolders list. The email method works as the
 * complement of the others, because it drops any folder matching a TFolders entry or a category
 * word. No method contains an await, so each runs synchronously and returns an already completed
 * task.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using RalmeRex.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RalmeRex.Services;

public class OLMDataService : IOLMDataService
{
    /// <summary>
    /// System folder names kept out of the email list. They are matched as substrings ignoring
    /// case, so "Files" also excludes a folder named "Shared Files".
    /// </summary>
    private List<String> TFolders = new List<string>()
{
    "Local Failures",
    "Quick Step Settings",
    "RSS Feeds",
    "Sync Issues",
    "Yammer Root",
    "Conflicts",
    "Server Failures",
    "Clutter",
    "Conversation Action Settings",
    "Files",
    "PersonMetadata"
};

    public async Task<IEnumerable<OlmFolder>> GetEmailFoldersAsync(string pstFilePath)
    {
        var olmFolders = new List<OlmFolder>();

        // FileShare.Read lets other readers keep the archive open during the scan. A missing path
        // throws FileNotFoundException out of the method.
        using var fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var storage = new OlmStorage(fileStream);
            foreach (var folder in storage.FolderHierarchy)
            {
                // A folder is kept only when its name contains none of the excluded words. For
                // example, "Calendar Tasks" is dropped here but appears in both the calendar and
                // task lists.
                if (!TFolders.Any(f => folder.Name.Contains(f, StringComparison.OrdinalIgnoreCase)) && 
                    !folder.Name.Contains("Contacts", StringComparison.OrdinalIgnoreCase) &&
                    !folder.Name.Contains("Address Book", StringComparison.OrdinalIgnoreCase) &&
                    !folder.Name.Contains("Calendar", StringComparison.OrdinalIgnoreCase) &&
                    !folder.Name.Contains("Tasks", StringComparison.OrdinalIgnoreCase) &&
                    !folder.Name.Contains("Notes", StringComparison.OrdinalIgnoreCase) &&
                    !folder.Name.Contains("Journal", StringComparison.OrdinalIgnoreCase))
                {                    
                    olmFolders.Add(folder);
                }
            }
        

        return olmFolders;
    }

    public async Task<IEnumerable<OlmFolder>> GetCalendarFoldersAsync(string pstFilePath)
        {
            var olmFolders = new List<OlmFolder>();

            using var fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var storage = new OlmStorage(fileStream);

            foreach (var folder in storage.FolderHierarchy)
            {
                if (folder.Name.Contains("Calendar", StringComparison.OrdinalIgnoreCase))
                {
                    olmFolders.Add(folder);
                }
            }

            return olmFolders;
        }

        public async Task<IEnumerable<OlmFolder>> GetContactFoldersAsync(string pstFilePath)
        {
            var olmFolders = new List<OlmFolder>();

            using var fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var storage = new OlmStorage(fileStream);
            foreach (var folder in storage.FolderHierarchy)
            {
                // Either word qualifies, so an "Address Book" folder is grouped with contacts.
                if (folder.Name.Contains("Contacts", StringComparison.OrdinalIgnoreCase) ||
                    folder.Name.Contains("Address Book", StringComparison.OrdinalIgnoreCase))
                {
                    olmFolders.Add(folder);
                }
            }

            return olmFolders;
        }

        public async Task<IEnumerable<OlmFolder>> GetTaskFoldersAsync(string pstFilePath)
        {
            var olmFolders = new List<OlmFolder>();

            using var fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var storage = new OlmStorage(fileStream);
            foreach (var folder in storage.FolderHierarchy)
            {
                if (folder.Name.Contains("Tasks", StringComparison.OrdinalIgnoreCase))
                {
                    olmFolders.Add(folder);
                }
            }

            return olmFolders;
        }

        public async Task<IEnumerable<OlmFolder>> GetNoteFoldersAsync(string pstFilePath)
        {
            var olmFolders = new List<OlmFolder>();

            using var fileStream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var storage = new OlmStorage(fileStream);
            foreach (var folder in storage.FolderHierarchy)
                {
                    // Substring match, so any name containing "Notes" counts, such as "Meeting
                    // Notes".
                    if (folder.Name.Contains("Notes", StringComparison.OrdinalIgnoreCase))
                    {
                    olmFolders.Add(folder);
                }
            }
            return olmFolders;
        }
}
