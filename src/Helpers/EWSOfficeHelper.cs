/*
 * Migrates folders read through Aspose's OlmStorage into an Exchange mailbox over EWS, using
 * app-only OAuth tokens. Each migration call first points the ExchangeService at a mailbox through
 * ConfigureExchangeService, which sets impersonation and anchor headers. It then applies a fresh
 * bearer token through EnsureValidOAuthAsync, and repeats that before every batch upload.
 * MigratePstFile walks the checked tree nodes, creates or reuses a matching target folder with
 * CreateSubFolder, and hands each one to MigrateFolderAsync. That method filters messages by date
 * and class, passes them to EwsUploader in groups of 20, and recurses into checked subfolders.
 * MigrateFailedMessages replays the entries the tracker recorded as failed, grouped by their
 * stored target folder id.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Avalonia.Threading;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;


namespace RalmeRex.Helpers
{
    /// <summary>
    /// Owns one token manager for its lifetime and disposes it; the migration methods pass this
    /// instance on to EwsUploader as its helper argument.
    /// </summary>
    public class EWSOfficeHelper : IDisposable
    {
        /// <summary>
        /// Created once in the constructor from the client credentials; every token this class
        /// applies to a service comes from it.
        /// </summary>
        private EWSTokenManager _tokenManager;  
        /// <summary>
        /// The .default scope asks the identity platform for the Exchange Online permissions
        /// already granted to the application, which is the form a client-credentials flow
        /// requires.
        /// </summary>
        private static readonly string[] _scopes = new[]
        {
           "https://outlook.office365.com/.default"
        };

        /// <summary>
        /// Supplies the mailbox type and the user and target addresses that
        /// RefreshOAuthCredentialsAsync and CreateSubFolder use to choose the impersonated mailbox,
        /// plus the log path used when the token manager is missing.
        /// </summary>
        private  ExportProgressViewModel _viewModel;


        /// <summary>
        /// The initializer is replaced by whatever config the constructor receives, so after
        /// construction this holds the caller's instance as given.
        /// </summary>
        public MigrationConfig _config { get; set; } = new MigrationConfig();  

        /// <summary>
        /// Appends one timestamped line under a NordeLix subfolder of the history's log path. Any
        /// failure, including a null history or log path reaching Path.Combine, is swallowed, so no
        /// line is written rather than the caller failing.
        /// </summary>
        public void Log(string message, HistoryInfo history)
        {
            try
            {
                string logDir = Path.Combine(history?.LogFilePath, "NordeLix");

                if (string.IsNullOrWhiteSpace(logDir))
                {
                    // No valid path; silently skip logging
                    return;
                }
                Directory.CreateDirectory(logDir);
                // The name is built from hour, minute and second without padding, so all lines
                // written within the same second share one file; for example 3:05:07 PM gives "357
                // PM".
                string timestamp = DateTime.Now.ToString("hms tt");
                string logPath = Path.Combine(logDir, "logs (" + timestamp + " ).log");
                // The lock object is per instance, so it serializes appends from concurrent calls
                // on one helper but not across separate helpers.
                lock (_logSync)
                {
                    File.AppendAllText(logPath, $"{DateTime.Now}:: {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging must never break the migration
            }
        }
        private readonly object _logSync = new object();

        /// <summary>
        /// Builds the token manager from the app registration's client id, tenant and secret, and
        /// stores the config and view model exactly as passed.
        /// </summary>
        public EWSOfficeHelper(string clientId, string tenantId, string clientSecret, MigrationConfig config, ExportProgressViewModel viewModel)
        {
            _config = config;

            _tokenManager = new EWSTokenManager(
                clientId: clientId,
                tenantId: tenantId,
                clientSecret: clientSecret,
                scopes: _scopes
            );
            _viewModel = viewModel;
        }


        /// <summary>
        /// Returns whatever the token manager reports as currently valid. The null branch writes to
        /// the view model's log file before throwing, so it relies on _viewModel being set.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            if (_tokenManager == null)
            {
                using (StreamWriter sw = new StreamWriter(_viewModel.LogFilePath, append: true))
                {
                    sw.WriteLine($"{DateTime.Now} [TokenManager is not initialized. Please call InitializeAuth first.]");
                }
                throw new InvalidOperationException("TokenManager is not initialized.");
            }

            return await _tokenManager.GetValidTokenAsync();
        }

        /// <summary>
        /// Resolves the address against the directory only, without fetching contact details; any
        /// result counts as valid, including an ambiguous match with several candidates. A
        /// ServiceResponseException is printed to the console and reported as false, while other
        /// exceptions reach the caller.
        /// </summary>
        public bool IsValidEmailAddress( ExchangeService service, string email)
        {
               

            try
            {
                var nameResolution = service.ResolveName(email, null, ResolveNameSearchLocation.DirectoryOnly, false);
                return nameResolution != null && nameResolution.Count > 0;
            }
            catch (ServiceResponseException ex)
            {
                Console.WriteLine("EWS ResolveName failed: " + ex.Message);
            }


            return false;
        }

        // Ensures EWS Exchange service can impersonate the specified user.
        public void ConfigureExchangeService(ExchangeService service, string userEmail)
        {
            // Each call assigns a new client request id. Headers are added the first time and
            // overwritten on later calls, because HttpHeaders is a dictionary whose Add throws on
            // an existing key.
            try
            {
                service.KeepAlive = true;
                service.PreAuthenticate = true;
                service.ReturnClientRequestId = true;
                service.ClientRequestId = Guid.NewGuid().ToString();
                service.UseDefaultCredentials = false;

                // X-AnchorMailbox is set even when userEmail is empty or null, whereas
                // impersonation below is applied only for a non-blank address.
                if (!service.HttpHeaders.ContainsKey("X-AnchorMailbox"))
                {
                    service.HttpHeaders.Add("X-AnchorMailbox", userEmail);
                }
                else
                {
                    service.HttpHeaders["X-AnchorMailbox"] = userEmail;
                }

                if (!service.HttpHeaders.ContainsKey("X-PreferServerAffinity"))
                {
                    service.HttpHeaders.Add("X-PreferServerAffinity", "true");
                }
                else
                {
                    service.HttpHeaders["X-PreferServerAffinity"] = "true";
                }

                // Critical for shared mailbox impersonation
                if (!string.IsNullOrWhiteSpace(userEmail))
                {
                    // A blank address leaves any earlier ImpersonatedUserId in place rather than
                    // clearing it, so the service keeps acting as the last mailbox configured.
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userEmail);
                }
            }
            catch (Exception)
            {
                // Swallow: upstream logging handles context
            }
        }


        // Ensures a valid OAuth token is applied right before making EWS calls.
        private async Task EnsureValidOAuthAsync(ExchangeService service)
        {
            // Credentials are replaced on every call, so a token the manager has renewed takes
            // effect on the next request made with this service.
            string token = await GetTokenAsync();
            service.Credentials = new OAuthCredentials(token);
        }

        /// <summary>
        /// Forces a refresh of OAuth credentials for an EWS service.
        /// Use this when token becomes invalid or expires during migration.
        /// </summary>
        /// <param name="service">The EWS service to update</param>
        /// <param name="force">Force refresh even if current token appears valid</param>
       public async Task RefreshOAuthCredentialsAsync(ExchangeService service, bool force = false)
        {
            if (_tokenManager == null)
            {
                throw new InvalidOperationException("TokenManager is not initialized.");
            }

            string newToken;

            if (force)
            {
                // Force immediate token refresh
                newToken = await _tokenManager.ForceRefreshAsync();
            }
            else
            {
                // Normal refresh (respects token cache)
                newToken = await _tokenManager.GetValidTokenAsync();
            }

            service.Credentials = new OAuthCredentials(newToken);

            // Also update impersonation to maintain proper context
            if (_viewModel != null)
            {
                // Group migrations act as the signed-in user and reach the group mailbox by
                // address, while other migrations impersonate the target mailbox itself;
                // CreateSubFolder and MigratePstFile make the same choice.
                var userEmail = _viewModel.SelectedMailboxOption == Enums.MailboxType.Group
                    ? _viewModel.UserEmail
                    : _viewModel.TargetMailbox;

                ConfigureExchangeService(service, userEmail);
            }
        }
        /// <summary>
        /// Retrieves the top folder of the In-Place Archive mailbox for the target mailbox using EWS.
        /// </summary>
        /// <param name="service">The EWS service used for the call.</param>
        /// <param name="viewModel">Provides the primary mailbox address (owner of the archive).</param>
        /// <returns>The FolderId of the top folder within the user's archive mailbox.</returns>
        public async Task<FolderId> GetInPlaceArchiveRootFolderId(ExchangeService service, ExportProgressViewModel viewModel)
        {
            // Impersonates the target mailbox first, so the well-known archive root bound below
            // belongs to that mailbox.
            ConfigureExchangeService(service, viewModel.TargetMailbox);
            // Ensure the OAuth token is valid
            await EnsureValidOAuthAsync(service);

            // Folder.Bind is a blocking EWS call, so it runs on the thread pool; any exception
            // from the bind surfaces at this await and reaches the caller.
            var result = await Task.Run(() =>
            {

                var root = Folder.Bind(service, WellKnownFolderName.ArchiveMsgFolderRoot);
                return root;
              
            });

          

            return result.Id;
        }

        /// <summary>
        /// Impersonates the user address but binds the message root of the target mailbox by
        /// passing that address in the FolderId, so the user must have access to the target
        /// mailbox.
        /// </summary>
        public async Task<FolderId> GetInGroupMailboxRootFolderId(ExchangeService service, ExportProgressViewModel viewModel)
        {          
            ConfigureExchangeService(service, viewModel.UserEmail);

            await EnsureValidOAuthAsync(service);

            FolderId groupRootId = new FolderId(WellKnownFolderName.MsgFolderRoot, viewModel.TargetMailbox); 
            // Only the id, display name and parent id are requested, which keeps the bind small;
            // only the id is returned.
            PropertySet props = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName, FolderSchema.ParentFolderId);

            var result = await Task.Run(() =>
            {

                var root = Folder.Bind(service, groupRootId, props);
                return root;

            });



            return result.Id;
        }

        /// <summary>
        /// Returns the id of a child folder of parentFolderId, reusing an existing folder whose
        /// display name matches case-insensitively, so repeated runs into the same parent do not
        /// create duplicates.
        /// </summary>
        public async Task<FolderId> CreateSubFolder(ExchangeService service, FolderId parentFolderId, string folderName, string folderClass = null)
        {
            await EnsureValidOAuthAsync(service);

            // Configure impersonation for folder creation
            string userEmail = _viewModel?.SelectedMailboxOption == Enums.MailboxType.Group
                ? _viewModel?.UserEmail
                : _viewModel?.TargetMailbox;
            // With no view model the address is empty, which sets an empty anchor header and
            // leaves any earlier impersonation unchanged.
            ConfigureExchangeService(service, userEmail ?? string.Empty);

            // Normalize display name
            string displayName = folderName.Equals("calendar", StringComparison.OrdinalIgnoreCase)
                ? "Migrated Calendar"
                : folderName;

            try
            {
                // Check if folder already exists
                FolderView folderView = new FolderView(100) { Traversal = FolderTraversal.Shallow };
                
                // Retry logic for transient throttling/channel-closed.
                FindFoldersResults results = null;
                // Inner search for existing folder
                int attempt = 0;
                // Only error code 363 is retried, at most three times with a growing delay; a
                // fourth such failure, or any other error, leaves the method at once.
                while (true)
                {
                    try
                    {
                        results = service.FindFolders(parentFolderId, folderView);
                        break;
                    }
                    catch (ServiceResponseException ex) when ((int)ex.ErrorCode == 363)
                    {
                        attempt++;
                        if (attempt > 3) throw;
                        await Task.Delay(1000 * attempt); // 1s,2s,3s
                    }
                }
                // Only the first page of up to 100 subfolders is compared, so a matching folder
                // beyond that page would not be found and a new one would be created.
                foreach (Folder folder in results)
                {
                    if (folder.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                        return folder.Id;
                }

                // Create new folder
                Folder newFolder = new Folder(service)
                {
                    DisplayName = displayName,
                    FolderClass = string.IsNullOrWhiteSpace(folderClass) ? "IPF.Note" : folderClass
                };

                // Save creates the folder on the server and fills in newFolder.Id, which is why
                // the id is read only after it completes; a blank folderClass makes it a mail
                // folder.
                await Task.Run(() =>
                {
                    newFolder.Save(parentFolderId);
                });

                return newFolder.Id;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
          
        }

        /// <summary>
        /// Both entry points take an OlmStorage, so the call is forwarded with every argument
        /// unchanged.
        /// </summary>
        public Task MigrateOlmFile(TreeNode node, OlmStorage olm, ExchangeService service, EWSOfficeHelper ewshelper, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token, FolderId rootFolderId)
        {
            // Reuse the shared migration logic.
            return MigratePstFile(node, olm, service, ewshelper, viewModel, tracker, token, rootFolderId);
        }
        /// <summary>
        /// Handles only the checked direct children of node, creating each under rootFolderId;
        /// deeper levels come from MigrateFolderAsync's recursion. A null node does nothing.
        /// </summary>
        public async Task MigratePstFile(TreeNode node, OlmStorage pst, ExchangeService service, EWSOfficeHelper ewshelper, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token, FolderId rootFolderId)
        {
            try
            {
             
                // Configure impersonation for migration - use target mailbox for consistency
                string userEmail = viewModel.SelectedMailboxOption == Enums.MailboxType.Group 
                    ? viewModel.UserEmail 
                    : viewModel.TargetMailbox;
                ConfigureExchangeService(service, userEmail);
                
                // Set initial OAuth token
                await EnsureValidOAuthAsync(service);
                // The whole walk runs on the thread pool, and the awaits inside it keep folders
                // strictly sequential, each finishing before the next begins.
                await Task.Run(async () =>
                {
                    if (node != null)
                    {
                        foreach (var child in node.Nodes)
                        {
                            // Cancellation is checked between top-level folders, so a cancel takes
                            // effect before the next folder is created.
                            if (token.IsCancellationRequested)
                                token.ThrowIfCancellationRequested();

                            if (viewModel.IsNodeChecked(child))
                            {
                                // A child whose entry id does not resolve to a folder in the store
                                // is skipped without a log entry.
                                var folder = OlmStorageExtension.GetFolder(pst, child.EntryIdString);
                                if (folder != null)
                                { 
                                    // Create only the folder the user checked (no special-folder suppression)
                                    var targetFolderId = await CreateSubFolder(service, rootFolderId, folder.Name, child.FolderType);

                                    // Now migrate all *checked* messages in that folder
                                    await MigrateFolderAsync(child, folder, pst, service, this, targetFolderId, viewModel, tracker, token);
                                }

                            }
                        }
                    }
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception )
            {
                // Any non-cancellation failure writes a generic line to the view model's log and
                // is rethrown inside the using block, so the writer is closed as the exception
                // leaves.
                using (StreamWriter sw = new StreamWriter(viewModel.LogFilePath, append: true))
                {
                    sw.WriteLine($"{DateTime.Now} [Error in generating tracker': unexpected error]");
                    throw;
                }
            }
        }


        /// <summary>
        /// Processes one folder and then its checked descendants depth-first. The counters are
        /// local to this call, so each summary line covers only this folder's own messages, not
        /// those of its subfolders.
        /// </summary>
        private async Task MigrateFolderAsync( TreeNode node,OlmFolder folder, OlmStorage olm, ExchangeService service, EWSOfficeHelper ewsHelper, FolderId targetFolderId, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0, skipped = 0, alreadyMigrated = 0;

            try
            {
                token.ThrowIfCancellationRequested();

                // Stop at folder level if unchecked
                bool shouldProcessCurrentFolder = viewModel.IsNodeChecked(node) && node.IsChecked;

                // An unchecked folder uploads nothing itself, but the loop at the end still
                // descends into its checked children, each created under this folder's
                // targetFolderId.
                await Task.Run(async () =>
                {
                    if (shouldProcessCurrentFolder)
                    {
                        // Header
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // UI properties are set through the dispatcher because this code runs
                            // on a pool thread; in demo mode the progress maximum is capped at 20
                            // to match the upload cap.
                            viewModel.CurrentFolderName = "Migrating " + folder.Name;
                            viewModel.ProgressValue = 0;
                            viewModel.ProgressMaximum = App.IsDemo && folder.MessageCount >= 20 ? 20 : folder.MessageCount;
                        }, Avalonia.Threading.DispatcherPriority.Background);

                        // Holds extracted messages paired with their source entry ids until 20 are
                        // ready; the ids travel with the messages to EwsUploader along with the
                        // tracker.
                        List<(MapiMessage mapiMessage, string entryId)> buffer = new();

                        foreach (var info in folder.EnumerateMessages())
                        {
                            try
                            {
                                token.ThrowIfCancellationRequested();

                                string entryId = info.EntryId;
                                // Extraction happens before either filter, so a message rejected
                                // by date or class is still read in full from the store.
                                MapiMessage message = olm.ExtractMapiMessage(info);

                                // Date filter
                                if (viewModel.IsDateFilterChecked)
                                {
                                    var deliveryTime = message.DeliveryTime;
                                    // The range is inclusive at both ends: a message delivered
                                    // exactly at StartDate or EndDate is kept.
                                    if (deliveryTime < viewModel.StartDate || deliveryTime > viewModel.EndDate)
                                    {
                                        skipped++;
                                        continue;
                                    }
                                }

                                // Type filter
                                var mc = message.MessageClass;
                                // Classes must match exactly, so a subclass such as IPM.Note.SMIME
                                // is neither uploaded nor counted; only the date filter increments
                                // skipped.
                                if ((mc == "IPM.Note" && viewModel.IsMail) ||
                                    (mc == "IPM.Contact" && viewModel.IsContact) ||
                                    (mc == "IPM.Appointment" && viewModel.IsCalendar) ||
                                    (mc == "IPM.Task" && viewModel.IsTask) ||
                                    (mc == "IPM.StickyNote" && viewModel.IsNote))
                                {
                                    // In demo mode the loop breaks once 20 messages are buffered,
                                    // before the batch flush runs, so the final flush sends that
                                    // single batch and a demo run uploads at most 20 messages per
                                    // folder.
                                    buffer.Add((message, entryId));
                                }

                                // Demo limit
                                if ((App.IsDemo) && (buffer.Count >= 20 || alreadyMigrated >= 20))
                                    break;

                                // Flush in batches of 20
                                if (buffer.Count >= 20)
                                {
                                    // The token is reapplied before every batch so that a long
                                    // folder keeps working after the previous token expires.
                                    await EnsureValidOAuthAsync(service);

                                    var (s, f, m) = await EwsUploader.UploadMailAsync(
                                        buffer, targetFolderId, service, ewsHelper, viewModel, folder.Name, tracker, token);

                                    // The tuple is successes, failures and messages reported as
                                    // already migrated. The buffer is cleared only after the
                                    // upload returns. An exception from the upload lands in the
                                    // per-message catch and counts one failure, and the buffered
                                    // messages stay for the next flush.
                                    success += s; failed += f; alreadyMigrated += m;
                                    buffer.Clear();
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A failure on one message is logged and counted, and the loop
                                // continues with the next message.
                                failed++;
                                LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now} Failed to extract message: {ex.Message}");
                            }
                        }

                        // Final flush for this folder
                        if (buffer.Count > 0)
                        {
                            // Whatever remains, from 1 to 19 messages or the demo's 20, goes up in
                            // one last batch for this folder.
                            await EnsureValidOAuthAsync(service);

                            var (s, f, m) = await EwsUploader.UploadMailAsync(
                                buffer, targetFolderId, service, ewsHelper, viewModel, folder.Name, tracker, token);

                            success += s; failed += f; alreadyMigrated += m;
                        }

                        // Summary log
                        LoggingHelper.Log(viewModel.LogFilePath,
                            $"{DateTime.Now} Folder '{folder.Name}' completed: success: {success}, failed: {failed}, skipped: {skipped}, alreadyMigrated: {alreadyMigrated}");
                    }

                    // Recurse into checked children
                    foreach (var childNode in node.Nodes)
                    {
                        // An unchecked child is skipped together with all its descendants, since
                        // recursion only starts from checked nodes.
                        if (!viewModel.IsNodeChecked(childNode)) continue;

                        var childFolder = OlmStorageExtension.GetFolder(olm, childNode.EntryIdString);
                        if (childFolder == null) continue;

                        // Each checked child is created or reused under this folder's target, so
                        // the source hierarchy is reproduced level by level.
                        var grandChildTarget = await CreateSubFolder(service, targetFolderId, childFolder.Name, childNode.FolderType);
                        await MigrateFolderAsync(childNode, childFolder, olm, service, ewsHelper, grandChildTarget, viewModel, tracker, token);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }

        }


        /// <summary>
        /// Retries the messages the tracker recorded as failed, uploading each to the target folder
        /// id stored with its entry. IsFailedProcessing is reset only on normal completion or when
        /// there is nothing to retry; a cancellation or an escaping error leaves it true.
        /// </summary>
        public async Task MigrateFailedMessages(OlmStorage olm, ExchangeService service ,HistoryInfo history, IncrementalHelper tracker, EWSOfficeHelper ewsHelper, CancellationToken token)
        {
            history.IsFailedProcessing = true;
           
            history.RetryFailedCount = 0;

            // ToList materializes the entries once up front, so changes the uploads make to the
            // tracker do not affect this loop.
            var failedEntries = tracker.EnumerateFailedEntries().ToList();
            if (failedEntries.Count == 0)
            {
                // Provide clear feedback when user clicks "Retry Failed" with no failed messages

                Log("No failed messages found for retry.", history);

                history.IsFailedProcessing = false;
                return;

                  }

            int success = 0, failed = 0, skipped = 0, alreadyMigrated = 0;
            string folderName = "";
            try
            {
                token.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    var validMessages = new List<(MapiMessage mapiMessage, string entryId)>();


                    // Holds the folder id of the current batch. It starts empty, and because the
                    // batch is also empty, the first entry never triggers a flush.
                    string targetFolderId ="";
                    {
                        foreach (var (entryId, folderInfo) in failedEntries)
                        {
                            try
                            {
                                token.ThrowIfCancellationRequested();

                                // folderInfo is split on colons and its second part is taken as
                                // the target folder id; an entry without a colon is logged and
                                // skipped without counting as a failure.
                                var parts = folderInfo.Split(':');
                                if (parts.Length < 2)
                                {
                                    Log($"[SKIP] Invalid failed entry format for EntryId={entryId}", history );
                                    continue;
                                }

                                // Consecutive entries with the same folder id share a batch. For
                                // ids A, A, B, reaching B uploads the two A messages to A, and B
                                // then starts a new batch. This check does not run in demo mode.
                                if (!App.IsDemo && validMessages.Count > 0 && parts[1] != targetFolderId)
                                {
                                    await EnsureValidOAuthAsync(service);
                                    var (s0, f0, m0) = await EwsUploader.UploadFailedMailAsync(validMessages, new FolderId(targetFolderId), service, folderName, ewsHelper, history, tracker, token);
                                    success += s0;
                                    failed += f0;
                                    alreadyMigrated += m0;
                                    validMessages.Clear();
                                }

                                targetFolderId = parts[1];

                                var message = olm.ExtractMapiMessage(entryId);
                                // folderName is set to Unknown for every entry, so both the
                                // uploader and the summary line receive that name.
                                folderName = "Unknown"; 
                                validMessages.Add((message, entryId));

                                if(App.IsDemo)
                                {
                                    // In demo mode collection stops at 20 buffered messages, and
                                    // the break hands them to the final flush below.
                                    if(validMessages.Count >= 20 ||alreadyMigrated >= 20 )
                                    {
                                            break;
                                    }

                                }

                                if (validMessages.Count >= 20)
                                {
                                    await EnsureValidOAuthAsync(service);
                                    var (s, f, m) = await EwsUploader.UploadFailedMailAsync(validMessages, new FolderId(targetFolderId), service, folderName, ewsHelper, history, tracker, token);
                                    success += s;
                                    failed += f;
                                    alreadyMigrated += m;
                                    validMessages.Clear();
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Extraction and upload failures are both counted here and the
                                // loop moves on; after a failed upload its messages remain in
                                // validMessages for the next flush.
                                failed++;

                                Log($"{DateTime.Now} Failed to extract message: {ex.Message}", history);
                            }
                        }

                        if (validMessages.Count > 0)
                        {
                            await EnsureValidOAuthAsync(service);
                            var (s, f, m) = await EwsUploader.UploadFailedMailAsync(validMessages, new FolderId(targetFolderId), service, folderName, ewsHelper, history, tracker, token);
                            success += s;
                            failed += f;
                            alreadyMigrated += m;
                        }

                        // One summary line covers every retried folder together; skipped stays
                        // zero because no filter runs during a retry.
                        Log($"{DateTime.Now} Folder '{folderName}' completed: success: {success}, failed: {failed}, skipped: {skipped}, alreadyMigrated: {alreadyMigrated}", history);
                    }


                });

            }
            catch (OperationCanceledException)
            {
                throw;
            }
            history.IsFailedProcessing = false;
            return;
        }
        /// <summary>
        /// Maps a folder name to one of the view model's item-type toggles by substring, checked in
        /// the order calendar, contact, task, note. For example, "Calendar Notes" matches calendar
        /// first and returns IsCalendar, and a name matching none of them falls back to IsMail.
        /// </summary>
        private bool IsSpecialFolderAllowed(string folderName, ExportProgressViewModel viewModel)
        {
            folderName = folderName.ToLowerInvariant();

            if (folderName.Contains("calendar", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsCalendar;
            if (folderName.Contains("contact", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsContact;
            if (folderName.Contains("task", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsTask;
            if (folderName.Contains("note", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsNote;

            return viewModel.IsMail;
        }







        /// <summary>
        /// Releases the token manager this helper created in its constructor.
        /// </summary>
        public void Dispose()
        {
            // Dispose the token manager if it exists
            _tokenManager?.Dispose();
            GC.SuppressFinalize(this);
        }

    }

    }
