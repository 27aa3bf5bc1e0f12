/*
 * Backs a window that lists past migration runs, each kept as a subfolder of a per-user local
 * application data folder, newest first, loading them in pages. LoadHistoryData must run first: it
 * resets the list and counters, builds folderList and loads the first page. LoadMoreHistory then
 * appends further pages from that same list, and both share _loadedCount and _totalCount. Each run
 * folder is read on a worker thread through IncrementalHelper for its counts, and the source
 * archive is then opened to total the items in the folder types that run selected. DeleteHistory
 * removes a run folder from disk and from the list.
 */
using Aspose.Email.Storage.Olm;
using Avalonia.Controls;
using RalmeRex.Helpers;
using RalmeRex.Models;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalmeRex.ViewModels;

public partial class HistoryWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Stays true for the whole of LoadHistoryData, first page included, while IsPageLoading covers
    /// only each single page load.
    /// </summary>
    [ObservableProperty]
    public bool isLoading = false;

    /// <summary>
    /// While false, LoadMoreHistory does nothing; it is recomputed after every page as _loadedCount
    /// &lt; _totalCount.
    /// </summary>
    [ObservableProperty]
    private bool hasMore = false;

    private bool _isPageLoading = false;
    /// <summary>
    /// Uses SetProperty so it raises change notifications like the generated properties;
    /// LoadMoreHistory also reads it to stop pages from overlapping.
    /// </summary>
    public bool IsPageLoading
    {
        get => _isPageLoading;
        set => SetProperty(ref _isPageLoading, value);
    }

    public ObservableCollection<HistoryInfo> HistoryCollection { get; set; } = new();

    /// <summary>
    /// GetFolderCount matches these as case-insensitive substrings, so "Junk" also excludes "Junk
    /// E-Mail", and a match counts zero for the folder and all its subfolders.
    /// </summary>
    private ImmutableHashSet<string> TFolders = ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase, new[] { "Deleted Items", "Junk", "RSS Feeds", "Journal", "Archive Folders", "Conversation Action Settings", "Drafts", "Outbox", "Infected Items", "Infected", "Quarantine", "Recoverable Items", "Calendar Logging", "Junk E-Mail Quarantine", "Quarantine", "Conflicts", "Junk Email Validation", "Outbox" });

    private const int InitialLoadCount = 20;
    private const int PageLoadCount = 10;

    /// <summary>
    /// Counts folders taken from folderList, skipped or failed ones included, so it marks where the
    /// next page starts rather than how many rows are shown.
    /// </summary>
    private int _loadedCount = 0;
    private int _totalCount = 0;
    public List<string> folderList = new();

    [RelayCommand]
    public async Task OpenInFileExplorer(string path)
    {
        // With shell execute the operating system picks the handler: a folder opens in the file
        // manager and a file opens in its associated app. This runs on a worker thread so the UI
        // does not wait.
        if (!string.IsNullOrEmpty(path) && Path.Exists(path))
        {
            await Task.Run(() =>
            {
                var psi = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                };
                Process.Start(psi);
            });
        }
    }
    [RelayCommand]
    public async Task DeleteHistory(HistoryInfo info)
    {
        if (info == null) return;

        try
        {
            var folder = info.DbFolderPath;
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {

                // If the first delete throws IOException or access denial, it resets every file's
                // attributes to Normal (clearing read-only) and tries once more. A second failure
                // is swallowed.
                await Task.Run(() =>
                {
                    try
                    {
                        Directory.Delete(folder, recursive: true);
                    }
                    catch (IOException)
                    {
                        // Retry after clearing readonly attributes (best-effort)
                        try
                        {
                            // attempt to remove readonly flags & try again
                            foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                            {
                                File.SetAttributes(f, FileAttributes.Normal);
                            }
                            Directory.Delete(folder, recursive: true);
                        }
                        catch { }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // try attribute reset and retry
                        try
                        {
                            foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                            {
                                File.SetAttributes(f, FileAttributes.Normal);
                            }
                            Directory.Delete(folder, recursive: true);
                        }
                        catch { }
                    }
                });
            }
        }
        catch
        {
            // ignore exceptions
        }
        finally
        {
            // Runs even when deletion failed or was skipped, so the entry leaves the list whatever
            // remains on disk.
            if (HistoryCollection.Contains(info))
                HistoryCollection.Remove(info);
        }
    }
    public async Task LoadHistoryData()
    {
        IsLoading = true;
        HistoryCollection.Clear();
        _loadedCount = 0;

        var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix OLM to Office 365 Migration Tool");

        if (!Directory.Exists(appDataFolder))
        {
            IsLoading = false;
            HasMore = false;
            return;
        }
        // Newest folders come first. A folder whose creation time cannot be read sorts last as
        // DateTime.MinValue, and the WebView2 data folder is never listed.
        folderList = Directory.GetDirectories(appDataFolder)
            .Where(f => !f.Contains("WebView2UserData"))
            .OrderByDescending(d =>
            {
                try { return Directory.GetCreationTime(d); }
                catch { return DateTime.MinValue; }
            })
            .ToList();

        _totalCount = folderList.Count;

        await LoadMoreHistoryInternal(InitialLoadCount);

        IsLoading = false;
    }
    [RelayCommand]
    public async Task LoadMoreHistory()
    {
        if (!HasMore || IsPageLoading)
            return;

        await LoadMoreHistoryInternal(PageLoadCount);
    }
    private async Task LoadMoreHistoryInternal(int count)
    {
        if (_loadedCount >= _totalCount)
        {
            HasMore = false;
            return;
        }

        IsPageLoading = true;

        // With 35 folders, the first call loads 20, the next loads 10, and the last loads min(35 -
        // 30, 10) = 5, leaving HasMore false.
        int toLoad = Math.Min(_totalCount - _loadedCount, count);

        foreach (var folder in folderList.Skip(_loadedCount).Take(toLoad).ToList())
        {
            bool counted = false;
            try
            {
                var infoJson = Path.Combine(folder, "info.json");
                var successDb = Path.Combine(folder, "success.db");
                var skippedDb = Path.Combine(folder, "skipped.db");
                var failedDb = Path.Combine(folder, "failed.db");

                // A folder gets a row only if it has info.json and at least one of the three .db
                // directories. Otherwise it is consumed without a row, so a page can show fewer
                // than count entries.
                if (!File.Exists(infoJson) ||
                    (!Directory.Exists(successDb) &&
                     !Directory.Exists(skippedDb) &&
                     !Directory.Exists(failedDb)))
                {
                    _loadedCount++;
                    counted = true;
                    continue;
                }

                var history = await Task.Run(async () =>
                {
                    return await LoadHistoryFromIncremental(folder);
                });

                // Added on the UI thread because the view binds the collection. counted is set in
                // here so the catch below does not count the folder a second time.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    HistoryCollection.Add(history);
                    _loadedCount++;
                    counted = true;
                });
            }
            catch
            {
                // A folder whose load throws is still consumed, so paging moves past it instead of
                // retrying it forever.
                if (!counted)
                    _loadedCount++;
            }
        }

        HasMore = _loadedCount < _totalCount;
        IsPageLoading = false;
    }


    private async Task<HistoryInfo> LoadHistoryFromIncremental(string dbFolderPath)
    {
        string migratedFileName = "Unknown";
        string userEmail = "Unknown";
        string logFilePath = "Unknown";
        int successCount = 0;
        int skippedCount = 0;
        int failedCount = 0;
        int failedAttachmentCount = 0;

        MigrationInfo? migrationInfo = null;

        using (var helper = new IncrementalHelper(dbFolderPath, preloadSkipped: true))
        {
            // Prefers OstFilePath over PstFilePath. "Unknown" stays when both are null, and the
            // later open of that path then fails quietly.
            migratedFileName = helper.MigrationInfo.OstFilePath ?? helper.MigrationInfo.PstFilePath ?? "Unknown";
            userEmail = helper.MigrationInfo.UserEmail ?? "Unknown";
            logFilePath = helper.MigrationInfo.LogFilePath ?? "Unknown";

            successCount = helper.GetSuccessEntryCount();
            skippedCount = helper.GetSkippedCount();
            failedCount = helper.GetFailedEntryCount();
            failedAttachmentCount = helper.GetFailedAttachmentCount();
            migrationInfo = helper.MigrationInfo;
        }
        // Try to get creation date of the history directory
        DateTime? historyCreateDate = null;
        try
        {
            var dirInfo = new DirectoryInfo(dbFolderPath);
            if (dirInfo.Exists)
                historyCreateDate = dirInfo.CreationTime;
        }
        catch { }
        var history = new HistoryInfo
        {
            OstFileName = Path.GetFileName(migratedFileName),
            OstFilePath = migratedFileName,
            UserEmail = userEmail,
            LogFilePath = logFilePath,
            DbFolderPath = dbFolderPath,
            SuccessCount = successCount,
            SkippedCount = skippedCount,
            FailedCount = failedCount,
            FailedAttachmentCount = failedAttachmentCount,
            Date = historyCreateDate
        };

        // Open the file once to compute TotalItems (OLM parse)
        try
        {
            // If the archive is missing or unreadable, the catch leaves TotalItems at its default
            // and the row is still returned.
            using (var stream = new FileStream(history.OstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var olm = new OlmStorage(stream))
            {
                history.TotalItems = await GetTotalCount(olm, migrationInfo!);
            }
        }
        catch
        {
        }

        return history;

    }
    private async Task<int> GetTotalCount(OlmStorage olm, MigrationInfo migrationInfo)
    {
        int totalCount = 0;

        // Sums only the top-level folders here, because GetFolderCount adds subfolders recursively
        // where allowed.
        foreach (var folder in olm.FolderHierarchy)
        {
            totalCount += await GetFolderCount(folder, migrationInfo);
        }

        return totalCount;
    }

    private async Task<int> GetFolderCount(OlmFolder folder, MigrationInfo migrationInfo)
    {
        // Removes the " (This computer only)" suffix, so "Inbox (This computer only)" is checked
        // as "Inbox".
        var folderName = folder.Name.Replace(" (This computer only)", "");

        if (TFolders.Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase)))
            return 0;


        bool allow = true;

        // The first matching type decides. A name such as "Inbox" matches none and stays allowed,
        // while "Calendar" is counted only if the run selected calendars.
        if (folderName.Contains("Contacts", StringComparison.OrdinalIgnoreCase) ||
            folderName.Contains("Address Book", StringComparison.OrdinalIgnoreCase))
            allow = migrationInfo.Contacts;
        else if (folderName.Contains("Calendar", StringComparison.OrdinalIgnoreCase))
            allow = migrationInfo.Calendar;
        else if (folderName.Contains("Tasks", StringComparison.OrdinalIgnoreCase))
            allow = migrationInfo.Tasks;
        else if (folderName.Contains("Notes", StringComparison.OrdinalIgnoreCase))
            allow = migrationInfo.Notes;

        if (!allow)
            return 0;

        int count = folder.MessageCount;

        // Contacts and Calendar folders count only their own items. Every other allowed folder
        // adds its subfolders recursively, each filtered by the same rules.
        if (!folderName.Contains("Contacts", StringComparison.OrdinalIgnoreCase) &&
            !folderName.Contains("Calendar", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var subFolder in folder.SubFolders)
            {
                count += await GetFolderCount(subFolder, migrationInfo);
            }
        }

        return count;
    }
}
