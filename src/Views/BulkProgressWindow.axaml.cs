/*
 * Code-behind for a window that runs a bulk migration of OLM mailbox files into Office 365
 * mailboxes, with a set number of jobs running at once. Opening the window loads the first batch
 * of jobs. Start runs ProcessFilesAsync, which drains the view model's ConcurrentQueue into
 * background tasks limited by a semaphore. Each task sends its file through the Graph path
 * (primary mailbox) or the EWS path (archive or group mailbox), then hands it to
 * MoveProcessedFileAsync, which files the result and loads the next pending job. Stop and Close
 * cancel through the view model and dispose every file's IncrementalHelper tracker.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using RalmeRex.ViewModels;
using RalmeRex.Helpers;
using Aspose.Email.Storage.Olm;
using RalmeRex.Models;
using RalmeRex.Views;
using System.Diagnostics;
using static RalmeRex.Views.MessageBox;
using RalmeRex.Helpers.Enums;
using TreeksLicensingLibrary2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RalmeRex
{
    public partial class BulkProgressWindow : Window
    {
        /// <summary>
        /// Outcome read by whoever opened the window: Ok after a full run, Error after a failure, a
        /// cancellation or a stop from Close.
        /// </summary>
        public DialogResult Result { get; set; }
        /// <summary>
        /// A Window is its own top level, so this resolves to this window, and message boxes are
        /// parented to it.
        /// </summary>
        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
        /// <summary>
        /// The value is never below 20: with 8 processors it is 20, and with 32 processors it is
        /// 32. It limits both the first batch shown and the number of parallel tasks.
        /// </summary>
        public int MaxConcurrency { get; set; } = Math.Max(Environment.ProcessorCount, 20);
        /// <summary>
        /// Set by StartButton_Click when the run ends in cancellation or an exception; it is empty
        /// otherwise.
        /// </summary>
        public string Error { get; set; } = string.Empty;
        /// <summary>
        /// Its get_ActualHardwareID(true) value is sent with each mailbox-limit request.
        /// </summary>
        HardwareID hwid = new HardwareID();
        public BulkProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prepares the grid when the window opens and does not start any migration itself.
        /// </summary>
        private async void Window_Opened(object? sender, EventArgs e)
        {
            if (DataContext is BulkProgressViewModel viewModel)
            {
                // Clearing both collections first keeps jobs from an earlier opening out of this
                // run.
                viewModel.ProcessingFiles.Clear();
                viewModel.ConcurrentQueue.Clear();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The total counts every job, including those not yet loaded into the grid.
                    viewModel.TotalFiles = viewModel.MigrationJobs.Count;

                }, DispatcherPriority.Background);


                // Only the first MaxConcurrency jobs are loaded here. The rest are loaded one at a
                // time by MoveProcessedFileAsync as files finish.
                foreach (var migrationInfo in viewModel.MigrationJobs.Take(MaxConcurrency))
                {
                    await viewModel.AddFileToDataGrid(migrationInfo);
                }
                if (HostWindow is Window parentWindow)
                {
                    await MessageBox.ShowAsync(parentWindow, "Ready to start Bulk Migration! Click Start button to start the migration.", "Message");
                }
            }
        }


        /// <summary>
        /// Runs the whole migration and turns its outcome into Result and Error. IsProcessing is
        /// reset in the finally block whatever happens.
        /// </summary>
        private async void StartButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is BulkProgressViewModel viewModel)
            {
                try
                {

                    // In demo mode the user must confirm the demo notice. Choosing to activate
                    // instead opens the activation window and returns without migrating.
                    if (App.IsDemo)
                    {
                        var demoWindow = new DemoNotificationWindow();
                        await demoWindow.ShowDialog(this);

                        if (demoWindow.ActivateNowRequested)
                        {
                            var activateWindow = new ActivateWindow();
                            await activateWindow.ShowDialog(this);
                            return;
                        }
                        else if (demoWindow.Result != DialogResult.Ok)
                        {
                            return;
                        }
                    }

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.IsProcessing = true;
                    }, DispatcherPriority.MaxValue);

                    // A fresh source for each run, so a token cancelled by an earlier Stop does
                    // not cancel this run at once.
                    viewModel.globalCancellationTokenSource = new System.Threading.CancellationTokenSource();
                    viewModel.globalCancellationToken = viewModel.globalCancellationTokenSource.Token;

                    await ProcessFilesAsync(viewModel, viewModel.globalCancellationToken);
                    Result = DialogResult.Ok;
                }
                catch (OperationCanceledException)
                {
                    // Reached when a cancelled task is rethrown through the final Task.WhenAll in
                    // ProcessFilesAsync.
                    Error = "Process cancelled by user.";
                    Result = DialogResult.Error;
                }
                catch (Exception ex)
                {
                    Error = string.IsNullOrWhiteSpace(ex.Message) ? "An unexpected error occurred during migration." : ex.Message;
                    Result = DialogResult.Error;
                }
                finally
                {

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.IsProcessing = false;
                    }, DispatcherPriority.MaxValue);
                }
            }
        }

        /// <summary>
        /// Keeps starting tasks while items remain in ConcurrentQueue or tasks are still running.
        /// Items queued while earlier tasks run are picked up on a later pass. The semaphore caps
        /// running tasks at MaxConcurrency.
        /// </summary>
        public async Task ProcessFilesAsync(BulkProgressViewModel viewModel, CancellationToken globalCancellationToken)
        {
            viewModel.IsProcessing = true;

            var semaphore = new SemaphoreSlim(MaxConcurrency);
            try

            {
                var tasks = new List<Task>();

                do
                {
                while (viewModel.ConcurrentQueue.TryDequeue(out var item))
                {
                    // Each item gets its own cancellation source. Linking it with the global token
                    // lets either one, one file or the whole run, cancel this item's work.
                    item.OstFileInfo.ProcessingCancellationTokenSource = new System.Threading.CancellationTokenSource();
                    var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(globalCancellationToken, item.OstFileInfo.ProcessingCancellationToken);
                    var token = linkedCts.Token;

                    // The "hms tt" format has no leading zeros. At 3:05:09 PM a file named
                    // mail.olm logs to NordeLix/mail_359 PM.log under LogDestinationPath.
                    var fmt = DateTime.Now.ToString("hms tt");
                    Directory.CreateDirectory(Path.Combine(viewModel.LogDestinationPath, "NordeLix"));
                    item.OstFileInfo.LogPath = Path.Combine(viewModel.LogDestinationPath, "NordeLix", Path.GetFileNameWithoutExtension(item.MigrationInfo.OstFilePath) + "_" + fmt + ".log");
                    // The mailbox-limit check runs only outside demo mode. The item is shown as
                    // Processing before the network call so the grid reflects the wait.
                    if (!App.IsDemo)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            item.OstFileInfo.Status = Status.Processing;
                            item.OstFileInfo.StartTime = DateTime.Now;
                        }, DispatcherPriority.Background);

                        // The response is matched on the text "mailbox limit." ignoring case. A
                        // matching file is marked Failed, logged and filed without taking a
                        // semaphore slot, and the loop moves on to the next item.
                        var chkResult = await CheckMailboxLimitAsync(161, item.MigrationInfo.UserName!);
                        if (chkResult == "You have reached mailbox limit." || chkResult.Contains("mailbox limit.", StringComparison.OrdinalIgnoreCase))
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                item.OstFileInfo.Status = Status.Failed;
                                item.OstFileInfo.Error = $"You have reached mailbox limit.";
                                item.OstFileInfo.EndTime = DateTime.Now;
                            }, DispatcherPriority.Background);

                            using (var errorLogWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                            {
                                errorLogWriter.WriteLine($"{DateTime.Now}:: Failed: You have reached mailbox limit. Please contact support for further assistance.");
                            }
                            await MoveProcessedFileAsync(item, viewModel, token);
                            continue;
                        }

                    }

                    // Waits here while MaxConcurrency tasks are running. Cancelling the linked
                    // token ends the wait with OperationCanceledException.
                    await semaphore.WaitAsync(token);

                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                item.OstFileInfo.Status = Status.Processing;
                                item.OstFileInfo.StartTime = DateTime.Now;
                            }, DispatcherPriority.Background);

                            using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                            {
                                // The first log line records the file, the target user, the
                                // mailbox type in brackets and whether incremental mode is
                                // checked.
                                logWriter.WriteLine($"{DateTime.Now}:: Starting Migration of '{Path.GetFileName(item.OstFileInfo.FilePath)}' to '{item.MigrationInfo.UserName}' {(item.MigrationInfo.SelectedMailboxType == Helpers.Enums.MailboxType.Primary ? "[Primary Mailbox]" : (item.MigrationInfo.SelectedMailboxType == Helpers.Enums.MailboxType.Archive ? "[Archive Mailbox]" : "[Group Mailbox]"))} {(item.MigrationInfo.IsIncrementalChecked ? "[Incremental]" : "")}");
                            }

                            // Primary becomes "P", and both archive and group become "I". The
                            // folder part defaults to "Root", so a primary job with no subfolder
                            // gets "P$Root" and an archive job with subfolder Old gets "I$Old".
                            var mailboxPrefix = item.MigrationInfo.SelectedMailboxType == Helpers.Enums.MailboxType.Primary ? "P" : "I";
                            var folder = string.IsNullOrEmpty(item.MigrationInfo.SubFolderName)
                                ? "Root"
                                : item.MigrationInfo.SubFolderName;

                            var prefix = $"{mailboxPrefix}${folder}";

                            // Server falls back to outlook.office365.com and CredentialId to 0
                            // when no credentials are set.
                            MigrationInfo migrationInfo = new MigrationInfo
                            {
                                Server = viewModel.Credentials?.Server ?? "outlook.office365.com",
                                CredentialId = viewModel.Credentials?.Id ?? 0,
                                TenantId = viewModel.Credentials?.TenantId,
                                ClientId = viewModel.Credentials?.ClientId,

                                Prefix = prefix,
                                OstFilePath = item.MigrationInfo.OstFilePath ?? "",
                                UserEmail = item.MigrationInfo.UserName ?? "",
                                Mails = item.MigrationInfo.IsMail,
                                Contacts = item.MigrationInfo.IsContact,
                                Calendar = item.MigrationInfo.IsCalendar,
                                Tasks = item.MigrationInfo.IsTask,
                                Notes = item.MigrationInfo.IsNote,
                                LogFilePath = item.OstFileInfo.LogPath
                            };

                            try
                            {
                                // The tracker is kept on the file's info so the Stop and Close
                                // handlers can dispose it. The finally block below disposes it
                                // once this file's export ends.
                                item.OstFileInfo.Tracker = new IncrementalHelper(migrationInfo);

                                using (var fileStream = new FileStream(item.MigrationInfo.OstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
                                using (var OLM = new Aspose.Email.Storage.Olm.OlmStorage(fileStream))
                                {
                                    // Archive and group mailboxes go through EWS; primary
                                    // mailboxes go through Microsoft Graph.
                                    if (item.MigrationInfo.SelectedMailboxType != Helpers.Enums.MailboxType.Primary)
                                    {
                                        await ExportUsingEWS(OLM, item, viewModel, item.OstFileInfo.Tracker, token);
                                    }
                                    else
                                    {
                                        await ExportUsingGraph(OLM, item, viewModel, item.OstFileInfo.Tracker, token);
                                    }

                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        // Both export methods record their own failures and
                                        // cancellations as Failed or Canceled rather than
                                        // throwing. This check keeps those statuses from being
                                        // overwritten.
                                        if (item.OstFileInfo.Status != Status.Failed && item.OstFileInfo.Status != Status.Canceled)
                                            item.OstFileInfo.Status = Status.Completed;
                                    }, DispatcherPriority.Background);
                                }
                            }
                            finally
                            {
                                DisposeTrackerSafely(item.OstFileInfo.Tracker);
                            }

                            // The completion line is written only for files that ended as
                            // Completed.
                            if (item.OstFileInfo.Status == Status.Completed)
                            using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                            {
                                logWriter.WriteLine($"{DateTime.Now}:: Migration completed.");
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // The task's status is set to Failed, and rethrowing makes the final
                            // Task.WhenAll throw so StartButton_Click reports the cancellation.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                item.OstFileInfo.Status = Status.Failed;
                                item.OstFileInfo.Error = "Cancelled by user";
                            }, DispatcherPriority.Background);

                            using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                            {
                                logWriter.WriteLine($"{DateTime.Now}:: Process cancelled by user.");
                            }
                            throw;
                        }
                        catch (Exception ex)
                        {

                            // Other errors are recorded on the item and not rethrown, so one
                            // failed file does not stop the others.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                item.OstFileInfo.Status = Status.Failed;

                                item.OstFileInfo.Error = ex.Message;

                            }, DispatcherPriority.Background);

                            using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                            {
                                logWriter.WriteLine($"{DateTime.Now}:: Process failed: {ex.Message}");
                            }
                        }
                        finally
                        {
                            item.OstFileInfo.ProcessingCancellationTokenSource?.Dispose();

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                item.OstFileInfo.EndTime = DateTime.Now;
                            }, DispatcherPriority.Background);

                            // The slot is released before the file is moved, so the loop can start
                            // the next queued item while the grid updates.
                            semaphore.Release();

                            await MoveProcessedFileAsync(item, viewModel, token);
                        }
                    }, token));
                }

                    var running = tasks.Where(t => !t.IsCompleted).ToList();
                    if (running.Count > 0)
                    {
                        await Task.WhenAny(running);
                    }
                } while (viewModel.ConcurrentQueue.Count > 0 || tasks.Any(t => !t.IsCompleted));

                await Task.WhenAll(tasks);
            }
            finally
            {
                semaphore?.Dispose();
            }
        }
        /// <summary>
        /// Migrates the file's folders through Microsoft Graph, using an app client built from the
        /// view model's client id, tenant id and secret.
        /// </summary>
        private async Task ExportUsingGraph(OlmStorage olm, QueueItem item, BulkProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
        {
            using var graphClient = BulkGraphOfficeHelper.CreateGraphClient(viewModel.Credentials.ClientId!, viewModel.Credentials.TenantId!, viewModel.Credentials.ClientSecret!);

            using var graphHelper = new BulkGraphOfficeHelper(graphClient, viewModel);

            string? parentFolder = null;

            // With a subfolder name, that folder is fetched or created in the user's mailbox and
            // its result becomes the parent. Otherwise null is passed as the parent.
            if (!string.IsNullOrWhiteSpace(item.MigrationInfo.SubFolderName))
            {
                parentFolder = await graphHelper.GetOrCreateO365Folder(item.MigrationInfo.SubFolderName!, item.MigrationInfo.UserName!).ConfigureAwait(false);
            }

            try
            {
                await graphHelper.MigrateGraphOlmFolders(olm, item, graphHelper, viewModel, tracker, token, parentFolder).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    item.OstFileInfo.Status = Status.Canceled;
                    item.OstFileInfo.Error = "Cancelled by user.";
                    item.OstFileInfo.EndTime = DateTime.Now;
                }, DispatcherPriority.Background);

                using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now}:: Cancelled by user.");
                }
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    item.OstFileInfo.Status = Status.Failed;
                    item.OstFileInfo.Error = ex.Message;

                }, DispatcherPriority.Background);

                using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now}:: Failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Migrates into an archive or group mailbox through EWS, using an OAuth token got from the
        /// bulk EWS helper.
        /// </summary>
        private async Task ExportUsingEWS(OlmStorage OLM, QueueItem item, BulkProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
        {
            var ewsTokenManager = BulkEWSOfficeHelper.CreateTokenManager(viewModel.Credentials!.ClientId!, viewModel.Credentials!.TenantId!, viewModel.Credentials!.ClientSecret!);

            var bulkEWSHelper = new BulkEWSOfficeHelper(ewsTokenManager, viewModel);

            var accessToken = await bulkEWSHelper.GetTokenAsync();

            var ewsService = new Microsoft.Exchange.WebServices.Data.ExchangeService
            {
                Url = MicrosoftEndpoints.Ews("https://outlook.office365.com/EWS/Exchange.asmx"),
                Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(accessToken)
            };

            Microsoft.Exchange.WebServices.Data.FolderId? parentFolderId;

            Microsoft.Exchange.WebServices.Data.FolderId? rootFolder;

            // Group mailboxes resolve their root with the credentials' Username. Every other
            // mailbox type sent here resolves the In-Place Archive root.
            if (item.MigrationInfo.SelectedMailboxType == Helpers.Enums.MailboxType.Group)
            {
                rootFolder = await bulkEWSHelper.GetInGroupMailboxRootFolderId(ewsService, item, viewModel.Credentials.Username!);
            }
            else
            {
                rootFolder = await bulkEWSHelper.GetInPlaceArchiveRootFolderId(ewsService, item);
            }

            // Without a root folder nothing can be migrated, so the item is marked Failed and the
            // method returns before migrating.
            if (rootFolder == null)
            {
                using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now} Unable to retrieve {(item.MigrationInfo.SelectedMailboxType == Helpers.Enums.MailboxType.Group ? "Group mailbox" : "In-Place Archive")} root folder.");
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    item.OstFileInfo.Status = Status.Failed;
                    item.OstFileInfo.Error = "Unable to retrieve root folder.";
                }, DispatcherPriority.Background);
                return;
            }

            parentFolderId = rootFolder;

            if (!string.IsNullOrWhiteSpace(item.MigrationInfo.SubFolderName))
            {
                using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now} Creating archive folder: {item.MigrationInfo.SubFolderName}");
                }

                // For group mailboxes the folder is created as the credentials' user; for archives
                // it is created as the item's user. "IPF.Note" is the EWS folder class for mail
                // folders.
                var userOrGroup = item.MigrationInfo.SelectedMailboxType == Helpers.Enums.MailboxType.Group ? viewModel.Credentials.Username! : item.MigrationInfo.UserName!;
                parentFolderId = await bulkEWSHelper.CreateSubFolder(ewsService, rootFolder, item.MigrationInfo.SubFolderName!, userOrGroup, "IPF.Note").ConfigureAwait(false);
            }

            try
            {
                await bulkEWSHelper.MigrateOstFolders(OLM, ewsService, tracker, item, viewModel, token, parentFolderId).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    item.OstFileInfo.Status = Status.Canceled;
                    item.OstFileInfo.Error = "Cancelled by user.";
                    item.OstFileInfo.EndTime = DateTime.Now;
                }, DispatcherPriority.Background);

                using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now}:: Cancelled by user.");
                }
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    item.OstFileInfo.Status = Status.Failed;
                    item.OstFileInfo.Error = ex.Message;

                }, DispatcherPriority.Background);

                using (var logWriter = new StreamWriter(item.OstFileInfo.LogPath, true))
                {
                    logWriter.WriteLine($"{DateTime.Now}:: Failed: {ex.Message}");
                }
            }
            finally
            {
                // The helper is disposed once migration ends, whether it completed, was cancelled
                // or failed.
                bulkEWSHelper.Dispose();
            }
        }

        /// <summary>
        /// Files a finished item and loads the next pending job, which keeps the grid topped up
        /// after the first batch. Items whose status is not Completed, Failed or Canceled are left
        /// where they are.
        /// </summary>
        public async Task MoveProcessedFileAsync(QueueItem item, BulkProgressViewModel viewModel, CancellationToken cancellationToken)
        {
            try
            {
                if (item.OstFileInfo.Status == Status.Completed || item.OstFileInfo.Status == Status.Failed || item.OstFileInfo.Status == Status.Canceled)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProcessingFiles.Remove(item.OstFileInfo);
                        viewModel.MigrationJobs.Remove(item.MigrationInfo);
                        item.OstFileInfo.EndTime = DateTime.Now;


                        // The Contains check keeps FilesProcessed from counting a file twice when
                        // the Stop handler has already filed it.
                        if (!viewModel.ProcessedFiles.Contains(item.OstFileInfo))
                        {
                            viewModel.ProcessedFiles.Add(item.OstFileInfo);
                            viewModel.FilesProcessed++;
                        }
                    }, DispatcherPriority.Background);


                    // A job is pending when its OLM path is in neither ProcessingFiles nor
                    // ProcessedFiles. The first such job is loaded.
                    var remainingFile = viewModel.MigrationJobs
                        .FirstOrDefault(x => !viewModel.ProcessingFiles.Any(p => p.FilePath == x.OstFilePath)
                                          && !viewModel.ProcessedFiles.Any(p => p.FilePath == x.OstFilePath));

                    if (remainingFile != null)
                    {
                        await viewModel.AddFileToDataGrid(remainingFile);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                DisposeTrackerSafely(item.OstFileInfo.Tracker);
            }
        }

        /// <summary>
        /// While a run is active, closing needs confirmation, stops processing, disposes every
        /// tracker and sets Result to Error. When no run is active the window closes without
        /// changing Result.
        /// </summary>
        private async void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is BulkProgressViewModel viewModel)
            {
                if (viewModel.IsProcessing)
                {
                    var response = await MessageBox.ShowAsync(HostWindow, $"Are you sure! you want to stop processing files?", "Confirm", showCancel: true, okButtonText: "Yes");

                    if (response == MessageBox.MessageBoxResult.Ok)
                    {
                        await viewModel.StopProcessing();
                        viewModel.IsProcessing = false;
                        // Concat with ToList takes a snapshot, so the loop does not enumerate
                        // collections that other code may change.
                        foreach (var file in viewModel.ProcessingFiles.Concat(viewModel.ProcessedFiles).ToList())
                        {
                            DisposeTrackerSafely(file.Tracker);
                        }

                        Result = DialogResult.Error;

                        this.Close();
                    }
                }
                else
                {
                    this.Close();
                }
            }
        }


        /// <summary>
        /// Lets the user drag the window by this border.
        /// </summary>
        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        /// <summary>
        /// Stops the run after confirmation and moves every file still in progress into
        /// ProcessedFiles.
        /// </summary>
        private async void StopButton_Click(object? sender, RoutedEventArgs e)
        {
            var confirm = await MessageBox.ShowAsync(HostWindow, $"Are you sure! you want to stop processing files?", "Confirm", showCancel: true, okButtonText: "Yes");
            if (confirm == MessageBox.MessageBoxResult.Ok)
            {
                if (DataContext is BulkProgressViewModel viewModel)
                {
                    await viewModel.StopProcessing();
                    viewModel.IsProcessing = false;
                    try
                    {
                        foreach (var file in viewModel.ProcessingFiles.ToList())
                        {
                            try
                            {
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProcessingFiles.Remove(file);
                                    file.EndTime = DateTime.Now;


                                    if (!viewModel.ProcessedFiles.Contains(file))
                                    {
                                        viewModel.ProcessedFiles.Add(file);
                                        viewModel.FilesProcessed++;
                                    }
                                    // A file whose processed count equals its total counts as
                                    // Completed: 120 of 120 gives Completed, and 80 of 120 gives
                                    // Stoped. Both counts at zero also give Completed.
                                    file.Status = file.ProcessedItems == file.TotalItems ? Status.Completed : Status.Stoped;



                                }, DispatcherPriority.Background);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                DisposeTrackerSafely(file.Tracker);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The tracker may be disposed more than once across the task, Move, Stop and Close paths,
        /// so any exception from Dispose is swallowed here.
        /// </summary>
        private void DisposeTrackerSafely(IncrementalHelper? tracker)
        {
            try
            {
                tracker?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts a form with query type activate-mailbox, the hwid value, the product id and the
        /// email, and returns the response body as text.
        /// </summary>
        public async Task<string> CheckMailboxLimitAsync(int productId, string email, string errorPrefix = "error|")
        {
            try
            {
                using var content = new StringContent(
                    $"qt=activate-mailbox&hwid={hwid.get_ActualHardwareID(true)}&productid={productId}&email={email}",
                    System.Text.Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                using var client = new HttpClient();
                using var response = await client.PostAsync("http://api.licensing-service.example", content);
                // A non-success status throws here and is returned like any other error.
                response.EnsureSuccessStatusCode();

                var responseString = await response.Content.ReadAsStringAsync();
                return responseString;
            }
            catch (Exception ex)
            {
                // Any failure returns the prefix plus the message, such as "error|" followed by
                // the exception text. The caller's limit check matches it only when that text
                // contains "mailbox limit.", so in every other case the file goes on to migrate.
                return $"{errorPrefix}{ex.Message}";
            }



        }
    }
}
