/*
 * Tracks a bulk migration of OLM mailbox files for the UI. AddFileToDataGrid opens each job's file
 * with OlmStorage and counts the items it will migrate, through GetTotalCount and the recursive
 * GetFolderCount. It then adds the file to ProcessingFiles and enqueues it on ConcurrentQueue,
 * both on the UI thread. The counts skip excluded folders and any item types the job did not
 * select. FilesProcessed and TotalFiles drive the "(n/m)" progress text, and relay commands open
 * logs, cancel one file, or cancel the shared global token source.
 */
using Aspose.Email.Storage.Olm;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeRex.Helpers;
using Enums = RalmeRex.Helpers.Enums;

namespace RalmeRex.ViewModels
{
    public partial class BulkProgressViewModel : ViewModelBase
    {
        #region - - - - - - - - - - - - Public / Private Properties - - - - - - - - - - - -
        public ObservableCollection<BulkMigrationInfo> MigrationJobs { get; set; }
        public ObservableCollection<PstFileInfo> ProcessingFiles { get; set; }
        public ObservableCollection<PstFileInfo> ProcessedFiles { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FilesProcessedString))]
        public int filesProcessed;
        [ObservableProperty] private bool isProcessing;
        [ObservableProperty] private bool isCancelled;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FilesProcessedString))]
        public int totalFiles;
        /// <summary>
        /// Shared by every file in the run; StopProcessing cancels it.
        /// </summary>
        public CancellationTokenSource globalCancellationTokenSource = new();
        public CancellationToken globalCancellationToken;

        public ConcurrentQueue<QueueItem> ConcurrentQueue = new();
        /// <summary>
        /// Matched as case-insensitive substrings of the folder name, so "Drafts (old)" is excluded
        /// too.
        /// </summary>
        private ImmutableHashSet<string> TFolders = ["Deleted Items", "Junk Email", "Recoverable Items", "Conversation History", "Files", "Quarantine", "Sync Issues", "Tasks", "Notes", "RSS Feeds", "Conflicts", "Local Failures", "Server Failures", "Drafts", "Journal", "Outbox"];

        public string FilesProcessedString
        {
            // Recomputed on each read; the NotifyPropertyChangedFor attributes on both counters
            // raise its change notice. FilesProcessed 3 and TotalFiles 10 give "(3/10)".
            get { return $"({FilesProcessed}/{TotalFiles})"; }
        }
        public string LogDestinationPath { get; set; }
        public Credentials Credentials { get; set; }
        #endregion - - - - - - - - - - - - Public / Private Properties - - - - - - - - - - - -

        public BulkProgressViewModel(Credentials credentials, ObservableCollection<BulkMigrationInfo> migrationJobs, string logDestinationPath)
        {
            Credentials = credentials;
            MigrationJobs = migrationJobs;
            LogDestinationPath = logDestinationPath;
            ProcessingFiles = new();
            ProcessedFiles = new();
        }

        #region - - - - - - - - - - - - Custom Functions - - - - - - - - - - - -

        public async Task AddFileToDataGrid(BulkMigrationInfo migrationInfo)
        {
            var filePath = migrationInfo.PstFilePath;
            var pstFile = new PstFileInfo(filePath);
            try
            {
                // Opened read-only with FileShare.Read. The stream and OlmStorage are disposed
                // when the method returns, so the queued item does not keep this handle.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true);
                using var OLM = new OlmStorage(stream);

                pstFile.TotalItems = await GetTotalCount(OLM, migrationInfo);

                // The row add and the enqueue run together on the UI thread at Background
                // priority, so a file shows in the grid in the same step it enters the queue.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProcessingFiles.Add(pstFile);
                    ConcurrentQueue.Enqueue(new QueueItem { PstFileInfo = pstFile, MigrationInfo = migrationInfo });
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // A file that fails to open or count is marked Failed and logged, but it is never
                // added to ProcessingFiles or the queue. If the log append itself throws, the
                // exception reaches the caller.
                pstFile.Status = Enums.Status.Failed;
                pstFile.Error = "Error: " + ex.Message;
                await File.AppendAllTextAsync(pstFile.LogPath, $"{DateTime.Now} :: [ Error: {ex.Message} ]{Environment.NewLine}");
                return;
            }
        }

        /// <summary>
        /// Recursively processes a folder and all its subfolders to count messages.
        /// </summary>
        /// <param name="folder">The root folder to process.</param>
        private async Task<int> GetFolderCount(OlmFolder folder, BulkMigrationInfo migrationInfo)
        {
            // Strips the local-only suffix, so "Calendar (This computer only)" is matched as
            // "Calendar".
            var folderName = folder.Name.Replace(" (This computer only)", "");

            // Skip folders whose name matches the excluded folders list
            if (TFolders.Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase)))
                return 0;

            // A folder whose name matches none of the type names is counted by default; a type
            // folder counts only when the job enables that type.
            var shouldProcess = true;
            if (folderName.Contains("Contacts", StringComparison.OrdinalIgnoreCase) || folderName.Contains("Address Book", StringComparison.OrdinalIgnoreCase))
                shouldProcess = migrationInfo.IsContact;

            else if (folderName.Contains("Calendar", StringComparison.OrdinalIgnoreCase))
                shouldProcess = migrationInfo.IsCalendar;

            else if (folderName.Contains("Tasks", StringComparison.OrdinalIgnoreCase))
                shouldProcess = migrationInfo.IsTask;

            else if (folderName.Contains("Notes", StringComparison.OrdinalIgnoreCase))
                shouldProcess = migrationInfo.IsNote;

            if (!shouldProcess)
                return 0;

            // Only this folder's own messages; subfolder totals are added by the recursion below.
            int count = folder.MessageCount;

            // Contacts and Calendar folders contribute only their own count, without their
            // subfolders. An Inbox with 40 messages and a 10-message subfolder gives 50, while a
            // Calendar with 30 and a 5-item sub-calendar gives 30.
            if (!folderName.Contains("Contacts", StringComparison.OrdinalIgnoreCase) && !folderName.Contains("Calendar", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var subFolder in folder.SubFolders)
                    count += await GetFolderCount(subFolder, migrationInfo);
            }

            return count;
        }

        /// <summary>
        /// Sums GetFolderCount over the top-level folders, awaiting each in turn; an empty
        /// hierarchy gives 0.
        /// </summary>
        private async Task<int> GetTotalCount(OlmStorage olm, BulkMigrationInfo migrationInfo)
        {
            var Count = 0;
            foreach (var folder in olm.FolderHierarchy)
                Count += await GetFolderCount(folder, migrationInfo);

            return Count;
        }

        #endregion - - - - - - - - - - - - Custom Functions - - - - - - - - - - - -


        #region - - - - - - - - - - - - Relay Functions - - - - - - - - - - - -

        [RelayCommand]
        public async Task OpenInFileExplorer(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            // A path ending in ".log" is opened directly; otherwise its "NordeLix" subfolder is
            // used. Nothing opens if that target doesn't exist, and shell execution hands the
            // target to the OS default handler.
            var logsFolderPath = path.EndsWith(".log") ? path : Path.Combine(path, "NordeLix");
            if (!string.IsNullOrEmpty(path) && Path.Exists(logsFolderPath))
                await Task.Run(() => Process.Start(new ProcessStartInfo
                {
                    FileName = logsFolderPath,
                    UseShellExecute = true
                }));
        }

        [RelayCommand]
        public async Task CancelFileProcessing(PstFileInfo file)
        {
            // Errors from cancelling and from disposing Tracker are swallowed. Tracker is cleared
            // in every case, so a repeated cancel doesn't dispose it twice.
            try { await file.CancelProcessing(); } catch { } finally { try { file.Tracker?.Dispose(); } catch { } file.Tracker = null; }
        }

        [RelayCommand]
        public async Task StopProcessing()
        {
            // Only the first effective call cancels and sets IsCancelled; later calls do nothing.
            if (globalCancellationTokenSource != null && !globalCancellationTokenSource.IsCancellationRequested)
            {
                await globalCancellationTokenSource.CancelAsync();
                IsCancelled = true;
            }
        }

        #endregion - - - - - - - - - - - - Relay Functions - - - - - - - - - - - -
    }
}
