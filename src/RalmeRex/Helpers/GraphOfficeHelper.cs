/*
 * Copies items from an Outlook for Mac .olm store into a target Exchange Online mailbox, using
 * Microsoft Graph for folders and contacts and Exchange Web Services for calendar, task, note and
 * EWS contact items. MigarateGraphPSTFile walks the checked child nodes of a tree node. It sends
 * calendar, contacts, tasks and notes folders to type-specific routines, and sends other folders
 * to MigrateFolder when mail is selected. Graph calls go through ExecuteWithRetryAsync, which
 * waits out connectivity loss and retries transient failures. Every routine shares the view model
 * (target mailbox, option flags, progress, log path), the config and an incremental tracker that
 * records which entry ids were already migrated.
 */
using Avalonia.Threading;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Azure.Identity;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Channels;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Threading;
using System.Globalization;
using Azure.Core;
using TreeksLicensingLibrary2;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Upload size limits in bytes: 3 * 1024 * 1024 = 3,145,728 for a simple attachment and 10
        /// * 1024 * 1024 = 10,485,760 per large-upload chunk; DefaultMaxRetries is the retry budget
        /// ExecuteWithRetryAsync uses when the caller passes none.
        /// </summary>
        const int SimpleAttachmentMaxBytes = 3 * 1024 * 1024;   // 3MB
        const int LargeUploadChunkBytes = 10 * 1024 * 1024;   // 10MB
        const int DefaultMaxRetries = 6;

        /// <summary>
        /// Graph JSON batch limits: at most 20 requests per batch, 4 MiB (4,194,304 bytes) per
        /// batch, 2 MiB per single request inside a batch, and 128 KiB of headroom.
        /// GraphBatchMaxRequests also sets the contact batch size and the demo cap in
        /// MigrateContacts.
        /// </summary>
        private const int GraphBatchMaxRequests = 20;
        private const int GraphBatchMaxBytes = 4 * 1024 * 1024;
        private const int GraphSingleMaxBytesInBatch = 2 * 1024 * 1024;
        private const int BatchSafetyHeadroomBytes = 128 * 1024; 
        /// <summary>
        /// Shared with the UI: it supplies TargetMailbox, LogFilePath, the
        /// IsMail/IsCalendar/IsContact/IsTask/IsNote/IsIncrementalChecked flags and the progress
        /// properties. Most methods dereference it without a null check, so the constructor must
        /// receive a real instance; only Log tolerates null.
        /// </summary>
        public ExportProgressViewModel viewModel;
        private GraphServiceClient _graphClient;
        /// <summary>
        /// Static, so it is shared by every instance; each CreateGraphClient call replaces it with
        /// the credential built from the latest client id, tenant and secret.
        /// </summary>
        private static Azure.Core.TokenCredential _credentials;
        /// <summary>
        /// Element type carries a message with its size, source entry id, target Graph folder id
        /// and name, position in the folder and retry count; _retryQueue uses the same tuple shape.
        /// </summary>
        private Channel<(MapiMessage Message, int size, string EntryId, string GraphFolderId, string GraphFolderName, int MessageIndex, int RetryCount)> ChannelGlobal;

        /// <summary>
        /// Appends one timestamped line to the view model's log file. It returns silently when
        /// there is no view model or the path is blank. The lock keeps concurrent callers on this
        /// instance from interleaving writes, and the catch swallows every exception so a failed
        /// log write never aborts a migration step.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                var path = viewModel?.LogFilePath;
                if (string.IsNullOrWhiteSpace(path)) return;

                lock (_logSync)
                {
                    File.AppendAllText(path, $"{DateTime.Now}:: {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // ignore logging failures
            }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this lock object already exists
        /// the first time Log runs, even though it is declared after Log. It is per instance, so it
        /// only serializes writers that share one helper.
        /// </summary>
        private readonly object _logSync = new();

        /// <summary>
        /// The constructor replaces this default with the config it is given. The source file path
        /// is read from here when folders are migrated.
        /// </summary>
        public MigrationConfig _config { get; set; } = new MigrationConfig();
        /// <summary>
        /// Thread-safe queue whose tuple shape matches the channel elements, so an item can be
        /// carried with its retry count.
        /// </summary>
        private readonly ConcurrentQueue<(MapiMessage Message, int size, string EntryId, string GraphFolderId, string GraphFolderName, int MessageIndex, int RetryCount)> _retryQueue = new();

        /// <summary>
        /// Takes an already built Graph client, for example one from CreateGraphClient, and starts
        /// connectivity monitoring against the view model before any call runs.
        /// </summary>
        public GraphOfficeHelper(GraphServiceClient client, MigrationConfig config, ExportProgressViewModel vm)
        {
            _config = config;
            viewModel = vm;
            _graphClient = client;
            ConnectivityHelper.Start(vm);
        }
        /// <summary>
        /// Runs a Graph call until it succeeds, a non-retryable error occurs or the retry budget is
        /// spent. Each attempt checks the token and waits while offline before invoking action.
        /// ServiceException is retried only when ShouldRetry approves it, and HttpRequestException
        /// is always retried, in both cases while attempt &lt; maxRetries. After maxRetries retries
        /// (7 calls in total with the default 6), the exception filter is false and the exception
        /// reaches the caller. Any other exception type propagates on the first failure.
        /// </summary>
        private static async Task<T> ExecuteWithRetryAsync<T>(
          Func<Task<T>> action,
          string operation,
          CancellationToken token,
          int maxRetries = DefaultMaxRetries)
        {
            int attempt = 0;

            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    await ConnectivityHelper.WaitIfOfflineAsync(token).ConfigureAwait(false);

                    return await action().ConfigureAwait(false);
                }
                catch (ServiceException svcEx) when (ShouldRetry<T>(svcEx) && attempt < maxRetries)
                {
                    // The delay comes from GetRetryDelay for this exception and attempt number;
                    // attempt is raised only after the wait, so the first retry uses attempt 0.
                    var wait = GetRetryDelay(svcEx, attempt);
                    // If we're offline, just wait for reconnect instead of hammering the network.
                    if (!ConnectivityHelper.IsOnline)
                    {
                        // Whichever finishes first ends the wait, so regaining the connection cuts
                        // the delay short. Task.WhenAny does not throw when the token is
                        // cancelled, so cancellation shows up at ThrowIfCancellationRequested on
                        // the next loop pass.
                        await Task.WhenAny(
                            Task.Delay(wait, token),
                            ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Task.Delay(wait, token).ConfigureAwait(false);
                    }
                    attempt++;
                }
                catch (HttpRequestException) when (attempt < maxRetries)
                {
                    // Exponential backoff capped at 60 seconds. With the default budget, attempts
                    // 0 to 5 wait 1, 2, 4, 8, 16 and 32 seconds (63 s in total); the cap would
                    // only apply from attempt 6, where 2^6 = 64 becomes 60.
                    var wait = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt)));
                    if (!ConnectivityHelper.IsOnline)
                    {
                        // Same offline handling as for service errors: a reconnect ends the wait
                        // early, and cancellation is observed on the next iteration.
                        await Task.WhenAny(
                            Task.Delay(wait, token),
                            ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Task.Delay(wait, token).ConfigureAwait(false);
                    }
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Builds a Graph client that authenticates with an app client secret. The ".default" scope
        /// asks for the application permissions already granted to the app. The credential is also
        /// stored in the static _credentials field.
        /// </summary>
        public static GraphServiceClient CreateGraphClient(string clientId, string tenantId, string clientSecret)
        {
            var scopes = new[] { "https://graph.microsoft.com/.default" };
            _credentials = new ClientSecretCredential(tenantId, clientId, clientSecret, MicrosoftEndpoints.SecretOptions);
            // Handler chain: ResilientRetryHandler wraps a plain HttpClientHandler that
            // transparently decompresses gzip and deflate responses. These HTTP-level retries
            // happen inside each call that ExecuteWithRetryAsync makes, so the two retry layers
            // multiply.
            var httpHandlerChain = new ResilientRetryHandler(maxRetries: 6, baseDelay: TimeSpan.FromSeconds(2), maxDelay: TimeSpan.FromSeconds(60))
            {
                InnerHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                }
            };
            // HttpClient.Timeout covers the whole send through the handler chain, so all
            // handler-level retries for one request share this 30-minute budget.
            var httpClient = new HttpClient(httpHandlerChain)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };

            // Replaces any default Accept values so every request asks for JSON only.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            var client = new GraphServiceClient(httpClient,  MicrosoftEndpoints.GraphAuthentication(_credentials, scopes), MicrosoftEndpoints.Graph);
            return client;
        }

        /// <summary>
        /// Creates a folder directly under the target mailbox's folder root and returns its Graph
        /// id. It does not check whether the name already exists. It runs with
        /// CancellationToken.None, so a cancelled migration does not interrupt it.
        /// </summary>
        public async Task<string> CreateCustomFolder(string folderName)
        {
            var folder = new MailFolder
            {
                DisplayName = folderName
            };
           
            var result = await ExecuteWithRetryAsync(
              () => _graphClient.Users[viewModel.TargetMailbox]
                  .MailFolders
                  .PostAsync(folder),
              operation: "CreateCustomFolder",
              token: CancellationToken.None).ConfigureAwait(false);
            return result.Id;
        }

        /// <summary>
        /// Creates the folder as a child of parentFolderId. It sends the same request as
        /// CreateSubFolder.
        /// </summary>
        public async Task<string> CreateCustomFolder(string folderName, string parentFolderId)
        {
            var folder = new MailFolder
            {
                DisplayName = folderName
            };

            var result = await ExecuteWithRetryAsync(
              () => _graphClient.Users[viewModel.TargetMailbox]
                  .MailFolders[parentFolderId]
                  .ChildFolders
                  .PostAsync(folder),
              operation: "CreateCustomFolder",
              token: CancellationToken.None).ConfigureAwait(false);

            return result.Id;
        }
        /// <summary>
        /// Looks for a top-level folder by exact display name and creates one only when none
        /// matches. Single quotes are doubled for the OData filter, so O'Brien becomes 'O''Brien'.
        /// When several folders match, the first returned id is used. The lookup and the create are
        /// two separate calls.
        /// </summary>
        public async Task<string> GetOrCreateO365Folder(string folderName)
        {
            var result = await ExecuteWithRetryAsync(async () =>
                    await _graphClient.Users[viewModel.TargetMailbox]
                    .MailFolders
                    .GetAsync(requestConfig =>
                    {
                        requestConfig.QueryParameters.Filter = $"displayName eq '{folderName?.Replace("'", "''")}'";
                    }),
              operation: "GetMailFoldersByName",
              token: CancellationToken.None).ConfigureAwait(false);

            if (result.Value != null && result.Value.Count > 0)
            {
                return result.Value[0].Id;
            }

            return await CreateCustomFolder(folderName).ConfigureAwait(false);
        }

        /// <summary>
        /// Child-folder version of the lookup. It searches only the direct children of
        /// parentFolderId, logs when a match is found, and otherwise creates the folder through
        /// CreateSubFolder.
        /// </summary>
        public async Task<string> GetOrCreateO365Folder(string folderName, string parentFolderId)
        {
          var result = await ExecuteWithRetryAsync(()=> _graphClient.Users[viewModel.TargetMailbox]
                .MailFolders[parentFolderId]
                .ChildFolders
                .GetAsync(requestConfig =>
                {
                    requestConfig.QueryParameters.Filter = $"displayName eq '{folderName?.Replace("'", "''")}'";
                }),
              operation: "GetMailFoldersByName",
              token: CancellationToken.None).ConfigureAwait(false);

            if (result.Value != null && result.Value.Count > 0)
            {
                Log($"Folder '{folderName}' already exists with ID: {result.Value[0].Id}");
                return result.Value[0].Id;
            }

            return await CreateSubFolder(folderName, parentFolderId).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a child folder under parentFolderId through the retry wrapper and returns the
        /// new folder's id.
        /// </summary>
        public async Task<string> CreateSubFolder(string folderName, string parentFolderId)
        {
            var folder = new MailFolder
            {
                DisplayName = folderName
            };

            var result = await ExecuteWithRetryAsync(
                async () => await _graphClient.Users[viewModel.TargetMailbox]
                    .MailFolders[parentFolderId]
                    .ChildFolders
                    .PostAsync(folder),
            operation: "CreateSubFolder",
              token: CancellationToken.None).ConfigureAwait(false);
            return result.Id;
        }


        /// <summary>
        /// Confirms that the client can read the given user. An ODataError from Graph (for example
        /// when the user is not found or access is denied) becomes false. Other exceptions,
        /// including ones that survive the retries, reach the caller.
        /// </summary>
        public static async Task<bool> ValidateCredentialsAsync(GraphServiceClient graphClient, string userEmail)
        {
            try
            {
                var user = await ExecuteWithRetryAsync(
                        () => graphClient.Users[userEmail].GetAsync(),
                        operation: "ValidateCredentials",
                        token: CancellationToken.None)
                    .ConfigureAwait(false);
                return user != null;
            }
            catch (ODataError)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether any group has this mail address. Only ids are selected, to keep the
        /// response small. This call does not use the retry wrapper. If the response or its Value
        /// is null, the lifted comparison null &gt; 0 is false, so the method returns false.
        /// </summary>
        public static async Task<bool> IsGroupAddressValid(GraphServiceClient graphClient, string groupEmail)
        {
            var groups = await graphClient.Groups.GetAsync(config =>
            {
                config.QueryParameters.Filter = $"mail eq '{groupEmail?.Replace("'", "''")}'";
                config.QueryParameters.Select = new[] { "id" };
            });

            return groups?.Value?.Count > 0;
        }
        /// <summary>
        /// Performs the same user lookup as ValidateCredentialsAsync, using the value passed in
        /// password as the user key; an ODataError again yields false.
        /// </summary>
        public static async Task<bool> ValidateBulkCredentialsAsync(GraphServiceClient graphClient, string password)//For Bulk Migration
        {
            try
            {
                var user = await ExecuteWithRetryAsync(
                        () => graphClient.Users[password].GetAsync(),
                        operation: "ValidateCredentials",
                        token: CancellationToken.None)
                    .ConfigureAwait(false);
                return user != null;
            }
            catch (ODataError)
            {
                return false;
            }
        }
        /// <summary>
        /// Delegates unchanged to MigarateGraphPSTFile, so both entry points share one folder walk.
        /// </summary>
        public Task MigrateOSTFile(Models.TreeNode node, OlmStorage olm, ExportProgressViewModel vm, IncrementalHelper tracker, CancellationToken token, string parentFolderId = null)
        {
            return MigarateGraphPSTFile(node, olm, vm, tracker, token, parentFolderId);
        }
        /// <summary>
        /// Walks only the direct children of node; recursion into deeper levels happens through
        /// MigrateFolder. Unchecked nodes and system folders are skipped. A folder name containing
        /// "address book" is renamed to contacts before the checks, so it is treated as a contacts
        /// folder. An error in one folder is logged and the loop moves to the next folder;
        /// cancellation is rethrown so the whole walk stops.
        /// </summary>
        public async Task MigarateGraphPSTFile(Models.TreeNode node, OlmStorage olm, ExportProgressViewModel vm, IncrementalHelper tracker, CancellationToken token, string parentFolderId = null)
        {
            string pstFileName = Path.GetFileNameWithoutExtension(_config.PstFilePath);
            foreach (var subNode in node.Nodes)
            {
                try
                {
                    if (!viewModel.IsNodeChecked(subNode))
                        continue;

                    var folder = olm.GetFolder(subNode.EntryIdString);
                    var folderNameLower = folder?.Name.ToLower().Replace("address book", "contacts"); // an .olm keeps its contacts in "Address Book"

                    if (IsSystemFolder(folderNameLower))
                        continue;

                    // Updates the status label on the UI thread, since the view model is bound to
                    // Avalonia controls.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = "Migrating items from: " + subNode.Name;
                    }, DispatcherPriority.Background, token);

                    // SPECIAL folders
                    if (IsSpecialSystemFolder(folderNameLower) && ((folderNameLower.Contains("calendar", StringComparison.OrdinalIgnoreCase) && viewModel.IsCalendar)
                     || (node.FolderType == "Calendar" && viewModel.IsCalendar)
                     || (folderNameLower.Contains("contacts", StringComparison.OrdinalIgnoreCase) && viewModel.IsContact)
                     || (node.FolderType == "Contacts" && viewModel.IsContact)
                     || (folderNameLower.Contains("tasks", StringComparison.OrdinalIgnoreCase) && viewModel.IsTask)
                     || (node.FolderType == "Tasks" && viewModel.IsTask)
                     || (folderNameLower.Contains("notes", StringComparison.OrdinalIgnoreCase) && viewModel.IsNote)
                     || (node.FolderType == "Notes" && viewModel.IsNote)))
                    {
                        // && binds tighter than ||, so a name match alone picks a branch, and the
                        // option flag is checked only for the FolderType alternative. Branches are
                        // tried in the order calendar, contacts, tasks, notes. Contacts go to the
                        // Graph-based MigrateContacts, not to MigrateContactsUsingEws.
                        if (folderNameLower.Contains("calendar", StringComparison.OrdinalIgnoreCase)|| node.FolderType == "Calendar"&&viewModel.IsCalendar)
                            await MigrateCalendarsUsingEws(folder, olm, tracker, token);
                        else if (folderNameLower.Contains("contacts", StringComparison.OrdinalIgnoreCase) || node.FolderType == "Contacts" && viewModel.IsContact)
                            await MigrateContacts(folder, olm, tracker, token, null);
                        else if (folderNameLower.Contains("tasks", StringComparison.OrdinalIgnoreCase) || node.FolderType == "Tasks" && viewModel.IsTask)
                            await MigrateTasksUsingEws(folder, olm, tracker, token);
                        else if (folderNameLower.Contains("notes", StringComparison.OrdinalIgnoreCase) || node.FolderType == "Notes" && viewModel.IsNote)
                            await MigrateNotesUsingEws(folder, olm, tracker, token);
                        // Special folders handled here are never also migrated as mail folders.
                        continue;
                    }

                    // NORMAL folder (mail + subfolders)
                    if (!viewModel.IsMail) continue;

                    // Regular mail folder: it goes to MigrateFolder with the source file name and
                    // the target parent id, which is null at the top level.
                    await MigrateFolder(subNode, folder, pstFileName, olm, token, tracker, parentFolderId);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"[ERROR] Error migrating folder '{subNode.Name}': {ex.Message}");

                }
            }
        }
        /// <summary>
        /// Copies appointments into the target mailbox through EWS. A token is obtained from
        /// EWSOfficeHelper, and the service impersonates the target mailbox by SMTP address so
        /// items are created there. Messages are read and sent in batches of 20 on a worker thread
        /// via Task.Run, which keeps the UI thread free. The counters are captured by that single
        /// worker lambda, so only one thread updates them.
        /// </summary>
        public async Task MigrateCalendarsUsingEws(OlmFolder calendarFolder, OlmStorage olm,IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0;
            int failed = 0;
            int processedCount = 0;
            int alreadyMigrated = 0;
            try
            {
                var ewsHelper = new EWSOfficeHelper(
                     viewModel.ClientId,
                     viewModel.TenantId,
                     viewModel.ClientSecret,
                     _config, viewModel);

                var ewsToken = await ewsHelper.GetTokenAsync();
                var ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = MicrosoftEndpoints.Ews("https://outlook.office365.com/EWS/Exchange.asmx")
                };
                ewsService.Credentials = new OAuthCredentials(ewsToken);
                ewsService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // In demo mode the progress maximum is capped at 20; for example, a 57-item
                    // folder shows 20 in demo mode and 57 otherwise.
                    viewModel.ProgressMaximum = App.IsDemo && calendarFolder.MessageCount > 20 ? 20 : calendarFolder.MessageCount;
                }, DispatcherPriority.Background);

                // Get all calendar items with MAPI details
                var calendarList = new List<(MapiMessage Mapi, string EntryId)>();

                await Task.Run(() =>
                {
                    foreach (var msgInfo in calendarFolder.EnumerateMessages())
                    {
                        if (App.IsDemo && calendarList.Count >= 20) break;
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            var entryId = msgInfo.EntryId;

                            // With incremental mode on, items the tracker has already recorded are
                            // counted, marked "K" and not extracted again.
                            if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            {
                                Log("Skipping already migrated calendar: " + entryId);
                                alreadyMigrated++;
                                tracker.MarkAsProcessed(entryId, "K");
                                continue;
                            }
                            var mapi = olm.ExtractMapiMessage(msgInfo.EntryId);
                            // This is an exact, case-sensitive comparison: any other message
                            // class, including suffixed subclasses, is skipped without being
                            // counted.
                            if (mapi.MessageClass != "IPM.Appointment")
                                continue;

                            calendarList.Add((mapi, entryId));

                            if (calendarList.Count >= 20)
                            {
                                // The batch is sent synchronously on the worker thread. Clearing
                                // the list afterwards keeps each batch at no more than 20 items.
                                var (batchSuccess, batchFailed) = CreateCalendarItemsInBatchUsingEws(calendarList, tracker, ewsService, token);
                                success += batchSuccess;
                                failed += batchFailed;
                                Log($"Calendar Migrated Batch ({calendarList.Count} events) -> Success: {batchSuccess}, Failed: {batchFailed}");
                                calendarList.Clear();
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            failed++;
                            Log($"Calendar extract error: {ex.Message}");
                        }
                    }

                    // Process remaining calendars
                    if (calendarList.Any())
                    {
                        var (batchSuccess, batchFailed) = CreateCalendarItemsInBatchUsingEws(calendarList, tracker, ewsService, token);
                        success += batchSuccess;
                        failed += batchFailed;
                        Log($"Calendar Migrated Batch ({calendarList.Count} events) -> Success: {batchSuccess}, Failed: {batchFailed}");
                    }
                    Log($"Calendar migration completed: {success} migrated, {failed} failed, {processedCount} total, {alreadyMigrated} already migrated");
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log("Error migrating calendar folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same EWS pattern as the calendar routine, but for IPM.Contact items in
        /// batches of 200, with a demo cap of 200. The null-conditional check means a null
        /// extraction result is skipped instead of throwing. Only the messages, without entry ids
        /// or the tracker, are passed to the batch call.
        /// </summary>
        public async Task MigrateContactsUsingEws(OlmFolder contactsFolder, OlmStorage olm, IncrementalHelper tracker,CancellationToken token)
        {
            int success = 0;
            int failed = 0;
            int processedCount = 0;
            try
            {
                var ewsHelper = new EWSOfficeHelper(
                     viewModel.ClientId,
                     viewModel.TenantId,
                     viewModel.ClientSecret,
                     _config, viewModel );

                var ewsToken = await ewsHelper.GetTokenAsync();
                var ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = MicrosoftEndpoints.Ews("https://outlook.office365.com/EWS/Exchange.asmx")
                };
                ewsService.Credentials = new OAuthCredentials(ewsToken);
                ewsService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox);

                await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        viewModel.ProgressMaximum = App.IsDemo && contactsFolder.MessageCount > 200 ? 200 : contactsFolder.MessageCount;
                    }, DispatcherPriority.Background);

                // Get all contact items with MAPI details
                var contactList = new List<MapiMessage>();

                await Task.Run(() =>
                {
                    foreach (var msgInfo in contactsFolder.EnumerateMessages())
                    {
                        if (App.IsDemo && contactList.Count >= 200) break;
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            // Already-migrated contacts are marked "K" and skipped, but unlike the
                            // other routines they are not counted.
                            if (viewModel.IsIncrementalChecked && tracker.HasMigrated(msgInfo.EntryId))
                            {
                                Log("Skipping already migrated folder: " + msgInfo.EntryId);
                                tracker.MarkAsProcessed(msgInfo.EntryId, "K");
                                continue;
                            }

                            var mapi = olm.ExtractMapiMessage(msgInfo.EntryId);
                            if (mapi?.MessageClass != "IPM.Contact")
                                continue;

                            contactList.Add(mapi);

                            // A batch is flushed at 200 items and the list is cleared; the
                            // remainder is sent after enumeration.
                            if (contactList.Count >= 200)
                            {
                                var (batchSuccess, batchFailed) = CreateContactItemsInBatchUsingEws(contactList, ewsService, token);
                                success += batchSuccess;
                                failed += batchFailed;
                                Log($"Contacts Migrated Batch ({contactList.Count} items) -> Success: {batchSuccess}, Failed: {batchFailed}");
                                contactList.Clear();
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            failed++;
                            Log($"Contact extract error: {ex.Message}");
                        }
                    }

                    // Process remaining contact items
                    if (contactList.Any())
                    {
                        var (batchSuccess, batchFailed) = CreateContactItemsInBatchUsingEws(contactList, ewsService, token);
                        success += batchSuccess;
                        failed += batchFailed;
                        Log($"Contacts Migrated Batch ({contactList.Count} items) -> Success: {batchSuccess}, Failed: {batchFailed}");
                    }
                    Log($"Contacts migration completed: {success} migrated, {failed} failed, {processedCount} total");
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log("Error migrating contacts folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same EWS pattern for IPM.Task items: batches of 20, a demo progress cap of
        /// 20, and entry ids passed with each message so the batch call can update the tracker.
        /// </summary>
        public async Task MigrateTasksUsingEws(OlmFolder tasksFolder, OlmStorage olm, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0;
            int failed = 0;
            int processedCount = 0;
            int alreadyMigrated = 0;
            try
            {
                var ewsHelper = new EWSOfficeHelper(
                   viewModel.ClientId,
                   viewModel.TenantId,
                   viewModel.ClientSecret,
                   _config, viewModel);

                var ewsToken = await ewsHelper.GetTokenAsync();
                var ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = MicrosoftEndpoints.Ews("https://outlook.office365.com/EWS/Exchange.asmx")
                };
                ewsService.Credentials = new OAuthCredentials(ewsToken);
                ewsService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = App.IsDemo && tasksFolder.MessageCount > 20 ? 20 : tasksFolder.MessageCount;
                }, DispatcherPriority.Background);

                // Get all task items with MAPI details
                var taskList = new List<(MapiMessage Mapi, string EntryId)>();

                await Task.Run(() =>
                {
                    foreach (var msgInfo in tasksFolder.EnumerateMessages())
                    {
                        if (App.IsDemo && taskList.Count >= 20) break;
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            var entryId = msgInfo.EntryId;

                            if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            {
                                Log("Skipping already migrated task: " + entryId);
                                alreadyMigrated++;
                                tracker.MarkAsProcessed(entryId, "K");
                                continue;
                            }
                            var mapi = olm.ExtractMapiMessage(msgInfo.EntryId);
                            if (mapi.MessageClass != "IPM.Task")
                                continue;

                            taskList.Add((mapi, entryId));

                            // Full batches of 20 tasks are sent as soon as they fill, and the list
                            // is then reused.
                            if (taskList.Count >= 20)
                            {
                                var (batchSuccess, batchFailed) = CreateTaskItemsInBatchUsingEws(taskList, tracker, ewsService,  token);
                                success += batchSuccess;
                                failed += batchFailed;
                                Log($"Tasks Migrated Batch ({taskList.Count} tasks) -> Success: {batchSuccess}, Failed: {batchFailed}");
                                taskList.Clear();
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            failed++;
                            Log($"Task extract error: {ex.Message}");
                        }
                    }

                    // Process remaining tasks
                    if (taskList.Any())
                    {
                        var (batchSuccess, batchFailed) = CreateTaskItemsInBatchUsingEws(taskList, tracker, ewsService, token);
                        success += batchSuccess;
                        failed += batchFailed;
                        Log($"Tasks Migrated Batch ({taskList.Count} tasks) -> Success: {batchSuccess}, Failed: {batchFailed}");
                    }
                    Log($"Tasks migration completed: {success} migrated, {failed} failed, {processedCount} total, {alreadyMigrated} already migrated");
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log("Error migrating tasks folder: " + ex.Message);
            }
        }
        /// <summary>
        /// Follows the same EWS pattern for IPM.StickyNote items, with batches of 200 and a demo
        /// progress cap of 200.
        /// </summary>
        public async Task MigrateNotesUsingEws(OlmFolder notesFolder, OlmStorage olm, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0;
            int failed = 0;
            int processedCount = 0;
            int alreadyMigrated = 0;
            try
            {
                var ewsHelper = new EWSOfficeHelper(
                     viewModel.ClientId,
                     viewModel.TenantId,
                     viewModel.ClientSecret,
                     _config, viewModel);

                var ewsToken = await ewsHelper.GetTokenAsync();
                var ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = MicrosoftEndpoints.Ews("https://outlook.office365.com/EWS/Exchange.asmx")
                };
                ewsService.Credentials = new OAuthCredentials(ewsToken);
                ewsService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = App.IsDemo && notesFolder.MessageCount > 200 ? 200 : notesFolder.MessageCount;
                }, DispatcherPriority.Background);

                // Get all note items with MAPI details
                var noteList = new List<(MapiMessage Mapi, string EntryId)>();

                await Task.Run(() =>
                {
                    foreach (var msgInfo in notesFolder.EnumerateMessages())
                    {
                        if (App.IsDemo && noteList.Count >= 200) break;
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            var entryId = msgInfo.EntryId;

                            if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            {
                                Log("Skipping already migrated folder: " + entryId);
                                alreadyMigrated++;
                                tracker.MarkAsProcessed(entryId, "K");
                                continue;
                            }
                            var mapi = olm.ExtractMapiMessage(msgInfo.EntryId);
                            if (mapi.MessageClass != "IPM.StickyNote")
                                continue;

                            noteList.Add((mapi, entryId));

                            // A 450-note folder is sent as batches of 200, 200 and finally 50
                            // after the loop.
                            if (noteList.Count >= 200)
                            {
                                var (batchSuccess, batchFailed) = CreateNoteItemsInBatchUsingEws(noteList, tracker, ewsService, token);
                                success += batchSuccess;
                                failed += batchFailed;
                                Log($"Notes Migrated Batch ({noteList.Count} Notes) -> Success: {batchSuccess}, Failed: {batchFailed}");
                                noteList.Clear();
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            failed++;
                            Log($"Note extract error: {ex.Message}");
                        }
                    }

                    // Process remaining notes
                    if (noteList.Any())
                    {
                        var (batchSuccess, batchFailed) = CreateNoteItemsInBatchUsingEws(noteList, tracker, ewsService, token);
                        success += batchSuccess;
                        failed += batchFailed;
                        Log($"Notes Migrated Batch ({noteList.Count} Notes) -> Success: {batchSuccess}, Failed: {batchFailed}");
                    }
                    Log($"Notes migration completed: {success} migrated, {failed} failed, {processedCount} total, {alreadyMigrated} already migrated");
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log("Error migrating notes folder: " + ex.Message);
            }
        }
        /// <summary>
        /// Copies contacts through Graph in batches of GraphBatchMaxRequests (20), matching the
        /// Graph JSON batch limit. Unlike the EWS routines, enumeration runs on the caller's
        /// context and each batch is awaited. A special system folder whose name lacks "contacts"
        /// is rejected before any work is done.
        /// </summary>
        public async Task MigrateContacts(OlmFolder OlmFolder, OlmStorage olm, IncrementalHelper tracker, CancellationToken token, string parentFolderId = null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.CurrentFolderName = " Processing contacts folder: " + OlmFolder.Name;
            }, DispatcherPriority.Background, token);

            var folderName = OlmFolder.Name.ToLowerInvariant();

            if (IsSpecialSystemFolder(folderName) && !folderName.Contains("contacts", StringComparison.OrdinalIgnoreCase))
            {
                Log("Skipping non-contact special system folder in MigrateContacts: " + OlmFolder.Name);
                return;
            }

            try
            {
                token.ThrowIfCancellationRequested();

                // Each entry keeps the message, its source entry id and the folder name for the
                // batch call.
                var validContacts = new List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId, string folderName)>();
                int success = 0;
                int failed = 0;
                int alreadyMigrated = 0;
                int skipped = 0;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // In demo mode, a folder with 20 or more items shows a maximum of 20.
                    viewModel.ProgressMaximum = App.IsDemo && OlmFolder.MessageCount >= GraphBatchMaxRequests ? GraphBatchMaxRequests : OlmFolder.MessageCount;
                }, DispatcherPriority.Background, token);

                foreach (var msgInfo in OlmFolder.EnumerateMessages())
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        var entryId = msgInfo.EntryId;

                        // Already-migrated contacts are counted, marked "K" and skipped before
                        // extraction.
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            alreadyMigrated++;
                            tracker.MarkAsProcessed(entryId, "K");
                            continue;
                        }

                        var mapi = olm.ExtractMapiMessage(msgInfo.EntryId);
                        // Non-contact items are counted as skipped rather than failed.
                        if (mapi.MessageClass != "IPM.Contact")
                        {
                            skipped++;
                            continue;
                        }

                        // success only grows after a batch completes, so in demo mode the loop
                        // stops at the first contact that follows a full batch; for example, 20
                        // contacts are collected, the batch reports 20 ok, and the 21st contact
                        // causes the break.
                        if (App.IsDemo )
                        {
                            if (success >= GraphBatchMaxRequests || alreadyMigrated >= GraphBatchMaxRequests)
                            {
                                break;
                            }
                        }

                        validContacts.Add((mapi, entryId, OlmFolder.Name));

                        // MigrateContactsBatch receives the tracker, so it is responsible for
                        // recording what it migrated.
                        if (validContacts.Count >= GraphBatchMaxRequests)
                        {
                            var (ok, bad) = await MigrateContactsBatch(validContacts, tracker, token);

                            success += ok;
                            failed += bad;
                            validContacts.Clear();
                            // Drops the sent messages and shrinks the backing array before a fresh
                            // list is started, so extracted messages from earlier batches are not
                            // kept alive.
                            validContacts.TrimExcess();
                            validContacts = null;
                            validContacts = new List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId, string folderName)>();
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        failed++;
                        Log("Failed to extract contact: " + ex.Message);
                    }
                }

                // Last batch (remaining contacts)
                if (validContacts != null && validContacts.Any())
                {
                    // Shows the folder and the first remaining contact's subject; this dispatch is
                    // not tied to the token.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = OlmFolder.Name + "/" + validContacts[0].mapi.Subject;
                    });
                    var (ok, bad) = await MigrateContactsBatch(validContacts, tracker, token);
                    success += ok;
                    failed += bad;
                    validContacts.Clear();
                    validContacts.TrimExcess();
                    validContacts = null;
                }

                Log($"Contacts folder '{OlmFolder.Name}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");

            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }
    }
}
