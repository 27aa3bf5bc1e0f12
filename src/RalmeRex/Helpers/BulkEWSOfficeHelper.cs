/*
 * Migrates items from OlmStorage archives, and retries entries a tracker lists as failed from a
 * PersonalStorage, into Exchange mailboxes over EWS, using OAuth tokens from an EWSTokenManager.
 * The folder helpers set impersonation and anchor headers on the service with
 * ConfigureExchangeService and put fresh OAuth credentials on it before binding, finding or
 * creating folders. MigrateOlmFolders reads a folder's messages, applies the incremental and date
 * filters, groups them by message class into batches of 20 and hands each batch to
 * BulkEWSUploader, then recurses into sub-folders below a same-named target folder. Instances
 * share a token manager, a view model and a lock that serializes log appends.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Aspose.Email.Storage.Pst;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _Folder = Microsoft.Exchange.WebServices.Data.Folder;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex.Helpers
{

    public partial class BulkEWSOfficeHelper : IDisposable
    {

        /// <summary>
        /// Set by the constructor and cleared by Dispose(true).
        /// </summary>
        private BulkProgressViewModel _viewModel;

        /// <summary>
        /// Nullable because Dispose(true) sets it to null; GetTokenAsync and
        /// RefreshOAuthCredentialsAsync throw InvalidOperationException while it is null.
        /// </summary>
        private EWSTokenManager? _tokenManager;

        /// <summary>
        /// Makes Dispose(bool) run its body at most once, so the token manager is disposed only
        /// once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Static scope list shared by every instance and passed to each token manager that
        /// CreateTokenManager builds.
        /// </summary>
        private static readonly string[] _scopes = new[] { "https://outlook.office365.com/.default" };

        /// <summary>
        /// Appends one timestamped line per call; a null or whitespace path turns logging off for
        /// that call instead of failing.
        /// </summary>
        private void Log(string path, string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;

                // The lock belongs to this instance, so it orders only writes made through Log on
                // the same helper; the StreamWriter writes elsewhere in the class do not take it.
                lock (_logSync)
                {
                    File.AppendAllText(path,
                        $"{DateTime.Now}:: {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // never crash migration due to logging
            }
        }


        /// <summary>
        /// Readonly, so every Log call locks the same object for the lifetime of the helper.
        /// </summary>
        private readonly object _logSync = new object();


        // Token manager based authentication
        public BulkEWSOfficeHelper(EWSTokenManager tokenManager, BulkProgressViewModel viewModel)
        {

            // No null check here; a null manager first shows up as the InvalidOperationException
            // from GetTokenAsync.
            _tokenManager = tokenManager;
            _viewModel = viewModel;
        }

        /// <summary>
        /// Static, so a caller can build the manager with the shared scopes before any helper
        /// exists and then pass it to the constructor.
        /// </summary>
        public static EWSTokenManager CreateTokenManager(string clientId, string tenantId, string clientSecret)
        {
          
            return new EWSTokenManager(clientId, tenantId, clientSecret, _scopes);
        }

        public Task<string> GetTokenAsync()
        {
            // Passing an empty path means the uninitialized case throws without writing a log
            // line.
            return GetTokenAsync(string.Empty);

        }

        public async Task<string> GetTokenAsync(string logPath)
        {
            // When no manager is set, a line is appended to logPath if one is given, and then the
            // method throws; otherwise it returns whatever GetValidTokenAsync yields.
            if (_tokenManager == null)
            {
                if (!string.IsNullOrWhiteSpace(logPath))
                {
                    using var writer = new StreamWriter(logPath, true);
                    writer.WriteLine($"{DateTime.Now} [TokenManager is not initialized. Please call InitializeAuth first.]");
                }

                throw new InvalidOperationException("TokenManager is not initialized.");
            }

            return await _tokenManager.GetValidTokenAsync();
        }


        public void ConfigureExchangeService(
    ExchangeService service,
    string userEmail)
        {
            // Every setting below sits in one try, and any exception is swallowed, so a failure
            // part-way leaves the service partly configured and the caller carries on. Headers are
            // added or overwritten rather than added blindly, so repeated calls on the same
            // service, as CreateSubFolder makes, never hit a duplicate-key error.
            try
            {

                // Critical for EWS and CPU Performance
                service.KeepAlive = true;
                service.PreAuthenticate = true;
                service.ReturnClientRequestId = true;
                // A new id is generated on each call, so all requests between two calls to this
                // method carry the same id.
                service.ClientRequestId = Guid.NewGuid().ToString(); // For traceability


                // 🔐 MANDATORY: Disable default Windows credentials
                service.UseDefaultCredentials = false;


                // 🔥 Anchor Mailbox (CRITICAL for OAuth EWS)
                if (!service.HttpHeaders.ContainsKey("X-AnchorMailbox"))
                    service.HttpHeaders.Add("X-AnchorMailbox", userEmail);
                else
                    service.HttpHeaders["X-AnchorMailbox"] = userEmail;


                // Optional but recommended
                if (!service.HttpHeaders.ContainsKey("X-PreferServerAffinity"))
                    service.HttpHeaders.Add("X-PreferServerAffinity", "true");
                else
                    service.HttpHeaders["X-PreferServerAffinity"] = "true";

                // 🔥 If using impersonation, mailbox must be set explicitly
                if (!string.IsNullOrWhiteSpace(userEmail))
                {
                    // Only set for a non-blank address; with a blank one any earlier
                    // ImpersonatedUserId stays in place, while X-AnchorMailbox is still
                    // overwritten with the blank value.
                    service.ImpersonatedUserId =
                        new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userEmail);
                }

            }
            catch
            {
                // Ignore EWS configuration errors  
            }
        }

        /// <summary>
        /// Reads the log path from file.OstFileInfo and replaces the credentials on every call;
        /// callers run it before each EWS batch so a long migration picks up whatever token the
        /// manager currently returns.
        /// </summary>
        private async Task EnsureValidOAuthAsync(
       ExchangeService service,QueueItem file)
        {
            string token = await GetTokenAsync(file.OstFileInfo.LogPath);   // fresh or cached
            service.Credentials = new OAuthCredentials(token);
        }

        /// <summary>
        /// logPath defaults to null, which GetTokenAsync treats like an empty path, so nothing is
        /// logged before the throw.
        /// </summary>
        private async Task EnsureValidOAuthAsync(ExchangeService service,string logPath=null)
        {
            string token = await GetTokenAsync(logPath);   // fresh or cached
            service.Credentials = new OAuthCredentials(token);
        }

        /// <summary>
        /// With force set, ForceRefreshAsync is used in place of GetValidTokenAsync, so a caller
        /// can get a new token regardless of the one the manager holds.
        /// </summary>
        public async Task RefreshOAuthCredentialsAsync(ExchangeService service, bool force = false)
        {
            if (_tokenManager == null)
                throw new InvalidOperationException("TokenManager is not initialized.");

            string accessToken;

            if (force)
            {
                accessToken = await _tokenManager.ForceRefreshAsync();
            }
            else
            {
                accessToken = await _tokenManager.GetValidTokenAsync();
            }

            service.Credentials = new OAuthCredentials(accessToken);
        }


        /// <summary>
        /// The order matters: configure impersonation for the migration user, then set credentials,
        /// then bind. Folder.Bind is synchronous, so it runs on a thread-pool thread.
        /// </summary>
        public async Task<FolderId> GetInPlaceArchiveRootFolderId(ExchangeService service, QueueItem file)
        {
            // Always use the target user name of the migration, as EWS is called directly in other functions
            ConfigureExchangeService(service, file.MigrationInfo.UserName);

            // Ensure valid OAuth before EWS calls
            await EnsureValidOAuthAsync(service,file);

            return await Task.Run(() =>
                Folder.Bind(service, WellKnownFolderName.ArchiveMsgFolderRoot).Id
            );
        }


        /// <summary>
        /// Impersonates the admin but aims the bind at the group's mailbox, because the FolderId
        /// carries the group SMTP address taken from MigrationInfo.UserName.
        /// </summary>
        public async Task<FolderId> GetInGroupMailboxRootFolderId(
      ExchangeService service,
      QueueItem file,
      string adminEmail)
        {
            // Always impersonating admin account
            ConfigureExchangeService(service, adminEmail);

            // Ensure valid OAuth BEFORE EWS call
            await EnsureValidOAuthAsync(service,file);

            // Use group SMTP as mailbox owner
            var groupRootId = new FolderId(
                WellKnownFolderName.MsgFolderRoot,
                file.MigrationInfo.UserName
            );

            // DisplayName and ParentFolderId are loaded by the bind, but only the Id is returned.
            var propSet = new PropertySet(BasePropertySet.IdOnly)
            {
                FolderSchema.DisplayName,
                FolderSchema.ParentFolderId
            };


            return await Task.Run(() =>
                _Folder.Bind(service, groupRootId, propSet).Id
            );
        }

        /// <summary>
        /// Passes no mailbox address, so it only works when the service already has an
        /// ImpersonatedUserId; otherwise the full overload throws.
        /// </summary>
        public Task<FolderId> CreateSubFolder(
         ExchangeService service,
         FolderId parentFolderId,
         string folderName)
        {
            return CreateSubFolder(service, parentFolderId, folderName, null, null);
        }

        public async Task<FolderId> CreateSubFolder(
            ExchangeService service,
            FolderId parentFolderId,
            string folderName,
            string mailboxSmtpAddress,
            string folderClass = null)
        {
            // ✅ Prefer impersonated identity to avoid re-setting mailbox prematurely
            string mailbox = service?.ImpersonatedUserId?.Id;
            // Mailbox order: the service's impersonated id first, then mailboxSmtpAddress. For
            // example, a service already impersonating the migration user ignores the argument, so
            // the mailbox is not switched mid-migration.
            if (string.IsNullOrWhiteSpace(mailbox))
            {
                mailbox = mailboxSmtpAddress;
            }

            if (string.IsNullOrWhiteSpace(mailbox))
            {
                throw new InvalidOperationException("Mailbox identity is required to create EWS folders.");
            }

            // Called with no log path, so a missing token manager throws without writing to any
            // log.
            await EnsureValidOAuthAsync(service);

            ConfigureExchangeService(service, mailbox);

            // A folder named "calendar" in any case becomes "Migrated Calendar" both for the
            // lookup and for creation, so a rerun finds the folder made the first time.
            string displayName = folderName.Equals("calendar", StringComparison.OrdinalIgnoreCase)
                ? "Migrated Calendar"
                : folderName;


            // Shallow traversal with a page of 100, so only the first 100 direct children of the
            // parent are compared by name.
            var view = new FolderView(100)
            {
                Traversal = FolderTraversal.Shallow
            };

            // Retry loop: a ServiceResponseException with error code 363 is retried; attempts 1, 2
            // and 3 wait 1, 2 and 3 seconds, and the fourth failure (attempt 4 > 3) rethrows, so
            // FindFolders runs at most four times. Any other exception leaves at once.
            FindFoldersResults? existing = null;
            int attempt = 0;
            while (true)
            {
                try
                {
                    existing = service.FindFolders(parentFolderId, view);
                    break;
                }
                catch (ServiceResponseException ex) when ((int)ex.ErrorCode == 363)
                {
                    // Retry a few times on this error code
                    attempt++;
                    if (attempt > 3) throw;
                    await Task.Delay(1000 * attempt);
                }
            }

            // A case-insensitive name match returns the existing folder, so repeated calls with
            // the same parent and name create the folder only once.
            foreach (var folder in existing)
            {
                if (folder.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                {
                    return folder.Id;
                }
            }
            // A blank folderClass falls back to IPF.Note, the class mail folders use.
            var newFolder = new _Folder(service)
            {
                DisplayName = displayName,
                FolderClass = string.IsNullOrWhiteSpace(folderClass) ? "IPF.Note" : folderClass
            };



            // Save is synchronous and runs on the thread pool; the new folder's Id is read only
            // after Save has completed.
            await Task.Run(() => newFolder.Save(parentFolderId));

            return newFolder.Id;
        }



        /// <summary>
        /// Both overloads forward unchanged: this one walks every top folder of the archive, the
        /// one below migrates a single folder tree.
        /// </summary>
        public Task MigrateOstFolders(
        OlmStorage olm,
        ExchangeService service,
        IncrementalHelper tracker,
       QueueItem file,
        BulkProgressViewModel viewModel,
        CancellationToken token,
        FolderId rootFolderId)
        {
            return MigratePstFolders(olm, service, tracker, file, viewModel, token, rootFolderId);
        }

        public Task MigrateOstFolders(
        OlmFolder rootFolder,
        OlmStorage olm,
        ExchangeService service,
        IncrementalHelper tracker,
       QueueItem file,
        BulkProgressViewModel viewModel,
        CancellationToken token,
        FolderId rootFolderId)
        {
            return MigrateOlmFolders(rootFolder, olm, service, tracker, file, viewModel, token, rootFolderId);
        }

        // Walks the archive's top folders into the target root folder
        public async Task MigratePstFolders(OlmStorage olm, ExchangeService service, IncrementalHelper tracker, QueueItem file, BulkProgressViewModel viewModel, CancellationToken token, FolderId rootFolderId)
        {
            foreach (var folder in olm.FolderHierarchy)
                await MigrateOlmFolders(folder, olm, service, tracker, file, viewModel, token, rootFolderId);
        }

        // Migrates one folder and its sub-folders below rootFolderId: mails into a folder of the same name,
        // contacts, events, tasks and notes into the mailbox's own folders (BulkEWSUploader)
        public async Task MigrateOlmFolders(OlmFolder rootFolder, OlmStorage olm, ExchangeService service, IncrementalHelper tracker, QueueItem file, BulkProgressViewModel viewModel, CancellationToken token, FolderId rootFolderId)
        {
            // Checked before anything is read, so a skipped folder's sub-folders are skipped too,
            // since the recursion happens further down.
            if (IsSystemFolder(rootFolder.Name) || !IsSpecialFolderAllowed(rootFolder.Name, file))
                return;

            // Counters are per call; sub-folder results go to their own log lines, not this
            // folder's.
            int success = 0, failed = 0, skipped = 0, alreadyMigrated = 0, taken = 0;
            // Created lazily, only when a mail batch is uploaded or a sub-folder exists, so a
            // folder holding only contacts, events, tasks or notes and no sub-folders never gets a
            // target folder.
            FolderId? targetFolderId = null;
            // One pending list per message class, so each kind is flushed to its own uploader.
            var batches = new Dictionary<string, List<(MapiMessage mapi, string entryId)>>();
            try
            {
                // Local function that captures the counters and targetFolderId; it refreshes
                // credentials before each batch and clears the list afterwards so the same list
                // fills again.
                async Task Upload(string kind, List<(MapiMessage mapi, string entryId)> batch)
                {
                    await EnsureValidOAuthAsync(service, file);
                    if (kind == "IPM.Note")
                    {
                        targetFolderId ??= await CreateSubFolder(service, rootFolderId, rootFolder.Name, file.MigrationInfo.UserName, "IPF.Note");
                        var (s, f, a) = await BulkEWSUploader.UploadMailAsync(batch, targetFolderId, service, this, file, rootFolder.Name, tracker, token);
                        success += s; failed += f; alreadyMigrated += a;
                    }
                    else
                    {
                        // The default branch handles "IPM.StickyNote", because the classification
                        // below leaves only five possible kinds.
                        var (s, f) = kind switch
                        {
                            "IPM.Contact" => await BulkEWSUploader.UploadContactAsync(batch, service, this, file, rootFolder.Name, tracker, token),
                            "IPM.Appointment" => await BulkEWSUploader.UploadCalendarEventAsync(batch, service, this, file, rootFolder.Name, tracker, token),
                            "IPM.Task" => await BulkEWSUploader.UploadTaskAsync(batch, service, this, file, rootFolder.Name, tracker, token),
                            _ => await BulkEWSUploader.UploadNoteAsync(batch, service, this, file, rootFolder.Name, tracker, token)
                        };
                        success += s; failed += f;
                    }
                    batch.Clear();
                }

                foreach (var info in rootFolder.EnumerateMessages())
                {
                    // Checked once per message, so cancellation stops at the next item and reaches
                    // the OperationCanceledException catch below.
                    token.ThrowIfCancellationRequested();

                    // Demo version: at most 20 items a folder
                    if (App.IsDemo && (taken >= 20 || alreadyMigrated >= 20))
                        break;

                    // In incremental mode an already tracked entry is counted, marked with "K" and
                    // never extracted.
                    if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(info.EntryId))
                    {
                        alreadyMigrated++;
                        tracker.MarkAsProcessed(info.EntryId, "K");
                        continue;
                    }

                    MapiMessage mapi;
                    try
                    {
                        // An extraction failure counts as failed, is logged and moves on to the
                        // next message.
                        mapi = olm.ExtractMapiMessage(info);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Log(file.OstFileInfo.LogPath, $"Failed to extract message: {ex.Message}");
                        continue;
                    }

                    // Both bounds are inclusive: a delivery time equal to StartDate or EndDate is
                    // kept, and anything outside is only counted as skipped.
                    if (file.MigrationInfo.IsDateFilterChecked && (mapi.DeliveryTime < file.MigrationInfo.StartDate || mapi.DeliveryTime > file.MigrationInfo.EndDate))
                    {
                        skipped++;
                        continue;
                    }

                    // Any other class, such as "IPM.Schedule.Meeting.Request", is treated as mail
                    // and goes to the folder of the same name.
                    var kind = mapi.MessageClass is "IPM.Contact" or "IPM.Appointment" or "IPM.Task" or "IPM.StickyNote" ? mapi.MessageClass : "IPM.Note";
                    if (!batches.TryGetValue(kind, out var batch))
                        batches[kind] = batch = new();
                    batch.Add((mapi, info.EntryId));
                    taken++;

                    // Flushes at 20 items per kind: 45 mails upload as 20, 20, and then 5 in the
                    // final loop below.
                    if (batch.Count >= 20)
                        await Upload(kind, batch);
                }

                // Sends what is left in each list after the last message.
                foreach (var (kind, batch) in batches)
                    if (batch.Count > 0)
                        await Upload(kind, batch);

                Log(file.OstFileInfo.LogPath, $"Folder '{rootFolder.Name}' completed: success: {success}, failed: {failed}, skipped: {skipped}, alreadyMigrated: {alreadyMigrated}");

                foreach (var subFolder in rootFolder.SubFolders)
                {
                    // Sub-folders force the target folder to exist even if this folder had no
                    // mail, so the tree is mirrored; CreateSubFolder returns an existing folder
                    // with the same name.
                    targetFolderId ??= await CreateSubFolder(service, rootFolderId, rootFolder.Name, file.MigrationInfo.UserName, "IPF.Note");
                    await MigrateOlmFolders(subFolder, olm, service, tracker, file, viewModel, token, targetFolderId);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates; any other error is logged and swallowed, which ends
                // this folder, including its unvisited sub-folders, but lets the caller go on with
                // sibling folders.
                throw;
            }
            catch (Exception ex)
            {
                Log(file.OstFileInfo.LogPath, $"Error migrating folder '{rootFolder.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Re-uploads messages the tracker lists as failed. Each failed key must hold at least two
        /// ':'-separated parts, the second being the target folder id. Consecutive entries with the
        /// same id form one batch. IsFailedProcessing stays true if cancellation escapes, because
        /// the reset at the end is then skipped.
        /// </summary>
        public async Task MigrateFailedMessages(
    PersonalStorage pst,
    ExchangeService service,
    HistoryInfo history,
    IncrementalHelper tracker,
    BulkEWSOfficeHelper ewsHelper,
    CancellationToken token)
        {
            history.IsFailedProcessing = true;
            history.RetryFailedCount = 0;

            // Materialized once, so the empty check and the loop work on the same snapshot of
            // entries.
            var failedEntries = tracker.EnumerateFailedEntries().ToList();
            if (failedEntries.Count == 0)
            {
                using var writer = new StreamWriter(history.LogFilePath, true);
                writer.WriteLine($"{DateTime.Now} No failed messages found for retry.");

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
                    var validMessages = new List<(MapiMessage, string EntryId)>();
                    string targetFolderId = "";

                    foreach (var (parentEntryId, failedKey) in failedEntries)
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            var parts = failedKey.Split(':');
                            if (parts.Length < 2)
                            {
                                using var writer1 = new StreamWriter(history.LogFilePath, true);
                                writer1.WriteLine($"{DateTime.Now} [SKIP] Invalid failed entry format for EntryId={parentEntryId}");

                                continue;
                            }

                            // A change of target folder flushes the pending batch to the previous
                            // folder first. Example: ids A, A, B upload the two A messages when B
                            // arrives. Demo mode skips this flush.
                            if (!App.IsDemo && validMessages.Count > 0 && targetFolderId != parts[1])
                            {
                                await EnsureValidOAuthAsync(service, history.LogFilePath);

                                var (s0, f0, a0) = await BulkEWSUploader.UploadFailedMailAsync(
                                    validMessages, new FolderId(targetFolderId), service,
                                    folderName, this, history, tracker, token);

                                success += s0; failed += f0; alreadyMigrated += a0;

                                validMessages.Clear();
                            }

                            // Updated only after the flush above, so that flush still used the
                            // previous folder id.
                            targetFolderId = parts[1];

                            var message = pst.ExtractMessage(parentEntryId);
                            var folderInfo = pst.GetParentFolder(parentEntryId);

                            // Overwritten for each message, so batch uploads and the final log
                            // line use the name of the last message's parent folder.
                            folderName = folderInfo?.DisplayName ?? "Unknown";


                            validMessages.Add((message, parentEntryId));


                            // Demo version: at most 20 mails can be migrated
                            if (App.IsDemo &&
                                (validMessages.Count >= 20 ||
                                    alreadyMigrated >= 20))
                                break;


                            // Full batch of 20: credentials come from a QueueItem built only to
                            // carry the user's address.
                            if (validMessages.Count >= 20)
                            {
                                // Pre-authenticate before EWS operation
                                await EnsureValidOAuthAsync(service, new QueueItem
                                {
                                    MigrationInfo = new BulkMigrationInfo
                                    {
                                        UserName = history.UserEmail
                                    },
                                    PstFileInfo = new PstFileInfo("")
                                });


                                var (s, f, a) = await BulkEWSUploader.UploadFailedMailAsync(
                                    validMessages, new FolderId(targetFolderId), service,
                                    folderName, this, history, tracker, token);


                                success += s; failed += f; alreadyMigrated += a;

                                validMessages.Clear();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw; // Propagate to outer catch
                        }
                        catch (Exception ex)
                        {
                            // Any per-entry error, extraction included, is counted as failed and
                            // the loop moves to the next entry.
                            failed++;
                            using var writer = new StreamWriter(history.LogFilePath, true);
                            writer.WriteLine($"{DateTime.Now} Failed to extract message: {ex.Message}");

                        }
                    }


                    // Uploads the remainder, which all belongs to the last target folder seen.
                    if (validMessages.Count > 0)
                    {
                        await EnsureValidOAuthAsync(service, new QueueItem
                        {
                            MigrationInfo = new BulkMigrationInfo
                            {
                                UserName = history.UserEmail
                            },
                            PstFileInfo = new PstFileInfo("")
                        });

                        var (s, f, a) = await BulkEWSUploader.UploadFailedMailAsync(
                            validMessages, new FolderId(targetFolderId), service,
                            folderName, this, history, tracker, token);

                        success += s; failed += f; alreadyMigrated += a;
                    }

                    using var logWriter = new StreamWriter(history.LogFilePath, true);
                    logWriter.WriteLine($"{DateTime.Now} Folder '{folderName}' completed: success: {success}, failed: {failed}, skipped: {skipped}, alreadyMigrated: {alreadyMigrated}");

                });
            }
            catch (OperationCanceledException)
            {
                // Rethrow so cleanup code eventually detects cancelled state
                throw;
            }
            // Reached only when nothing escaped the Task.Run body.
            history.IsFailedProcessing = false;
        }




        // Determine folder type based on user selection

        private bool IsSpecialFolderAllowed(string folderName, QueueItem file)
        {
            // The first keyword that matches decides, in the order calendar, contact, task, note:
            // "Task Notes" follows IsTask, "Notebook" follows IsNote, and any other name follows
            // IsMail.
            folderName = folderName.ToLowerInvariant();

            if (folderName.Contains("calendar", StringComparison.OrdinalIgnoreCase)) return file.MigrationInfo.IsCalendar;
            if (folderName.Contains("contact", StringComparison.OrdinalIgnoreCase)) return file.MigrationInfo.IsContact;
            if (folderName.Contains("task", StringComparison.OrdinalIgnoreCase)) return file.MigrationInfo.IsTask;
            if (folderName.Contains("note", StringComparison.OrdinalIgnoreCase)) return file.MigrationInfo.IsNote;

            return file.MigrationInfo.IsMail;
        }


        // Detect default system folders in EWS
        public bool IsSystemFolder(string folderName)
        {
            // Substring match ignoring case, so any name that contains one of these entries also
            // counts as a system folder.
            return new[] {
            "RSS Feeds", "Quick Step Settings", "Suggested Contacts", "Conversation Action Settings",
            "Search Folders", "Sync Issues", "Local Failures", "Server Failures", "Conflicts"
        }.Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase));
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guard against running twice, for example through Dispose and then the finalizer.
            if (_disposed) return;

            // Managed members are released only on the Dispose() path; the finalizer passes false
            // and leaves them alone.
            if (disposing)
            {
                _tokenManager?.Dispose();
                _tokenManager = null;
                _viewModel = null;
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Disposal is already done, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        ~BulkEWSOfficeHelper()
        {
            // Only sets the disposed flag, since disposing is false.
            Dispose(false);
        }
    }
}
