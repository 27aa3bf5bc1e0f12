/*
 * Copies an OLM archive read through Aspose.Email into a Microsoft 365 mailbox. Mail and contacts
 * go through Microsoft Graph, while calendar, task and note items go through one EWS service
 * handed to BulkEWSUploader. MigrateGraphOlmFolders routes each folder in the hierarchy. Mail
 * folders flow through MigrateFolder's producer/consumer channel and their subfolders through the
 * recursive MigrateOlmFolders, both ending in MigrateBatch, which packs Graph $batch requests and
 * posts oversized items alone before uploading attachments. Retries happen at three layers: the
 * HTTP handler, ExecuteWithRetryAsync and the attachment loops. Outcomes go to IncrementalHelper
 * marks, the per-file log and the UI progress counter.
 */
using Aspose.Email.Mapi;
using Avalonia.Threading;
using Azure.Core;
using Azure.Identity;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Sys = global::System;

namespace RalmeRex.Helpers
{
    using MailFolder = Microsoft.Graph.Models.MailFolder;
    using GraphMessage = Microsoft.Graph.Models.Message;
    using Recipient = Microsoft.Graph.Models.Recipient;
    using EmailAddress = Microsoft.Graph.Models.EmailAddress;
    using FileAttachment = Microsoft.Graph.Models.FileAttachment;
    using BodyType = Microsoft.Graph.Models.BodyType;
    using InternetMessageHeader = Microsoft.Graph.Models.InternetMessageHeader;
    using PhysicalAddress = Microsoft.Graph.Models.PhysicalAddress;
    using AttachmentType = Microsoft.Graph.Models.AttachmentType;
    using ServiceException = Microsoft.Graph.ServiceException;
    using OlmFolder = Aspose.Email.Storage.Olm.OlmFolder;
    using MapiMessage = Aspose.Email.Mapi.MapiMessage;
    using MapiContact = Aspose.Email.Mapi.MapiContact;
    using MapiAttachment = Aspose.Email.Mapi.MapiAttachment;
    using Task = System.Threading.Tasks.Task;
    using File = System.IO.File;
    using Channel = System.Threading.Channels.Channel;


    /// <summary>
    /// Holds the Graph client passed to its constructor, which Dispose disposes, plus a lazily
    /// built EWS helper and service shared by every EWS migrator on this instance. ChannelGlobal
    /// and _retryQueue are instance fields, so every MigrateFolder call on one instance works
    /// through the same pair.
    /// </summary>
    public class BulkGraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// First handler in the HttpClient pipeline that CreateGraphClient builds, so every request
        /// from such a client goes through this loop. That includes $batch posts, single posts,
        /// upload-session chunks and raw attachment posts, and it happens before
        /// ExecuteWithRetryAsync adds its own retries above the SDK.
        /// </summary>
        private sealed class ResilientRetryHandler : DelegatingHandler
        {
            private readonly int _maxRetries;
            private readonly TimeSpan _baseDelay;
            private readonly TimeSpan _maxDelay;
            public ResilientRetryHandler(int maxRetries, TimeSpan baseDelay, TimeSpan maxDelay)
            {
                // A negative count is raised to 0. ShouldRetry then rejects the first response and
                // both exception filters fail, so the request is sent exactly once.
                _maxRetries = Math.Max(0, maxRetries);
                _baseDelay = baseDelay;
                _maxDelay = maxDelay;
            }
            /// <summary>
            /// Loops until ShouldRetry rejects a response, which is returned to the caller, or an
            /// exception fails the filters and escapes. attempt counts retries, so with _maxRetries
            /// 6 a request can go out up to seven times. Each pass first awaits
            /// ConnectivityHelper.WaitIfOfflineAsync, resends included.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                int attempt = 0;
                while (true)
                {
                    HttpResponseMessage? response = null;
                    try
                    {
                        await ConnectivityHelper.WaitIfOfflineAsync(cancellationToken).ConfigureAwait(false);

                        response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                        if (!ShouldRetry(response, attempt))
                            return response;
                        // The delay is computed before the response is disposed, because GetDelay
                        // reads the response's Retry-After header.
                        var delay = GetDelay(response, attempt);
                        response.Dispose();

                        // Waits for whichever finishes first: the delay or
                        // ConnectivityHelper.WaitForNextOnlineAsync. Task.WhenAny does not throw
                        // when the delay task is cancelled, so a cancelled token ends this wait
                        // quietly and is observed by the next send instead.
                        await Task.WhenAny(Task.Delay(delay, cancellationToken), ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                        attempt++;
                    }
                    catch (HttpRequestException) when (attempt < _maxRetries)
                    {
                        // A transport failure has no response to read a hint from, so it uses
                        // plain exponential backoff. Once attempt reaches _maxRetries the filter
                        // is false and the HttpRequestException propagates unchanged to the
                        // caller.
                        await Task.WhenAny(Task.Delay(GetBackoffDelay(attempt), cancellationToken), ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                        attempt++;
                    }
                    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < _maxRetries)
                    {
                        // A TaskCanceledException raised while this handler's own token is not
                        // cancelled is treated like a transport failure and retried. One caused by
                        // that token fails the filter and propagates, so real cancellation and
                        // HttpClient's overall timeout are not retried.
                        await Task.WhenAny(Task.Delay(GetBackoffDelay(attempt), cancellationToken), ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                        attempt++;
                    }
                }
            }
            /// <summary>
            /// Retries 429, 503 and 504, and 403 only when the server sent Retry-After. Every other
            /// status, 500 included, is returned as-is, and so is every response once attempt has
            /// reached _maxRetries.
            /// </summary>
            private bool ShouldRetry(HttpResponseMessage response, int attempt)
            {
                if (attempt >= _maxRetries)
                    return false;
                var status = (int)response.StatusCode;
                if (status == 429 || status == 503 || status == 504)
                    return true;
                // Handle transient 403 signal
                if (status == 403 && response.Headers.Contains("Retry-After"))
                    return true;
                return false;
            }
            /// <summary>
            /// A numeric Retry-After is used exactly as given, with no cap here: "5" waits five
            /// seconds. An HTTP date is used only when it lies in the future and less than
            /// _maxDelay away. Any other value, or no header at all, falls back to GetBackoffDelay.
            /// </summary>
            private TimeSpan GetDelay(HttpResponseMessage response, int attempt)
            {
                if (response.Headers.TryGetValues("Retry-After", out var values))
                {
                    var retryAfter = values.FirstOrDefault();
                    if (int.TryParse(retryAfter, out int seconds) && seconds >= 0)
                        return TimeSpan.FromSeconds(seconds);
                    if (DateTimeOffset.TryParse(retryAfter, out var retryDate))
                    {
                        var delta = retryDate - DateTimeOffset.UtcNow;
                        if (delta > TimeSpan.Zero && delta < _maxDelay)
                            return delta;
                    }
                }
                return GetBackoffDelay(attempt);
            }
            /// <summary>
            /// Doubles _baseDelay per attempt and adds 50–249 ms of jitter, capped at _maxDelay.
            /// With CreateGraphClient's 2 s base and 60 s cap, attempt 0 waits about 2.05–2.25 s
            /// and attempt 3 about 16.05–16.25 s. Attempt 5 would be 64 s plus jitter and is cut to
            /// 60 s.
            /// </summary>
            private TimeSpan GetBackoffDelay(int attempt)
            {
                var random = new Random();
                var jitter = random.Next(50, 250);
                return TimeSpan.FromMilliseconds(
                    Math.Min(_maxDelay.TotalMilliseconds, _baseDelay.TotalMilliseconds * Math.Pow(2, attempt) + jitter));
            }
        }

        /// <summary>
        /// Source of the client id, tenant id and secret that EnsureEWSService uses to build the
        /// EWS token manager.
        /// </summary>
        BulkProgressViewModel viewModel;
        /// <summary>
        /// Serializes appends, because the producer, the consumer and batch code can log to the
        /// same path at the same time.
        /// </summary>
        private readonly object _logSync = new();
        /// <summary>
        /// Appends one line of local time plus message to path. A blank path turns logging off, and
        /// any I/O error is swallowed, so a logging problem never stops a migration.
        /// </summary>
        private void Log(string path, string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }
                lock (_logSync)
                {
                    File.AppendAllText(path, $"{DateTime.Now}:: {message}{Environment.NewLine}");
                }
            }
            catch
            {

            }

        }
        /// <summary>
        /// The Graph client passed here is owned by this helper from now on: Dispose disposes it
        /// and sets the field to null.
        /// </summary>
        public BulkGraphOfficeHelper(GraphServiceClient graphClient, BulkProgressViewModel vm)
        {
            _graphClient = graphClient;
            viewModel = vm;
        }
        /// <summary>
        /// Builds a Graph client that authenticates with the app's client secret and the .default
        /// scope. Its HTTP stack is ResilientRetryHandler over an HttpClientHandler that accepts
        /// gzip and deflate. The credential is kept in the static _credentials, so each call
        /// replaces what an earlier call stored.
        /// </summary>
        public static GraphServiceClient CreateGraphClient(string clientId, string tenantId, string clientSecret)
        {
            var scopes = new[] { "https://graph.microsoft.com/.default" };
            _credentials = new ClientSecretCredential(tenantId, clientId, clientSecret, MicrosoftEndpoints.SecretOptions);
            // Six retries with a 2 s base delay and a 60 s cap; GetBackoffDelay shows the
            // resulting waits.
            var httpClient = new HttpClient(new ResilientRetryHandler(DefaultMaxRetries, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60))
            {
                InnerHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                }
            });

            // HttpClient's Timeout covers the whole handler pipeline. This 30-minute limit
            // therefore bounds one request together with the retry handler's resends and waits,
            // not each single send.
            httpClient.Timeout = TimeSpan.FromMinutes(30);
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The base URL comes from MicrosoftEndpoints.Graph, the same value
            // UploadContactAttachmentsAsync uses to build its hand-made attachment URL.
            return new GraphServiceClient(httpClient, MicrosoftEndpoints.GraphAuthentication(_credentials, scopes), MicrosoftEndpoints.Graph);
        }
        /// <summary>
        /// Runs action until it succeeds. Transient ServiceExceptions (as judged by IsTransient)
        /// and HttpRequestExceptions are retried up to maxRetries times. Anything else, and the
        /// failure after the last retry, propagates. operation is only a label. This sits above
        /// ResilientRetryHandler, so one logical call can multiply the handler's own attempts.
        /// </summary>
        private static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> action, string operation, Sys.Threading.CancellationToken token, int maxRetries = DefaultMaxRetries)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    // Checked before every attempt, so a cancelled token stops retrying even when
                    // the previous wait ended early through WhenAny.
                    token.ThrowIfCancellationRequested();
                    await ConnectivityHelper.WaitIfOfflineAsync(token).ConfigureAwait(false);
                    return await action().ConfigureAwait(false);
                }
                catch (ServiceException ex) when (IsTransient<T>(ex) && attempt < maxRetries)
                {
                    // Uses Retry-After when the exception carries it, otherwise GetRetryAfter's
                    // backoff. With no header, attempt 0 waits 2 s, attempt 2 waits 8 s, and
                    // attempt 5 reaches the 60 s cap.
                    var delay = GetRetryAfter<T>(ex, attempt);
                    if (!ConnectivityHelper.IsOnline)
                    {
                        // While offline, the wait ends at the delay or when
                        // ConnectivityHelper.WaitIfOfflineAsync completes, whichever comes first.
                        // The next pass awaits WaitIfOfflineAsync again before calling action.
                        await Task.WhenAny(Task.Delay(delay, token), ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Task.Delay(delay, token).ConfigureAwait(false);
                    }
                    attempt++;
                }
                catch (HttpRequestException) when (attempt < maxRetries)
                {
                    // Backoff for transport failures is 2^attempt seconds, capped at 60: 1, 2, 4,
                    // 8, 16 and 32 s for attempts 0 to 5, so the cap is never reached with the
                    // default six retries.
                    var delay = TimeSpan.FromSeconds(System.Math.Min(60, System.Math.Pow(2, attempt)));
                    if (!ConnectivityHelper.IsOnline)
                    {
                        await Task.WhenAny(Task.Delay(delay, token), ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Task.Delay(delay, token).ConfigureAwait(false);
                    }
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Returns true when the Graph user lookup for userEmail yields a user, and false when
        /// Graph answers with an ODataError. Any other exception, such as a transport error that
        /// outlived the retries, reaches the caller.
        /// </summary>
        public static async Task<bool> ValidateCredentialsAsync(GraphServiceClient graphClient, string userEmail)
        {
            try
            {
                var user = await ExecuteWithRetryAsync(
                    () => graphClient.Users[userEmail].GetAsync(),
                    "ValidateCredentials",
                    System.Threading.CancellationToken.None).ConfigureAwait(false);
                return user != null;
            }
            catch (ODataError)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up groups whose mail equals groupEmail, asking only for ids, and reports whether
        /// any came back. Single quotes are doubled for the OData literal, so "team's" is sent as
        /// 'team''s'. A null address becomes an empty literal. Only the HTTP handler retries this
        /// call.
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
        /// Creates folderName among userName's top-level mail folders and returns the id Graph
        /// assigns. No lookup happens here; GetOrCreateO365Folder does the lookup before calling
        /// it.
        /// </summary>
        public async Task<string> CreateCustomFolder(string folderName, string userName)
        {
            var folder = new MailFolder { DisplayName = folderName };
            var createdFolder = await ExecuteWithRetryAsync(
                () => _graphClient.Users[userName].MailFolders.PostAsync(folder),
                "CreateSubFolder",
                System.Threading.CancellationToken.None).ConfigureAwait(false);
            return createdFolder.Id;
        }
        /// <summary>
        /// Same as CreateCustomFolder, but the new folder is created as a child of parentFolderId.
        /// </summary>
        public async Task<string> CreateSubFolder(string folderName, string parentFolderId, string userName)
        {
            var folder = new MailFolder { DisplayName = folderName };
            var createdFolder = await ExecuteWithRetryAsync(
                () => _graphClient.Users[userName].MailFolders[parentFolderId].ChildFolders.PostAsync(folder),
                "CreateSubFolder",
                System.Threading.CancellationToken.None).ConfigureAwait(false);
            return createdFolder.Id;
        }
        /// <summary>
        /// Searches only the user's top-level mail folders for an exact displayName match. It
        /// returns the first hit's id and otherwise creates the folder. Quotes are doubled for the
        /// filter, so "Q1's" is sent as 'Q1''s'. Unlike the three-argument overload, the lookup is
        /// not wrapped in ExecuteWithRetryAsync.
        /// </summary>
        public async Task<string> GetOrCreateO365Folder(string folderName, string userName)
        {
            var folders = await _graphClient.Users[userName]
                .MailFolders.GetAsync(requestConfig =>
                {
                    requestConfig.QueryParameters.Filter = $"displayName eq '{folderName?.Replace("'", "''")}'";
                });

            // When several folders share the name, whichever Graph lists first is reused.
            if (folders.Value != null && folders.Value.Count > 0)
            {
                return folders.Value[0].Id;
            }

            return await CreateCustomFolder(folderName, userName);
        }

        /// <summary>
        /// Looks for a child of parentFolderId named folderName and creates that child when none
        /// matches. Either way, the id returned is the one new messages will be posted into.
        /// </summary>
        public async Task<string> GetOrCreateO365Folder(string folderName, string parentFolderId, string userName)
        {
            // folderName is dereferenced directly here, so a null name throws before any request
            // is made.
            string escaped = folderName.Replace("'", "''");
            var page = await ExecuteWithRetryAsync(
                () => _graphClient.Users[userName]
                            .MailFolders[parentFolderId]
                            .ChildFolders
                            .GetAsync(req =>
                            {
                                req.QueryParameters.Select = new[] { "id", "displayName", "parentFolderId" };
                                // One row is enough to decide between reuse and create, and only
                                // id, displayName and parentFolderId are requested to keep the
                                // response small.
                                req.QueryParameters.Top = 1;
                                req.QueryParameters.Filter = $"displayName eq '{escaped}'";
                            }),
                "GetMailFoldersByName",
                System.Threading.CancellationToken.None).ConfigureAwait(false);

            var existing = page?.Value?.FirstOrDefault();
            // The pattern binds id only when Id is a non-null string; a row without an id leads to
            // creation.
            if (existing?.Id is string id) return id;

            // Create if not found
            return await CreateCustomFolder(folderName, parentFolderId, userName).ConfigureAwait(false);

        }

        /// <summary>
        /// Child-folder creation used by the lookup above; returns the new folder's Graph id.
        /// </summary>
        public async Task<string> CreateCustomFolder(string folderName, string parentFolderId, string userName)
        {
            var folder = new MailFolder { DisplayName = folderName };
            var createdFolder = await ExecuteWithRetryAsync(
                () => _graphClient.Users[userName]
                    .MailFolders[parentFolderId]
                    .ChildFolders
                    .PostAsync(folder),
                "CreateCustomFolder",
                System.Threading.CancellationToken.None).ConfigureAwait(false);
            return createdFolder.Id;
        }
        /// <summary>
        /// Static: shared by every instance and replaced each time CreateGraphClient runs.
        /// </summary>
        private static Azure.Core.TokenCredential _credentials;
        /// <summary>
        /// Builds the EWS session on first use and reuses it afterwards. Later calls return at
        /// once, so the service keeps the token fetched the first time and impersonates the user of
        /// the first QueueItem seen.
        /// </summary>
        private async Task EnsureEWSService(QueueItem file, Sys.Threading.CancellationToken token)
        {
            // Both fields are set together below and cleared together by Dispose, so one of them
            // being null means the session must be built.
            if (_ewsHelper != null && _ewsService != null)
                return;

            var tokenManager = BulkEWSOfficeHelper.CreateTokenManager(
                viewModel.Credentials.ClientId,
                viewModel.Credentials.TenantId,
                viewModel.Credentials.ClientSecret);

            _ewsHelper = new BulkEWSOfficeHelper(tokenManager, viewModel);
            var token1 = await _ewsHelper.GetTokenAsync(file.PstFileInfo.LogPath);

            // Exchange2013_SP1 schema with OAuth credentials from the fetched token, impersonating
            // MigrationInfo.UserName by SMTP address. The endpoint is the Office 365 EWS address
            // passed through MicrosoftEndpoints.Ews.
            _ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
            {
                Url = MicrosoftEndpoints.Ews("https://outlook.office365.com/EWS/Exchange.asmx"),
                Credentials = new OAuthCredentials(token1),
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, file.MigrationInfo.UserName)
            };
        }

        /// <summary>
        /// Recursively mirrors rootFolder's subfolders under parentFolderId, or at top level when
        /// it is empty, and posts their mail in fixed groups of GraphBatchMaxRequests through
        /// graphHelper.MigrateBatch. Unlike MigrateGraphOlmFolders, it does not route Calendar,
        /// Contacts or similar names elsewhere. A failing folder is logged and skipped, while
        /// cancellation propagates out of every level.
        /// </summary>
        public async Task MigrateOlmFolders(OlmFolder rootFolder, Aspose.Email.Storage.Olm.OlmStorage olm, QueueItem file,
    BulkGraphOfficeHelper graphHelper, BulkProgressViewModel viewModel, IncrementalHelper tracker, Sys.Threading.CancellationToken token, string parentFolderId = null)
        {
            var userEmail = Path.GetFileNameWithoutExtension(file.MigrationInfo.PstFilePath);

            foreach (var folder in rootFolder.SubFolders ?? Enumerable.Empty<OlmFolder>())
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    // Lower-cased only for the system-folder test; the target folder is created
                    // with the original name.
                    var folderName = folder.Name.ToLower();
                    if (IsSystemFolder(folderName))
                        continue;

                    // With mail unchecked, every subfolder is skipped together with its
                    // descendants, since the recursion call sits further down in the same try.
                    if (!file.MigrationInfo.IsMail)
                        continue;

                    // An empty parent id means the folder is looked up and created among the
                    // mailbox's top-level folders.
                    var newParentFolderId = !string.IsNullOrEmpty(parentFolderId)
                        ? await GetOrCreateO365Folder(folder.Name, parentFolderId, file.MigrationInfo.UserName)
                        : await GetOrCreateO365Folder(folder.Name, file.MigrationInfo.UserName);

                    // An empty id leaves this folder and its whole subtree unmigrated.
                    if (string.IsNullOrEmpty(newParentFolderId))
                        continue;

                    int success = 0, failed = 0, alreadyMigrated = 0, skipped = 0;

                    // Fixed at 20 messages per MigrateBatch call. MigrateBatch still splits a
                    // group into several $batch posts when the estimated bytes pass its limit.
                    int batchSize = GraphBatchMaxRequests;
                    List<(MapiMessage message, string entryId, string folderId, string folderName)> messageBatch = new();

                    int messageIndex = 0;
                    foreach (var messageRecord in folder.EnumerateMessages())
                    {
                        token.ThrowIfCancellationRequested();

                        var entryId = messageRecord.EntryId;

                        // Already-migrated messages are counted and marked "K" before extraction,
                        // so they are never parsed.
                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            alreadyMigrated++;
                            tracker.MarkAsProcessed(entryId, "K");
                            continue;
                        }
                        MapiMessage mapiMessage;
                        try
                        {
                            // An extraction error is counted as failed without a tracker mark, and
                            // the loop moves to the next record.
                            mapiMessage = olm.ExtractMapiMessage(messageRecord);
                        }
                        catch (Exception)
                        {
                            failed++;
                            continue;
                        }
                        // The date filter keeps both ends: a message delivered exactly at
                        // StartDate or EndDate is migrated, and only messages outside the range
                        // count as skipped.
                        if (file.MigrationInfo.IsDateFilterChecked)
                        {
                            var deliveryTime = mapiMessage.DeliveryTime;
                            if (deliveryTime < file.MigrationInfo.StartDate || deliveryTime > file.MigrationInfo.EndDate)
                            {
                                skipped++;
                                continue;
                            }
                        }

                        messageBatch.Add((mapiMessage, entryId, newParentFolderId, folder.Name));
                        messageIndex++;

                        // MigrateBatch copies messageBatch into its own queue and empties it. The
                        // Clear below still resets the list when the call threw before doing so.
                        if (messageBatch.Count >= batchSize)
                        {
                            try
                            {
                                var result = await graphHelper.MigrateBatch(messageBatch, file, tracker, token);
                                var batchSuccess = result.successCount;
                                var batchFailed = result.failedCount;
                                success += batchSuccess;
                                failed += batchFailed;
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Log(file.PstFileInfo.LogPath, "Error migrating batch: " + ex.Message);
                            }
                            // Also runs after a logged batch error, so the failing group is
                            // dropped and enumeration carries on with an empty list.
                            messageBatch.Clear();
                        }
                    }

                    // Tail group of fewer than 20 messages left after enumeration.
                    if (messageBatch.Count > 0)
                    {
                        try
                        {
                            var result = await graphHelper.MigrateBatch(messageBatch, file, tracker, token);
                            var batchSuccess = result.successCount;
                            var batchFailed = result.failedCount;
                            success += batchSuccess;
                            failed += batchFailed;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Log(file.PstFileInfo.LogPath, "Error migrating batch: " + ex.Message);
                        }
                    }
                    // Per-folder totals. skipped counts date-filtered messages only, and
                    // extraction errors are included in failed.
                    Log(file.PstFileInfo.LogPath, $"Folder '{folder.Name}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
                    // Recurses with this folder's new id as parent, so the target tree follows the
                    // archive's nesting level by level.
                    if (folder.SubFolders != null && folder.SubFolders.Count > 0)
                    {
                        await MigrateOlmFolders(folder, olm, file, graphHelper, viewModel, tracker, token, newParentFolderId);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log(file.PstFileInfo.LogPath, $"Error migrating folder '{folder.Name}': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Walks olm.FolderHierarchy. Each folder is dropped as a system folder, sent to a
        /// type-specific migrator when its whole name is Calendar, Contacts, Tasks, Notes or
        /// Journal, or migrated as mail through MigrateFolder and then MigrateOlmFolders for its
        /// subfolders. Each folder's errors are logged so the next folder still runs; only
        /// cancellation stops the loop.
        /// </summary>
        public async Task MigrateGraphOlmFolders(Aspose.Email.Storage.Olm.OlmStorage olm, QueueItem file,
    BulkGraphOfficeHelper graphHelper, BulkProgressViewModel viewModel, IncrementalHelper tracker, Sys.Threading.CancellationToken token, string parentFolderId = null)
        {
            var userEmail = Path.GetFileNameWithoutExtension(file.MigrationInfo.PstFilePath);

            foreach (var folder in olm.FolderHierarchy)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    var folderName = folder.Name.ToLower().Replace("address book", "contacts"); // an .olm keeps its contacts in "Address Book"
                    if (IsSystemFolder(folderName)) continue;

                    // Whole-name match, ignoring case: "Calendar" is special, while "Calendar
                    // Archive" is not and goes down the mail path. "Journal" matches here but none
                    // of the type branches below, so it always reaches the skip log.
                    if (IsSpecialSystemFolder(folderName))
                    {
                        // A special folder is migrated only when the box for its type is checked.
                        // Contacts also match on the raw folder name, besides the lower-cased and
                        // replaced one.
                        if ((folderName.Contains("contacts", StringComparison.OrdinalIgnoreCase) || folder.Name.Contains("contacts", StringComparison.OrdinalIgnoreCase)) && file.MigrationInfo.IsContact ||
                            (folderName.Contains("calendar", StringComparison.OrdinalIgnoreCase) && file.MigrationInfo.IsCalendar) ||
                            (folderName.Contains("tasks", StringComparison.OrdinalIgnoreCase) && file.MigrationInfo.IsTask) ||
                            (folderName.Contains("notes", StringComparison.OrdinalIgnoreCase) && file.MigrationInfo.IsNote))
                        {
                            // Calendar, task and note folders go through EWS, while contacts go
                            // through Graph in MigrateContacts with the default null parent id.
                            if (folderName.Contains("calendar", StringComparison.OrdinalIgnoreCase) && file.MigrationInfo.IsCalendar)
                            {
                                await MigrateCalendarsUsingEws(folder, olm, file, tracker, token);
                            }
                            else if (folderName.Contains("contacts", StringComparison.OrdinalIgnoreCase) || folder.Name.Contains("contacts", StringComparison.OrdinalIgnoreCase))
                            {
                                if (file.MigrationInfo.IsContact)
                                {
                                    await MigrateContacts(folder, olm, file, tracker, token);
                                }
                            }
                            else if (folderName.Contains("tasks", StringComparison.OrdinalIgnoreCase) && file.MigrationInfo.IsTask)
                            {
                                await MigrateTasksUsingEws(folder, olm, file, tracker, token);
                            }
                            else if (folderName.Contains("notes", StringComparison.OrdinalIgnoreCase) && file.MigrationInfo.IsNote)
                            {
                                await MigrateNotesUsingEws(folder, olm, file, tracker, token);
                            }
                        }
                        else
                        {
                            Log(file.PstFileInfo.LogPath, "Skipping special system folder: " + folder.Name + " because of unchecked type");
                        }
                        // Special folders never fall through to the mail path, even when their
                        // type is unchecked.
                        continue;
                    }

                    // Top-level mail folders use the channel pipeline in MigrateFolder. Their
                    // subfolders use the simpler fixed-group batching of MigrateOlmFolders,
                    // parented under the id MigrateFolder returns.
                    if (file.MigrationInfo.IsMail)
                    {
                        string currentFolderId = await MigrateFolder(folder, olm, file, graphHelper,tracker,token, parentFolderId);
                        // When MigrateFolder returned an empty id, it is passed on as the parent,
                        // so the subfolders are created at top level instead.
                        if (folder.SubFolders.Count > 0)
                        {
                            await MigrateOlmFolders(folder, olm, file, graphHelper, viewModel, tracker, token, currentFolderId);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log(file.PstFileInfo.LogPath, $"Error migrating folder '{folder.Name}': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Migrates one folder's mail with two tasks. A producer extracts, filters and sizes
        /// messages into a bounded channel, and a consumer packs them into MigrateBatch calls under
        /// count and byte limits. Failed single posts come back through _retryQueue for the
        /// producer to resend until RetryCount reaches 6. Returns the target folder id, or an empty
        /// string when none could be found or created.
        /// </summary>
        private async Task<string> MigrateFolder(OlmFolder folder, Aspose.Email.Storage.Olm.OlmStorage olm, QueueItem file,
            BulkGraphOfficeHelper graphHelper, IncrementalHelper tracker, Sys.Threading.CancellationToken token, string parentFolderId)
        {
            var targetFolderId = !string.IsNullOrEmpty(parentFolderId)
                ? await GetOrCreateO365Folder(folder.Name, parentFolderId, file.MigrationInfo.UserName)
                : await GetOrCreateO365Folder(folder.Name, file.MigrationInfo.UserName);

            if (string.IsNullOrEmpty(targetFolderId))
                return string.Empty;

            int success = 0;
            int failed = 0;
            int alreadyMigrated = 0;
            int skipped = 0;

            int maxRequests = GraphBatchMaxRequests;
            int batchDelay = 200;
            // 4,194,304 − 131,072 = 4,063,232 bytes per batch, and 2,097,152 − 131,072 = 1,966,080
            // bytes per message. A message estimated above the second figure bypasses batching.
            int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
            int maxSingleBytes = GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes;


            // Clamp(40, 20, 50) gives 40 slots, so the producer can run two batches ahead of the
            // consumer before WriteAsync starts waiting.
            var capacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
            // SingleReader and SingleWriter hold because only the producer task writes and only
            // the consumer task reads. The retry traffic goes through _retryQueue and is written
            // by the producer too.
            ChannelGlobal = Channel.CreateBounded<(MapiMessage message, int estimatedSize, string EntryId, string FolderId, string FolderName, int Index, int RetryCount)>(
                new BoundedChannelOptions(capacity)
                {
                    SingleReader = true,
                    SingleWriter = true,
                    // backpressure: single writer waits when full
                    FullMode = BoundedChannelFullMode.Wait
                });

            // Producer: enumerate + extract + filter + size estimate
            var producer = Task.Run(async () =>
            {
                // Position within this folder of each newly sized message, carried only for the
                // retry and failure logs.
                int localIndex = 0;
                try
                {
                    foreach (var messageRecord in folder.EnumerateMessages())
                    {
                        token.ThrowIfCancellationRequested();

                        // re-queue items that failed in the consumer while enumerating
                        while (_retryQueue.TryDequeue(out var failedItem))
                        {
                            // The sixth failure is final: the item is counted as failed and marked
                            // "F" with its folder id instead of being written again.
                            if (failedItem.RetryCount >= 6)
                            {
                                System.Threading.Interlocked.Increment(ref failed);
                                tracker.MarkAsProcessed(failedItem.EntryId, "F", failedItem.FolderId);
                                Log(file.PstFileInfo.LogPath, $"[RETRY-LIMIT] Dropping message after {failedItem.RetryCount} attempts: Entry Id: {failedItem.EntryId}, Folder Id: {failedItem.FolderId}, Index: {failedItem.Index} in folder '{failedItem.FolderName}'");
                                continue;
                            }
                            // A retried item keeps its first size estimate and index. Its raised
                            // RetryCount makes the consumer send it alone once it reaches 3.
                            await ChannelGlobal.Writer.WriteAsync(failedItem, token);
                        }

                        // When App.IsDemo is set, enumeration stops after 20 successes or 20
                        // already-migrated messages; the consumer checks the same condition.
                        if (App.IsDemo && (System.Threading.Volatile.Read(ref success) >= GraphBatchMaxRequests || System.Threading.Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                            break;

                        var entryId = messageRecord.EntryId;
                        // Skipped before extraction and marked "K". These skips also count toward
                        // the demo cap.
                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            tracker.MarkAsProcessed(entryId, "K");
                            alreadyMigrated++;
                            continue;
                        }

                        MapiMessage mapiMessage;
                        try
                        {
                            mapiMessage = olm.ExtractMapiMessage(messageRecord);
                        }
                        catch (Exception ex)
                        {
                            // failed is also updated from the consumer task, so it goes through
                            // Interlocked; extraction errors get no tracker mark.
                            System.Threading.Interlocked.Increment(ref failed);
                            Log(file.PstFileInfo.LogPath, $"Failed to extract message: {ex.Message}");
                            continue;
                        }

                        // Date filter
                        if (file.MigrationInfo.IsDateFilterChecked)
                        {
                            var deliveryTime = mapiMessage.DeliveryTime;
                            if (deliveryTime < file.MigrationInfo.StartDate || deliveryTime > file.MigrationInfo.EndDate)
                            {
                                skipped++;
                                continue;
                            }
                        }

                        // The estimate excludes attachments, because they are uploaded separately
                        // after the message exists.
                        int estimatedSize = EstimateMessageRequestSize(mapiMessage);

                        localIndex++;
                        // WriteAsync waits while all 40 slots are full, which holds extraction to
                        // the consumer's pace and bounds how many parsed messages sit in memory.
                        await ChannelGlobal.Writer.WriteAsync((mapiMessage, estimatedSize, entryId, targetFolderId, folder.Name, localIndex, 0), token);
                    }

                    // Keep draining retries from the consumer until the queue stays empty
                    int idleRounds = 0;
                    // Ends after two checks in a row, 150 ms apart, find the queue empty. A retry
                    // the consumer enqueues after that cannot be resent and is counted as failed
                    // once both tasks finish.
                    while (idleRounds < 2)
                    {
                        bool drained = false;
                        while (_retryQueue.TryDequeue(out var failedItem))
                        {
                            drained = true;
                            if (failedItem.RetryCount >= 6)
                            {
                                System.Threading.Interlocked.Increment(ref failed);
                                tracker.MarkAsProcessed(failedItem.EntryId, "F", failedItem.FolderId);
                                Log(file.PstFileInfo.LogPath, $"[RETRY-LIMIT] Dropping message after {failedItem.RetryCount} attempts: Entry Id: {failedItem.EntryId}, Folder Id: {failedItem.FolderId}, Index: {failedItem.Index} in folder '{failedItem.FolderName}'");
                                continue;
                            }
                            await ChannelGlobal.Writer.WriteAsync(failedItem, token);
                        }

                        if (drained)
                        {
                            idleRounds = 0;
                        }
                        else
                        {
                            idleRounds++;
                            await Task.Delay(150, token);
                        }
                    }
                }
                finally
                {
                    // Completing in finally lets the consumer's WaitToReadAsync return false so
                    // the consumer can exit, even when the producer failed or was cancelled.
                    ChannelGlobal.Writer.TryComplete();
                }
            }, token);

            // Consumer: batches by request count or size threshold
            var consumer = Task.Run(async () =>
            {
                // Items collected for the next MigrateBatch call, with their sizes kept so the
                // byte total can be tracked.
                var batchList = new List<(MapiMessage message, int estimatedSize, string EntryId, string FolderId, string FolderName, int Index, int RetryCount)>();
                int currentRequests = 0;
                int currentBytes = 0;

                // Sends the collected items as one MigrateBatch call, which may split them
                // further. It adds the returned counts, and resets the list and counters whether
                // or not the call threw, then pauses 200 ms between calls.
                async Task FlushAsync()
                {
                    if (batchList.Count == 0) return;

                    try
                    {
                        var (successCount, failedCount) = await graphHelper.MigrateBatch(
                            batchList.Select(x => (x.message, x.EntryId, x.FolderId, x.FolderName)).ToList(),
                            file, tracker, token);

                        System.Threading.Interlocked.Add(ref success, successCount);
                        System.Threading.Interlocked.Add(ref failed, failedCount);
                    }
                    finally
                    {
                        batchList.Clear();
                        batchList.TrimExcess();
                        // A new empty list replaces the old one so its capacity and message
                        // references are released. MigrateBatch received a separate projected
                        // copy.
                        batchList = new();
                        currentRequests = 0;
                        currentBytes = 0;
                    }

                    // Fixed 200 ms pause after every flushed batch, the tail flush included.
                    if (batchDelay > 0)
                        await Task.Delay(batchDelay, token);
                }

                // The outer wait ends only when the channel has been completed and drained. The
                // inner TryRead takes whatever is buffered without awaiting.
                while (await ChannelGlobal.Reader.WaitToReadAsync(token))
                {
                    while (ChannelGlobal.Reader.TryRead(out var item))
                    {
                        token.ThrowIfCancellationRequested();

                        // Returning ends the consumer at once, without reaching the tail flush
                        // below.
                        if (App.IsDemo && (System.Threading.Volatile.Read(ref success) >= GraphBatchMaxRequests || System.Threading.Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                            return;

                        // A message estimated above 1,966,080 bytes, or one that has already
                        // failed three times, is posted alone with its entry id as
                        // Idempotency-Key. A null result or an error re-queues it with RetryCount
                        // + 1 for the producer to write back.
                        int estimatedBytes = item.estimatedSize;

                        // Single giant or repeatedly failing message → migrate alone regardless of the current batch
                        if (estimatedBytes > maxSingleBytes || item.RetryCount >= 3)
                        {
                            try
                            {
                                // Built inside the try, so a conversion error also sends the item
                                // back to the retry queue.
                                var graphMessage = BuildGraphMessage(item.message, item.FolderName, file.MigrationInfo.UserName);
                                var singleResponse = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[file.MigrationInfo.UserName].MailFolders[item.FolderId].Messages.PostAsync(graphMessage,
                                        cfg => cfg.Headers.Add("Idempotency-Key", item.EntryId),
                                       token),
                                    "PostMessageSingle",
                                    token).ConfigureAwait(false);

                                if (singleResponse != null)
                                {
                                    await UploadMessageAttachmentsAsync(
                                        singleResponse.Id, item.message, item.FolderName, item.EntryId, item.Index, tracker, file, token)
                                        .ConfigureAwait(false);

                                    // Marked "S" only after the attachment uploads have been
                                    // attempted; attachment failures are recorded per attachment
                                    // by the upload methods.
                                    tracker.MarkAsProcessed(item.EntryId, "S");
                                    success++;
                                }
                                else
                                {
                                    // A null response re-enters the retry cycle rather than being
                                    // counted as failed.
                                    _retryQueue.Enqueue((item.message, item.estimatedSize, item.EntryId, item.FolderId, item.FolderName, item.Index, item.RetryCount + 1));
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other error re-queues the same way, and the producer drops
                                // the item once RetryCount reaches 6.
                                _retryQueue.Enqueue((item.message, item.estimatedSize, item.EntryId, item.FolderId, item.FolderName, item.Index, item.RetryCount + 1));
                                Log(file.PstFileInfo.LogPath, $"[ERROR] Single message post failed for '{item.message.Subject ?? "No Subject"}': {ex.Message}");
                            }

                            // continue reading next items
                            continue;
                        }

                        // If adding this item would exceed batch count or byte threshold, flush first
                        if (currentRequests >= maxRequests || currentBytes + estimatedBytes > maxBatchBytes)
                        {
                            // Flushes before adding when the batch already holds 20 items or this
                            // item would pass 4,063,232 bytes. At 3,900,000 collected bytes, an
                            // item of 200,000 bytes triggers a flush and starts the next batch.
                            await FlushAsync();
                        }
                        // The item that caused the flush starts the new batch, so no item is ever
                        // left out between batches.
                        batchList.Add(item);
                        currentRequests++;
                        currentBytes += estimatedBytes;
                    }
                }

                // Flush any tail
                await FlushAsync();
            }, token);

            // Both tasks must finish before leftovers are read; otherwise the producer could still
            // be taking items out of _retryQueue.
            await Task.WhenAll(consumer, producer);
            // Retries queued after the channel was completed can no longer be posted; record them as failed
            while (_retryQueue.TryDequeue(out var leftover))
            {
                failed++;
                tracker.MarkAsProcessed(leftover.EntryId, "F", leftover.FolderId);
                Log(file.PstFileInfo.LogPath, $"[RETRY-LEFT] Message not migrated after {leftover.RetryCount} attempts: Entry Id: {leftover.EntryId}, Folder Id: {leftover.FolderId}, Index: {leftover.Index} in folder '{leftover.FolderName}'");
            }
            // success includes single posts, batched successes and nothing from the retry path
            // until an item finally succeeds.
            Log(file.PstFileInfo.LogPath, $"Folder '{folder.Name}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");

            return targetFolderId;
        }

        public async Task MigrateCalendarsUsingEws(
            OlmFolder calendarFolder,
            Aspose.Email.Storage.Olm.OlmStorage olm,
            QueueItem file,
            IncrementalHelper tracker,
            Sys.Threading.CancellationToken token)
        {
            try
            {
                // Ensure single EWS session per migration
                await EnsureEWSService(file, token);

                int success = 0, failed = 0;
                int processedCount = 0;
                int alreadyMigrated = 0;

                var calendarList = new List<(MapiMessage message, string entryId)>();
                // The loop runs via Task.Run. Exceptions thrown out of the lambda surface at this
                // await and reach the outer catch.
                await Task.Run(async () =>
                {
                    foreach (var messageRecord in calendarFolder.EnumerateMessages())
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            // Demo cap at 20 successes or 20 items sent. processedCount grows only
                            // when a group is uploaded, so the first stop can happen only after
                            // the first group.
                            if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                                break;

                            // Extraction comes before the incremental check here, unlike
                            // MigrateContacts, so already-migrated items are still parsed.
                            var mapiItem = olm.ExtractMapiMessage(messageRecord);
                            var entryId = messageRecord.EntryId;

                            // Incremental check
                            if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            {
                                // Already-migrated items are marked "K" and counted, but they do
                                // not count toward the demo cap.
                                tracker.MarkAsProcessed(entryId, "K");
                                alreadyMigrated++;
                                continue;
                            }

                            // Add to batch
                            if (mapiItem.MessageClass == "IPM.Appointment" && file.MigrationInfo.IsCalendar)
                                calendarList.Add((mapiItem, entryId));

                            // Upload batch when reached size
                            if (calendarList.Count == GraphBatchMaxRequests)
                            {
                                // Exactly 20 collected appointments trigger an upload, and
                                // clearing the list afterwards makes the equality test fire once
                                // per group. Items of other classes are ignored without being
                                // counted.
                                var (s, f) = await BulkEWSUploader.UploadCalendarEventAsync(
                                    calendarList, _ewsService, _ewsHelper, file, calendarFolder.Name,
                                    tracker, token);

                                success += s;
                                failed += f;
                                processedCount += calendarList.Count;
                                calendarList.Clear();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception inner)
                        {
                            // A per-record error counts one failure and the loop moves on to the
                            // next record.
                            failed++;
                            Log(file.PstFileInfo.LogPath, "[EWS ERROR] Failed to extract message: " + inner.Message);
                        }
                    }

                    // Upload remaining batch
                    if (calendarList.Count > 0)
                    {
                        var (s, f) = await BulkEWSUploader.UploadCalendarEventAsync(
                            calendarList, _ewsService, _ewsHelper, file, calendarFolder.Name,
                            tracker, token);

                        success += s;
                        failed += f;
                        processedCount += calendarList.Count;
                        calendarList.Clear();
                    }
                    // Logged inside the Task.Run body, so an exception from the final upload skips
                    // this summary and is logged by the outer catch instead.
                    Log(file.PstFileInfo.LogPath, $"Calendar migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {calendarFolder.Name}");
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log(file.PstFileInfo.LogPath, "Error migrating calendar folder: " + ex.Message);
            }
        }

        /// <summary>
        /// EWS counterpart of MigrateContacts for IPM.Contact items, in groups of 20 via
        /// BulkEWSUploader.UploadContactAsync. Unlike the other EWS migrators, already-migrated
        /// items are skipped silently, with no "K" mark and no counter.
        /// </summary>
        public async Task MigrateContactsUsingEws(
            OlmFolder contactsFolder,
            Aspose.Email.Storage.Olm.OlmStorage olm,
            QueueItem file,
            IncrementalHelper tracker,
            Sys.Threading.CancellationToken token)
        {
            try
            {
                // Reuses the session built by whichever EWS migrator ran first for this instance.
                await EnsureEWSService(file, token);

                int success = 0, failed = 0;
                int processedCount = 0;

                var contactList = new List<(MapiMessage message, string entryId)>();

                await Task.Run(async () =>
                {
                    foreach (var messageRecord in contactsFolder.EnumerateMessages())
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            // Same demo cap as the calendar migrator: 20 successes or 20 contacts
                            // sent.
                            if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                                break;

                            var mapiItem = olm.ExtractMapiMessage(messageRecord);
                            var entryId = messageRecord.EntryId;

                            // Incremental check
                            if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                                continue;

                            // Only items whose class is exactly IPM.Contact are collected; other
                            // classes are ignored without a count.
                            if (mapiItem.MessageClass == "IPM.Contact")
                                contactList.Add((mapiItem, entryId));

                            // Upload batch when reached size
                            if (contactList.Count == GraphBatchMaxRequests)
                            {
                                // The uploader returns success and failure counts for the whole
                                // group of 20.
                                var (s, f) = await BulkEWSUploader.UploadContactAsync(
                                    contactList, _ewsService, _ewsHelper, file, contactsFolder.Name,
                                    tracker, token);

                                success += s;
                                failed += f;
                                processedCount += contactList.Count;
                                contactList.Clear();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception inner)
                        {
                            failed++;
                            Log(file.PstFileInfo.LogPath, "[EWS ERROR] Failed to extract contact: " + inner.Message);
                        }
                    }

                    if (contactList.Count > 0)
                    {
                        var (s, f) = await BulkEWSUploader.UploadContactAsync(
                            contactList, _ewsService, _ewsHelper, file, contactsFolder.Name,
                            tracker, token);

                        success += s;
                        failed += f;
                        processedCount += contactList.Count;
                        contactList.Clear();
                    }
                    // The summary has no already-migrated figure, because this migrator does not
                    // count those items.
                    Log(file.PstFileInfo.LogPath, $"Contact migration completed. Success: {success}, Failed: {failed} from folder: {contactsFolder.Name}");
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log(file.PstFileInfo.LogPath, "Error migrating contact folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the calendar migrator for IPM.Task items via
        /// BulkEWSUploader.UploadTaskAsync: extract, mark "K" when the incremental tracker reports
        /// the item done, collect, upload every 20 and once more for the remainder.
        /// </summary>
        public async Task MigrateTasksUsingEws(
            OlmFolder tasksFolder,
            Aspose.Email.Storage.Olm.OlmStorage olm,
            QueueItem file,
            IncrementalHelper tracker,
            Sys.Threading.CancellationToken token)
        {
            try
            {
                await EnsureEWSService(file, token);

                int success = 0, failed = 0;
                int processedCount = 0;
                int alreadyMigrated = 0;

                var taskList = new List<(MapiMessage message, string entryId)>();

                await Task.Run(async () =>
                {
                    foreach (var messageRecord in tasksFolder.EnumerateMessages())
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                                break;

                            var mapiItem = olm.ExtractMapiMessage(messageRecord);
                            var entryId = messageRecord.EntryId;

                            // Incremental check
                            if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            {
                                tracker.MarkAsProcessed(entryId, "K");
                                alreadyMigrated++;
                                continue;
                            }

                            // Only exact IPM.Task items are collected; other classes are ignored
                            // without a count.
                            if (mapiItem.MessageClass == "IPM.Task")
                                taskList.Add((mapiItem, entryId));

                            // Upload batch when reached size
                            if (taskList.Count == GraphBatchMaxRequests)
                            {
                                var (s, f) = await BulkEWSUploader.UploadTaskAsync(
                                    taskList, _ewsService, _ewsHelper, file, tasksFolder.Name,
                                    tracker, token);

                                success += s;
                                failed += f;
                                processedCount += taskList.Count;
                                taskList.Clear();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception inner)
                        {
                            failed++;
                            Log(file.PstFileInfo.LogPath, "[EWS ERROR] Failed to extract task: " + inner.Message);
                        }
                    }

                    if (taskList.Count > 0)
                    {
                        var (s, f) = await BulkEWSUploader.UploadTaskAsync(
                            taskList, _ewsService, _ewsHelper, file, tasksFolder.Name,
                            tracker, token);

                        success += s;
                        failed += f;
                        processedCount += taskList.Count;
                        taskList.Clear();
                    }
                    Log(file.PstFileInfo.LogPath, $"Tasks migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {tasksFolder.Name}");
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log(file.PstFileInfo.LogPath, "Error migrating tasks folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the calendar and task migrators for IPM.StickyNote items via
        /// BulkEWSUploader.UploadNoteAsync, with "K" marks for already-migrated items.
        /// </summary>
        public async Task MigrateNotesUsingEws(
            OlmFolder notesFolder,
            Aspose.Email.Storage.Olm.OlmStorage olm,
            QueueItem file,
            IncrementalHelper tracker,
            Sys.Threading.CancellationToken token)
        {
            try
            {
                await EnsureEWSService(file, token);

                int success = 0, failed = 0;
                int processedCount = 0;
                int alreadyMigrated = 0;

                var noteList = new List<(MapiMessage message, string entryId)>();

                await Task.Run(async () =>
                {
                    foreach (var messageRecord in notesFolder.EnumerateMessages())
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();

                            if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                                break;

                            var mapiItem = olm.ExtractMapiMessage(messageRecord);
                            var entryId = messageRecord.EntryId;

                            // Incremental check
                            if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            {
                                tracker.MarkAsProcessed(entryId, "K");
                                alreadyMigrated++;
                                continue;
                            }

                            // Only exact IPM.StickyNote items are collected; other classes are
                            // ignored without a count.
                            if (mapiItem.MessageClass == "IPM.StickyNote")
                                noteList.Add((mapiItem, entryId));

                            // Upload batch when reached size
                            if (noteList.Count == GraphBatchMaxRequests)
                            {
                                var (s, f) = await BulkEWSUploader.UploadNoteAsync(
                                    noteList, _ewsService, _ewsHelper, file, notesFolder.Name,
                                    tracker, token);

                                success += s;
                                failed += f;
                                processedCount += noteList.Count;
                                noteList.Clear();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception inner)
                        {
                            failed++;
                            Log(file.PstFileInfo.LogPath, "[EWS ERROR] Failed to extract note: " + inner.Message);
                        }
                    }

                    if (noteList.Count > 0)
                    {
                        var (s, f) = await BulkEWSUploader.UploadNoteAsync(
                            noteList, _ewsService, _ewsHelper, file, notesFolder.Name,
                            tracker, token);

                        success += s;
                        failed += f;
                        processedCount += noteList.Count;
                        noteList.Clear();
                    }
                    Log(file.PstFileInfo.LogPath, $"Notes migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {notesFolder.Name}");
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log(file.PstFileInfo.LogPath, "Error migrating notes folder: " + ex.Message);
            }
        }
        /// <summary>
        /// Graph path for contacts. IPM.Contact items are collected into groups of 20 and each
        /// group is handed to MigrateContactsBatch. Only cancellation is caught around the loop.
        /// Per-record errors are counted inside it, and anything else escapes to
        /// MigrateGraphOlmFolders, which logs it against the folder.
        /// </summary>
        public async Task MigrateContacts(OlmFolder folderInfo, Aspose.Email.Storage.Olm.OlmStorage olm, QueueItem file, IncrementalHelper tracker, Sys.Threading.CancellationToken token, string parentFolderId = null)
        {
            var lowerName = folderInfo.Name.ToLowerInvariant();
            // Returns early for a special folder of another type: "calendar" stops here, while
            // "contacts" or any non-special name carries on.
            if (IsSpecialSystemFolder(lowerName) && !lowerName.Contains("contacts", StringComparison.OrdinalIgnoreCase))
            {
                Log(file.PstFileInfo.LogPath, "Skipping non-contact special system folder in MigrateContacts: " + folderInfo.Name);
                return;
            }
            try
            {
                token.ThrowIfCancellationRequested();

                var validContacts = new List<(MapiMessage message, string entryId, string folderName)>();
                int success = 0, failed = 0;
                int alreadyMigrated = 0, skipped = 0;

                foreach (var messageRecord in folderInfo.EnumerateMessages())
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        var entryId = messageRecord.EntryId;
                        // Checked before extraction, so migrated entries are never parsed; they
                        // are marked "K" and counted.
                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            alreadyMigrated++;
                            tracker.MarkAsProcessed(entryId, "K");
                            continue;
                        }
                        // Other item classes are counted as skipped, not failed.
                        var mapiMessage = olm.ExtractMapiMessage(messageRecord);

                        // Only process contact messages
                        if (mapiMessage.MessageClass != "IPM.Contact")
                        {
                            skipped++;
                            continue;
                        }

                        // The demo cap is checked after the class test, so non-contact items never
                        // count toward it.
                        if (App.IsDemo && (System.Threading.Volatile.Read(ref success) >= GraphBatchMaxRequests || System.Threading.Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                            break;

                        validContacts.Add((mapiMessage, entryId, folderInfo.Name));

                        // At 20 collected contacts the group is sent. MigrateContactsBatch may
                        // still split it into several $batch posts by size.
                        if (validContacts.Count >= GraphBatchMaxRequests)
                        {
                            var (successCount, failedCount) = await MigrateContactsBatch(
                                validContacts, file, tracker, token);

                            success += successCount;
                            failed += failedCount;
                            validContacts.Clear();
                            validContacts.TrimExcess();
                            // MigrateContactsBatch has already emptied this same list; the new one
                            // drops the old backing array.
                            validContacts = new();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        // An extraction error counts as failed without a tracker mark.
                        Log(file.PstFileInfo.LogPath, $"Failed to extract contact: {ex.Message}");
                        continue;
                    }
                }

                // Sends the remainder of fewer than 20 contacts.
                if (validContacts != null && validContacts.Any())
                {
                    var (successCount, failedCount) = await MigrateContactsBatch(
                        validContacts, file, tracker, token);

                    success += successCount;
                    failed += failedCount;
                    validContacts.Clear();
                    validContacts.TrimExcess();
                    validContacts = null;
                }

                // success and failed include the counts returned by every MigrateContactsBatch
                // call.
                Log(file.PstFileInfo.LogPath, $"Contacts folder '{folderInfo.Name}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }

        /// <summary>
        /// Migrates multiple contacts using Microsoft Graph batch API
        /// </summary>
        private async Task<(int successCount, int failedCount)> MigrateContactsBatch(
            List<(MapiMessage message, string entryId, string folderName)> contactBatch,
            QueueItem file,
            IncrementalHelper tracker,
            Sys.Threading.CancellationToken token)
        {
            // Works through the contacts as a queue. Each round fills one $batch of up to 20
            // create-contact requests under 4,063,232 estimated bytes, and posts contacts above
            // 1,966,080 bytes alone. It then reads each sub-response, resending throttled ones
            // singly, marking "S" or "F" and uploading attachments. An error outside the
            // per-contact handling ends the method after logging and returns the counts so far.
            int success = 0, failed = 0;

            if (contactBatch == null || contactBatch.Count == 0)
                return (success, failed);

            // Taken before the list is cleared below. It labels logs and attachment uploads for
            // every contact in the call.
            string folderDisplayName = contactBatch[0].folderName;

            try
            {
                // Both arguments are the same constant, so this is 20.
                int maxRequests = Math.Min(GraphBatchMaxRequests, GraphBatchMaxRequests);
                int batchDelay = 200;
                int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
                int maxSingleBytes = GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes;

                // Convert list into queue, so we can progressively dequeue in chunks
                var queue = new Queue<(MapiMessage message, string entryId)>(
                    contactBatch.Select(x => (x.message, x.entryId)));

                // Free source list early
                contactBatch.Clear();
                // The list passed in is the caller's own object, so the caller sees it emptied
                // after this call.
                contactBatch.TrimExcess();
                contactBatch = null;

                // One round per iteration; the loop ends when every contact has been batched,
                // posted alone or dropped.
                while (queue.Count > 0)
                {
                    // A fresh collection per round, sized for 20 steps. The two maps tie each
                    // generated step id back to its entry id and source contact.
                    var batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
                    var requestIdToEntryId = new Dictionary<string, string>();
                    var requestIdToMapi = new Dictionary<string, MapiContact>();

                    int currentRequests = 0;
                    int currentBytes = 0;

                    // Fill one Graph batch (up to 20 or 4MB)
                    while (queue.Count > 0 && currentRequests < maxRequests)
                    {
                        token.ThrowIfCancellationRequested();

                        // Peek first: an item that does not fit the byte limit stays in the queue
                        // and starts the next round.
                        var (message, entryId) = queue.Peek(); // look at next
                        // The conversion runs on every peek, so an item deferred to the next round
                        // is converted again.
                        var mapiItem = message.ToMapiMessageItem();
                        // Items that do not convert to a MapiContact are dropped without a tracker
                        // mark or a count.
                        if (mapiItem as MapiContact == null)
                        {
                            queue.Dequeue(); // skip non contact
                            continue;
                        }

                        var mapiContact = mapiItem as MapiContact;
                        // Compared against both limits below; see EstimateContactRequestSize for
                        // how the figure is built.
                        int estimatedBytes = EstimateContactRequestSize(mapiContact);

                        // Single giant contact → migrate alone
                        if (estimatedBytes > maxSingleBytes)
                        {
                            // Dequeued before posting, so a failure is final for this contact: it
                            // is marked "F" and not queued again.
                            queue.Dequeue(); // remove it from queue
                            try
                            {
                                var singleGraphContact = BuildGraphContact(mapiContact);
                                // Uses the entry id as Idempotency-Key, the same key the batched
                                // path would have used.
                                var singlePost = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[file.MigrationInfo.UserName].Contacts.PostAsync(
                                        singleGraphContact,
                                        cfg => cfg.Headers.Add("Idempotency-Key", entryId),
                                        token),
                                    "PostContactSingle",
                                    token).ConfigureAwait(false);

                                if (singlePost != null)
                                {
                                    tracker.MarkAsProcessed(entryId, "S");
                                    success++;
                                    if (mapiContact.Attachments != null && mapiContact.Attachments.Count > 0)
                                    {
                                        // Attachments go only after the contact exists, because
                                        // they are posted to its new id.
                                        await UploadContactAttachmentsAsync(singlePost.Id, mapiContact, folderDisplayName, file, token);
                                    }
                                    // ProcessedItems is changed only through the Avalonia UI
                                    // dispatcher at background priority.
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        file.PstFileInfo.ProcessedItems++;
                                    }, DispatcherPriority.Background, token);
                                }
                                else
                                {
                                    // A null response counts as failed just like an exception.
                                    tracker.MarkAsProcessed(entryId, "F");
                                    failed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                tracker.MarkAsProcessed(entryId, "F");
                                failed++;
                                Log(file.PstFileInfo.LogPath, $"[ERROR] Single contact post failed for '{mapiContact.Subject ?? "No Subject"}': {ex.Message}");
                            }
                            continue;
                        }

                        // If adding this item exceeds the accumulated batch byte limit → stop filling
                        if (currentBytes + estimatedBytes > maxBatchBytes)
                            break;

                        // Add normal-size contact to current batch
                        var graphContact = BuildGraphContact(mapiContact);

                        var createContactRequest =
                            _graphClient.Users[file.MigrationInfo.UserName]
                                        .Contacts
                                        .ToPostRequestInformation(graphContact);
                        createContactRequest.Headers.Add("Idempotency-Key", entryId);

                        // The returned step id keys both maps, so each sub-response can be matched
                        // back to its source contact.
                        var requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(createContactRequest);
                        requestIdToEntryId[requestId] = entryId;
                        requestIdToMapi[requestId] = mapiContact;
                        currentRequests++;
                        currentBytes += estimatedBytes;

                        queue.Dequeue(); // now it's part of the batch
                    }


                    if (requestIdToEntryId.Count == 0)
                    {
                        // Nothing added (all were oversized) – small delay to avoid tight loop
                        await Task.Delay(batchDelay, token);
                        continue;
                    }

                    // Unlike MigrateBatch, the contacts $batch post goes through
                    // ExecuteWithRetryAsync, so a throttled whole batch is retried before any
                    // sub-response is read.
                    var batchResponse = await ExecuteWithRetryAsync(
                        () => _graphClient.Batch.PostAsync(batchRequestContentCollection, token),
                        "PostContactsBatch",
                        token).ConfigureAwait(false);
                    // Checked after the post, so a cancellation during it stops before any
                    // sub-response is processed.
                    token.ThrowIfCancellationRequested();

                    // Process each request in the batch
                    foreach (var requestId in requestIdToEntryId.Keys.ToList())
                    {
                        try
                        {
                            Microsoft.Graph.Models.Contact contactResponse;
                            try
                            {
                                // Throws for a failed sub-response. A transient one, as judged by
                                // IsTransient, is resent as a single post with the same key; any
                                // other failure falls to the outer catch and is marked "F".
                                contactResponse = await batchResponse.GetResponseByIdAsync<Microsoft.Graph.Models.Contact>(requestId).ConfigureAwait(false);
                            }
                            catch (ServiceException batchEx) when (IsTransient<Microsoft.Graph.Models.Contact>(batchEx))
                            {
                                // Subrequest was throttled: resend this contact on its own
                                var retryContact = BuildGraphContact(requestIdToMapi[requestId]);
                                // Copied to a local before the lambda so the resend carries this
                                // contact's own entry id.
                                var retryEntryId = requestIdToEntryId[requestId];
                                contactResponse = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[file.MigrationInfo.UserName].Contacts.PostAsync(
                                        retryContact,
                                        cfg => cfg.Headers.Add("Idempotency-Key", retryEntryId),
                                        token),
                                    "PostContactSingle",
                                    token).ConfigureAwait(false);
                            }

                            // A null response from the batch or from the resend counts as failed.
                            if (contactResponse == null)
                            {
                                failed++;
                                tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F");
                                Log(file.PstFileInfo.LogPath, $"[ERROR] Failed to migrate contact '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}' with requestId: {requestId}");
                                continue;
                            }

                            // Marked "S" before attachments are uploaded; an attachment error does
                            // not change the mark.
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "S");
                            success++;

                            var mapi = requestIdToMapi[requestId];
                            // Attachments are read from the source contact kept in the map.
                            if (mapi.Attachments != null && mapi.Attachments.Count > 0)
                            {
                                await UploadContactAttachmentsAsync(contactResponse.Id, mapi, folderDisplayName, file, token);
                            }

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                file.PstFileInfo.ProcessedItems++;
                            }, DispatcherPriority.Background, token);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Counted and marked "F" per contact; the rest of the batch still gets
                            // processed.
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F");
                            Log(file.PstFileInfo.LogPath, $"Failed to process message '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                        }
                    }
                    // Cleared at the end of each round; the next round creates a new collection
                    // and new maps.
                    requestIdToEntryId.Clear();
                    requestIdToMapi.Clear();
                }
            }
            catch (Exception ex)
            {
                // Logs any error outside the per-contact handling and returns the counts gathered
                // so far.
                Log(file.PstFileInfo.LogPath, "Contact batch: " + ex.Message);
            }

            return (success, failed);
        }



        /// <summary>
        /// Adds each non-empty attachment to the created contact with a hand-built POST to
        /// /users/{user}/contacts/{id}/attachments, sending a fileAttachment JSON body. Attachments
        /// over 3,145,728 bytes are skipped with a warning. Each attachment's failure is logged and
        /// the remaining ones are still sent.
        /// </summary>
        private async Task UploadContactAttachmentsAsync(string contactId, MapiContact mapi, string folderDisplayName, QueueItem file, Sys.Threading.CancellationToken token)
        {
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return;

            // A literal URL used as a template with no parameters, so the user name and contact id
            // are inserted exactly as they are.
            var url = $"{MicrosoftEndpoints.Graph}/users/{file.MigrationInfo.UserName}/contacts/{contactId}/attachments";

            foreach (var attachment in mapi.Attachments)
            {
                try
                {
                    // Null or empty attachment data is skipped without a log.
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                        continue;

                    // Contacts get no upload-session route here, so anything above 3,145,728 bytes
                    // is skipped with a warning.
                    if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        Log(file.PstFileInfo.LogPath,
                            $"[WARNING] Skipped large contact attachment (>3MB, upload sessions not supported for contacts): " +
                            $"{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}");
                        continue;
                    }

                    // A raw RequestInformation is used instead of a typed request builder; the URL
                    // above is the complete template.
                    var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
                    {
                        HttpMethod = Microsoft.Kiota.Abstractions.Method.POST,
                        UrlTemplate = url
                    };
                    requestInfo.Headers.Add("Accept", "application/json");
                    // The explicit @odata.type tells Graph which attachment subtype the JSON body
                    // describes. The name falls back from DisplayName to LongFileName to
                    // "attachment".
                    requestInfo.SetContentFromParsable<FileAttachment>(_graphClient.RequestAdapter, "application/json", new FileAttachment
                    {
                        Name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                        ContentBytes = attachment.BinaryData,
                        ContentType = attachment.MimeTag ?? "application/octet-stream",
                        AdditionalData = new Dictionary<string, object>
                        {
                            { "@odata.type", "#microsoft.graph.fileAttachment" }
                        }
                    });

                    // The response body is discarded; errors surface as exceptions and are caught
                    // below.
                    await _graphClient.RequestAdapter.SendNoContentAsync(
                        requestInfo,
                        cancellationToken: token);

                }
                catch (Exception ex)
                {
                    // Logged per attachment, so one bad attachment does not stop the others.
                    Log(file.PstFileInfo.LogPath,
                        $"Failed to upload contact attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' " +
                        $"for '{mapi.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                }
            }
        }




        /// <summary>
        /// Keeps recipients of one type that have an address; a missing display name falls back to
        /// the address.
        /// </summary>
        private List<EmailAddress> GetRecipients(MapiMessage message, MapiRecipientType type)
        {
            return message.Recipients
                .Where(r => r.RecipientType == type && !string.IsNullOrEmpty(r.EmailAddress))
                .Select(r => new EmailAddress { Address = r.EmailAddress, Name = r.DisplayName ?? r.EmailAddress })
                .ToList();
        }

        /// <summary>
        /// Falls back to userEmail when the message has no sender address, and the name falls back
        /// to the address.
        /// </summary>
        private EmailAddress GetSender(MapiMessage message, string userEmail)
        {
            return new EmailAddress
            {
                Address = message.SenderEmailAddress ?? userEmail,
                Name = message.SenderName ?? message.SenderEmailAddress ?? userEmail
            };
        }

        /// <summary>
        /// Posts messages in Graph $batch rounds of up to 20 requests and 4,063,232 estimated
        /// bytes; messages above 1,966,080 bytes go one by one. Each success is marked "S", gets
        /// its attachments uploaded to the new message id and bumps UI progress. Each failure is
        /// marked "F" with its folder id. The input list is drained into a queue and cleared.
        /// Returns the success and failure counts.
        /// </summary>
        public async Task<(int successCount, int failedCount)> MigrateBatch(
    List<(MapiMessage message, string entryId, string folderId, string folderName)> messageBatch,
     QueueItem file,
     IncrementalHelper tracker,
     Sys.Threading.CancellationToken token)
        {
            int success = 0, failed = 0;
            // Empty input returns (0, 0) before any request.
            if (!messageBatch.Any())
                return (success, failed);

            // The first item's folder name labels the whole call's logs and attachment uploads,
            // even when items came from different folders.
            var folderDisplayName = messageBatch[0].folderName;
            try
            {
                // Both arguments are the same constant, so this is 20.
                int maxRequests = Math.Min(GraphBatchMaxRequests, GraphBatchMaxRequests);
                int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
                int maxSingleBytes = GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes;

                var queue = new Queue<(MapiMessage message, string entryId, string folderId, string folderName)>();
                foreach (var m in messageBatch)
                    queue.Enqueue(m);
                // Empties the caller's list, since it is the same object. MigrateFolder passes a
                // projected copy; MigrateOlmFolders passes its own list and clears it again
                // afterwards.
                messageBatch.Clear();

                // Each round builds one $batch. Oversized messages met while filling a round are
                // posted on their own before that batch is sent.
                while (queue.Count > 0)
                {
                    var batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
                    var requestIdToEntryId = new Dictionary<string, string>();
                    var requestIdToMapi = new Dictionary<string, MapiMessage>();
                    var requestIdToFolderId = new Dictionary<string, string>();
                    int currentRequests = 0;
                    int currentBytes = 0;

                    // Filling stops at 20 requests, when the queue empties, or when the next item
                    // would pass the byte cap.
                    while (queue.Count > 0 && currentRequests < maxRequests)
                    {

                        token.ThrowIfCancellationRequested();

                        var item = queue.Peek(); //dequeued once handled
                        // Estimated again here because MigrateOlmFolders passes messages without a
                        // size; MigrateFolder's estimate is not passed in.
                        int estimatedBytes = EstimateMessageRequestSize(item.message);

                        // Single giant message → migrate alone
                        if (estimatedBytes > maxSingleBytes)
                        {
                            // Dequeued before the post, so a failure here is final: it is marked
                            // "F" and not retried by this method.
                            queue.Dequeue(); // remove          
                            try
                            {
                                var graphMessage = BuildGraphMessage(item.message, item.folderName, file.MigrationInfo.UserName);
                                // Posts straight into the item's target folder with the entry id
                                // as Idempotency-Key.
                                var singleResponse = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[file.MigrationInfo.UserName].MailFolders[item.folderId].Messages.PostAsync(graphMessage,
                                        cfg => cfg.Headers.Add("Idempotency-Key", item.entryId),
                                       token),
                                    "PostMessageSingle",
                                    token).ConfigureAwait(false);

                                if (singleResponse != null)
                                {
                                    // Attachments go only after the message exists, because they
                                    // are posted to its new id.
                                    if (item.message.Attachments.Count > 0)
                                    {
                                        await UploadMessageAttachmentsAsync(
                                            singleResponse.Id, item.message, folderDisplayName, item.entryId, 0, tracker, file, token)
                                            .ConfigureAwait(false);
                                    }

                                    tracker.MarkAsProcessed(item.entryId, "S");
                                    success++;

                                    // Progress goes through the UI dispatcher, as in the batched
                                    // path.
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        file.PstFileInfo.ProcessedItems++;
                                    }, DispatcherPriority.Background, token);
                                }
                                else
                                {
                                    // A null single response is marked "F" with the folder id, the
                                    // same way as an exception.
                                    tracker.MarkAsProcessed(item.entryId, "F", item.folderId);
                                    failed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // svc is null for errors that are not ServiceExceptions, which
                                // leaves the status and body parts of the log empty.
                                failed++;
                                tracker.MarkAsProcessed(item.entryId, "F", item.folderId);
                                var svc = ex as ServiceException;
                                Log(file.PstFileInfo.LogPath, $"[ERROR] Single message post failed for '{item.message.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message} : [{svc?.ResponseStatusCode}]{svc?.RawResponseBody}");
                            }
                            continue;
                        }
                        // If adding this item exceeds the accumulated batch byte limit → stop filling
                        if (currentBytes + estimatedBytes > maxBatchBytes)
                            break;

                        // The request is built but not sent; the BuildGraphMessage output becomes
                        // the body carried by this batch step.
                        var createMessageRequest = _graphClient.Users[file.MigrationInfo.UserName]
                                                                    .MailFolders[item.folderId]
                                                                    .Messages
                                                                    .ToPostRequestInformation(BuildGraphMessage(item.message, item.folderName, file.MigrationInfo.UserName));
                        // The entry id as Idempotency-Key gives every post of the same source
                        // message the same key.
                        createMessageRequest.Headers.Add("Idempotency-Key", item.entryId);
                        // Returns the step id used to look up this sub-response after the post.
                        var requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(createMessageRequest);
                        requestIdToEntryId[requestId] = item.entryId;
                        requestIdToMapi[requestId] = item.message;
                        requestIdToFolderId[requestId] = item.folderId;
                        currentRequests++;
                        currentBytes += estimatedBytes;

                        queue.Dequeue(); // remove now it's part of the batch
                    }
                    if (requestIdToEntryId.Count == 0)
                    {
                        // Nothing added (all were oversized) – small delay to avoid tight loop
                        await Task.Delay(200, token);
                        continue;
                    }

                    // Posted without ExecuteWithRetryAsync, so only the HTTP handler retries the
                    // $batch call. An error here ends the method through the outer catch.
                    var batchResponse = await _graphClient.Batch.PostAsync(batchRequestContentCollection, token);
                    token.ThrowIfCancellationRequested();

                    foreach (var requestId in requestIdToEntryId.Keys)
                    {
                        try
                        {
                            // Throws for an error sub-response, which the catch below counts as
                            // failed. Throttled sub-responses are not resent here, unlike in
                            // MigrateContactsBatch.
                            var messageResponse = await batchResponse.GetResponseByIdAsync<GraphMessage>(requestId);

                            if (messageResponse == null)
                            {
                                failed++;
                                tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", requestIdToFolderId[requestId]);
                                Log(file.PstFileInfo.LogPath, $"Failed to get message response for requestId: {requestId}, in folder '{folderDisplayName}'");
                                continue;
                            }

                            // "S" is written without a folder id, while every "F" mark here passes
                            // one.
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "S");
                            success++;

                            var mapi = requestIdToMapi[requestId];
                            var folderId = requestIdToFolderId[requestId];
                            // An attachment failure does not undo the "S" mark; the upload methods
                            // record failed attachments themselves.
                            if (mapi.Attachments.Count > 0 && messageResponse != null)
                            {
                                await UploadMessageAttachmentsAsync(messageResponse.Id, mapi,
                            folderDisplayName, requestIdToEntryId[requestId], 0, tracker, file, token)
                            .ConfigureAwait(false);
                            }

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                file.PstFileInfo.ProcessedItems++;
                            }, DispatcherPriority.Background, token);
                        }
                        catch (Exception ex)
                        {
                            // Counted and marked "F" per message; the rest of the batch still gets
                            // processed.
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", requestIdToFolderId[requestId]);
                            Log(file.PstFileInfo.LogPath, $"Failed to process message '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Reached by errors outside the per-message handling, such as the batch post
                // itself. The counts gathered so far are still returned.
                Log(file.PstFileInfo.LogPath, "Message: " + ex.Message);
            }

            return (success, failed);
        }

        /// <summary>
        /// Uploads each non-inline, non-empty attachment to messageId: up to 3,145,728 bytes as one
        /// POST through UploadSmallAsync, larger ones through an upload session in
        /// UploadLargeAttachmentAsync. Each attachment's exception is logged and the loop
        /// continues. index only labels the log.
        /// </summary>
        private async Task UploadMessageAttachmentsAsync(string messageId, MapiMessage mapi, string folderDisplayName, string entryId, int index, IncrementalHelper tracker, QueueItem file, Sys.Threading.CancellationToken token)
        {
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return;

            foreach (var attachment in mapi.Attachments)
            {
                if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                    continue;

                // Inline attachments are skipped entirely, so they are not uploaded by either
                // route.
                if (attachment.IsInline)
                    continue;

                try
                {

                    // The test is strictly greater, so an attachment of exactly 3,145,728 bytes
                    // still takes the simple route.
                    if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        await UploadLargeAttachmentAsync(file.MigrationInfo.UserName,
                            messageId, entryId,
                            attachment, tracker, file, token)
                            .ConfigureAwait(false);

                        continue;
                    }

                    // The bool result is not read; failures are recorded in the tracker inside the
                    // upload method.
                    await UploadSmallAsync(
                        attachment,
                        messageId, entryId,
                        tracker, file, token
                    ).ConfigureAwait(false);

                }
                catch (ServiceException svcEx)
                {
                    // Service errors add the HTTP status to the log line.
                    Log(file.PstFileInfo.LogPath, $"Failed to upload attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {index} in folder '{folderDisplayName}': {svcEx.ResponseStatusCode} {svcEx.Message}");
                }
                catch (Exception ex)
                {
                    Log(file.PstFileInfo.LogPath, $"Failed to upload attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {index} in folder '{folderDisplayName}': {ex.Message}");
                }
            }
        }


        // -------------------- SMALL (<=3MB) --------------------
        private async Task<bool> UploadSmallAsync(
    MapiAttachment att,
    string messageId,
    string mentryId,
    IncrementalHelper tracker,
    QueueItem file,
    Sys.Threading.CancellationToken token)
        {
            // Posts one attachment of up to 3,145,728 bytes as a fileAttachment. The name falls
            // back from DisplayName to LongFileName to "attachment". On final failure the
            // attachment is recorded with MarkAttachmentAsFailed and false is returned; true means
            // the post succeeded.
            string name = att.DisplayName ?? att.LongFileName ?? "attachment";

            int attempt = 0;
            Microsoft.Graph.ServiceException? lastSvc = null;
            Exception? lastEx = null;
            // The loop repeats only after a 412 whose message refresh succeeded. Every other error
            // breaks out at once, since ExecuteWithRetryAsync has already retried transient ones.
            while (attempt < DefaultMaxRetries)
            {
                attempt++;
                token.ThrowIfCancellationRequested();

                try
                {
                    // Rebuilt on every pass. ContentBytes holds the raw bytes, which the
                    // serializer writes as base64.
                    var fileAttachment = new FileAttachment
                    {
                        Name = name,
                        ContentBytes = att.BinaryData,
                        ContentType = att.MimeTag ?? "application/octet-stream",
                        AdditionalData = new Dictionary<string, object>
                         {
                            { "@odata.type", "#microsoft.graph.fileAttachment" }
                         }
                    };

                    // Transient errors are retried inside ExecuteWithRetryAsync before this loop
                    // ever sees them.
                    await ExecuteWithRetryAsync(
                        () => _graphClient.Users[file.MigrationInfo.UserName]
                            .Messages[messageId]
                            .Attachments
                            .PostAsync(fileAttachment, cancellationToken: token),
                        "UploadSmallAttachment",
                        token).ConfigureAwait(false);

                    return true;
                }
                catch (Microsoft.Graph.ServiceException svcEx)
                {
                    lastSvc = svcEx;
                    // On 412 Precondition Failed, the message is read again (id and changeKey) and
                    // the post is repeated after 500 ms. A failed refresh falls through to the
                    // logging and break below.
                    if (svcEx.ResponseStatusCode == (int)HttpStatusCode.PreconditionFailed)
                    {
                        Log(file.PstFileInfo.LogPath, $"[412][Small][ATTEMPT {attempt}/{DefaultMaxRetries}] Conflict uploading '{name}' for messageId:{messageId}. Raw:{svcEx.RawResponseBody}");
                        try
                        {
                            var refreshed = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[file.MigrationInfo.UserName]
                                    .Messages[messageId]
                                    .GetAsync(requestConfig =>
                                    {
                                        requestConfig.QueryParameters.Select = new[] { "id", "changeKey" };
                                    }),
                                "RefreshMessageAfter412_Small",
                                token).ConfigureAwait(false);
                            // Keeps the old id when the refresh returned nothing.
                            messageId = refreshed?.Id ?? messageId;
                            await Task.Delay(500, token).ConfigureAwait(false);
                            continue;
                        }
                        catch (Exception refreshEx)
                        {
                            Log(file.PstFileInfo.LogPath, $"[412][Small] Refresh failed for messageId:{messageId}: {refreshEx.Message}");
                        }
                    }
                    Log(file.PstFileInfo.LogPath, $"[Small][ATTEMPT {attempt}/{DefaultMaxRetries}] Error uploading '{name}' for messageId:{messageId}: {svcEx.ResponseStatusCode} {svcEx.Message}. Raw:{svcEx.RawResponseBody}");
                    // Non-412 service errors end the loop after one logged attempt; lastSvc drives
                    // the failure report below.
                    break;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log(file.PstFileInfo.LogPath, $"[Small][ATTEMPT {attempt}/{DefaultMaxRetries}] Error uploading '{name}' for messageId:{messageId}: {ex.Message}");
                    // Non-service errors also stop at once; lastEx makes the report below mark the
                    // attachment as failed.
                    break;
                }
            }
            // Either error leads to MarkAttachmentAsFailed keyed by the source entry id, the Graph
            // message id and the attachment's PR_ATTACH_NUM value. Six 412 refreshes in a row also
            // end here, with lastSvc set.
            if (lastSvc != null)
            {
                var id = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                Log(file.PstFileInfo.LogPath, $"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {DefaultMaxRetries} attempts: {lastSvc.ResponseStatusCode} {lastSvc.Message}. Raw:{lastSvc.RawResponseBody}");
                tracker.MarkAttachmentAsFailed(mentryId, messageId, id);
            }
            else if (lastEx != null)
            {
                var id = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                Log(file.PstFileInfo.LogPath, $"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {DefaultMaxRetries} attempts: {lastEx.Message}");
                tracker.MarkAttachmentAsFailed(mentryId, messageId, id);
            }
            return false;
        }

        /// <summary>
        /// Uploads one attachment above 3,145,728 bytes through a Graph upload session in
        /// 10,485,760-byte chunks. Each of up to six attempts creates a fresh session, runs
        /// UploadAsync and, if that did not finish, one ResumeAsync. A 412 re-reads the message and
        /// repeats; other service errors wait per GetGraphResiliency; timeouts and other errors
        /// retry at once. Returns true only on a completed upload.
        /// </summary>
        private async Task<bool> UploadLargeAttachmentAsync(
       string userEmail,
       string messageId,
       string mentryId,
       MapiAttachment attachment,
       IncrementalHelper tracker,
       QueueItem file,
       Sys.Threading.CancellationToken token)
        {
            try
            {
                string name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                // Whole mebibytes for the logs, rounded down: 5,767,168 bytes gives 5.
                long sizeMb = attachment.BinaryData.Length / 1024 / 1024;

                // Describes the attachment for the session; Size is the full byte length the
                // session expects to receive.
                var attachmentItem = new AttachmentItem
                {
                    AttachmentType = AttachmentType.File,
                    Name = name,
                    Size = attachment.BinaryData.Length,
                    ContentType = attachment.MimeTag ?? "application/octet-stream"
                };

                // Keep the most recent failure so the report after the loop can pick the matching
                // message.
                Microsoft.Graph.ServiceException? lastServiceEx = null;
                Exception? lastEx = null;

                // Retry loop over the whole upload sequence
                for (int attempt = 1; attempt <= DefaultMaxRetries; attempt++)
                {
                    // Cancellation check before the try, so the per-attempt handlers below do not
                    // catch it.
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // Create (or re-create) an upload session each attempt
                        var uploadSession = await ExecuteWithRetryAsync(
                            () => _graphClient.Users[userEmail]
                                .Messages[messageId]
                                .Attachments
                                .CreateUploadSession
                                .PostAsync(new Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession.CreateUploadSessionPostRequestBody
                                {
                                    AttachmentItem = attachmentItem
                                }, cancellationToken: token),
                            $"CreateAttachmentUploadSession_Attempt{attempt}",
                            token).ConfigureAwait(false);

                        // A session without an upload URL cannot be used, so the attempt is
                        // abandoned without any delay.
                        if (uploadSession == null || string.IsNullOrWhiteSpace(uploadSession.UploadUrl))
                        {
                            Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Failed to create upload session for '{name}' (Size:{sizeMb}MB), messageId:{messageId}");
                            // loop to next attempt
                            continue;
                        }

                        // Perform the upload (streaming from memory)
                        using var stream = new MemoryStream(attachment.BinaryData, writable: false);
                        // The stream wraps the attachment bytes and is disposed at the end of each
                        // attempt. The task sends it in 10 MiB ranges, so a 25 MiB file goes up in
                        // three requests.
                        var largeTask = new Microsoft.Graph.LargeFileUploadTask<AttachmentItem>(
                            uploadSession, stream, LargeUploadChunkBytes, _graphClient.RequestAdapter);

                        // maxTries 3 is the upload task's own retry of failed chunks, nested
                        // inside ExecuteWithRetryAsync's retries of transient errors.
                        var uploadResult = await ExecuteWithRetryAsync(
                            () => largeTask.UploadAsync(maxTries: 3, cancellationToken: token),
                            $"LargeUpload_UploadAsync_Attempt{attempt}",
                            token
                        ).ConfigureAwait(false);

                        // A null or unsuccessful result falls through to one ResumeAsync on the
                        // same session.
                        if (uploadResult?.UploadSucceeded == true)
                            return true;

                        // Try to resume
                        uploadResult = await ExecuteWithRetryAsync(
                            () => largeTask.ResumeAsync(maxTries: 3, cancellationToken: token),
                            $"LargeUpload_ResumeAsync_Attempt{attempt}",
                            token
                        ).ConfigureAwait(false);

                        if (uploadResult?.UploadSucceeded == true)
                            return true;

                        // Clearing both error fields records that this attempt failed without an
                        // exception, which selects the last branch of the final report unless a
                        // later attempt throws.
                        Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Upload did not complete for '{name}' (messageId:{messageId}). Retrying...");
                        // fall through to next attempt
                        lastServiceEx = null; lastEx = null;
                    }
                    catch (Microsoft.Graph.ServiceException svcEx)
                    {
                        // Kept so the final report can show the service status and raw response
                        // body.
                        lastServiceEx = svcEx;
                        // If the message changed (412), refresh the etag by fetching the message again
                        if (svcEx.ResponseStatusCode == (int)HttpStatusCode.PreconditionFailed)
                        {
                            Log(file.PstFileInfo.LogPath, $"[412][ATTEMPT {attempt}/{DefaultMaxRetries}] Conflict for messageId:{messageId}. Refreshing message state. Raw:{svcEx.RawResponseBody}");
                            // Light backoff to let server settle
                            try
                            {
                                var msg = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[userEmail].Messages[messageId].GetAsync(requestConfig =>
                                    {
                                        requestConfig.QueryParameters.Select = new[] { "id", "changeKey" };
                                    }),
                                    "RefreshMessageAfter412",
                                    token).ConfigureAwait(false);
                                // id likely unchanged, but changeKey/etag should update; continue loop to re-create upload session
                                messageId = msg?.Id ?? messageId; // just in case
                                // A short pause before the next attempt creates a new session; a
                                // 412 gets no GetGraphResiliency delay.
                                await Task.Delay(500, token).ConfigureAwait(false);
                            }
                            catch (Exception refreshEx)
                            {
                                Log(file.PstFileInfo.LogPath, $"[412] Refresh message failed for messageId:{messageId}: {refreshEx.Message}");
                            }
                            continue; // retry creating a new upload session
                        }

                        // Logged before the backoff wait so the status is visible while the
                        // attempt sleeps.
                        Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] ServiceException during large upload for messageId:{messageId}: {svcEx.ResponseStatusCode} {svcEx.Message}. Raw:{svcEx.RawResponseBody}");

                        // Jittered delay with per-attempt backoff before the next attempt
                        var delay = GetGraphResiliency(svcEx, attempt);
                        // A cancelled delay is swallowed here; the next pass of the loop checks
                        // the token instead.
                        try { await Task.Delay(delay, token).ConfigureAwait(false); } catch { /* cancellation safe */ }
                    }
                    catch (TaskCanceledException ex)
                    when (!token.IsCancellationRequested)
                    {
                        // Cancellation while the caller's token is still live is treated as a
                        // timeout and retried immediately.
                        lastEx = ex;
                        Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Upload timed out for messageId:{messageId}: {ex.Message}. Retrying...");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is retried immediately, with no backoff.
                        lastEx = ex;
                        Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Unexpected error during large upload for messageId:{messageId}: {ex.Message}. Retrying...");
                        continue;
                    }
                }
                // The report uses whichever error the last attempts left behind: a service error,
                // another exception, or none when the upload simply did not complete.
                if (lastServiceEx != null)
                {
                    // All three branches mark the attachment failed by its PR_ATTACH_NUM value and
                    // differ only in the logged detail.
                    var id = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(mentryId, messageId, id);
                    Log(file.PstFileInfo.LogPath, $"[FAIL] Large attachment upload failed after {DefaultMaxRetries} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastServiceEx.ResponseStatusCode} {lastServiceEx.Message}. Raw:{lastServiceEx.RawResponseBody}");
                }
                else if (lastEx != null)
                {
                    var id = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(mentryId, messageId, id);
                    Log(file.PstFileInfo.LogPath, $"[FAIL] Large attachment upload failed after {DefaultMaxRetries} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastEx.Message}");
                }
                else
                {
                    var id = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(mentryId, messageId, id);
                    Log(file.PstFileInfo.LogPath, $"[FAIL] Large attachment upload failed after {DefaultMaxRetries} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB.");
                }

                return false;
            }
            catch (Exception ex)
            {
                // Reached by exceptions outside the per-attempt handling, for example while
                // reading the attachment's properties; logs and returns false.
                Log(file.PstFileInfo.LogPath, $"Large attachment upload initialization error for messageId:{messageId}, attachment:'{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}': {ex.Message}");
                return false;
            }
        }



        private const int LargeUploadChunkBytes = 10 * 1024 * 1024; // 10 MB upload chunks
        /// <summary>
        /// One shared limit: ResilientRetryHandler's retries, ExecuteWithRetryAsync's default, and
        /// the attempt count of both attachment upload loops.
        /// </summary>
        private const int DefaultMaxRetries = 6;
        /// <summary>
        /// The largest attachment the single-POST route takes, 3,145,728 bytes, and also the limit
        /// for contact attachments, which have no upload-session route.
        /// </summary>
        private const int SimpleAttachmentMaxBytes = 3 * 1024 * 1024; // 3 MB
        /// <summary>
        /// Also the group size for EWS uploads and the demo cap used throughout the migrators.
        /// </summary>
        private const int GraphBatchMaxRequests = 20; // graph limit
        private const int GraphBatchMaxBytes = 4 * 1024 * 1024; // 4MB Graph batch payload limit (POST /v1.0/$batch)
        /// <summary>
        /// After headroom, 1,966,080 bytes is the most a message or contact may be estimated at and
        /// still be batched.
        /// </summary>
        private const int GraphSingleMaxBytesInBatch = 2 * 1024 * 1024; // Largest single subrequest allowed by Graph

        /// <summary>
        /// Subtracted from both byte limits to allow for the gap between the size estimates and the
        /// serialized requests.
        /// </summary>
        private const int BatchSafetyHeadroomBytes = 128 * 1024;   // 128KB headroom to avoid boundary errors

        /// <summary>
        /// Maps an Aspose contact to a Graph contact. Missing text fields become empty strings, and
        /// each address stays null when the source has none. Up to three e-mail addresses, one
        /// business phone and one home phone are added afterwards, and RTF notes are stripped to
        /// plain text by RtfToPlainText.
        /// </summary>
        private Microsoft.Graph.Models.Contact BuildGraphContact(MapiContact mapiContact)
        {
            var graphContact = new Microsoft.Graph.Models.Contact
            {
                GivenName = mapiContact.NameInfo?.GivenName ?? string.Empty,
                Surname = mapiContact.NameInfo?.Surname ?? string.Empty,
                DisplayName = mapiContact.NameInfo?.DisplayName ?? mapiContact.Subject ?? string.Empty,
                CompanyName = mapiContact.ProfessionalInfo?.CompanyName ?? string.Empty,
                JobTitle = mapiContact.ProfessionalInfo?.Title ?? string.Empty,
                Department = mapiContact.ProfessionalInfo?.DepartmentName ?? string.Empty,
                OfficeLocation = mapiContact.ProfessionalInfo?.OfficeLocation ?? string.Empty,
                BusinessHomePage = mapiContact.PersonalInfo?.BusinessHomePage ?? string.Empty,
                SpouseName = mapiContact.PersonalInfo?.SpouseName ?? string.Empty,
                Categories = mapiContact.Categories?.ToList() ?? [],
                Children = mapiContact.PersonalInfo?.Children?.ToList() ?? [],
                EmailAddresses = [],
                BusinessPhones = [],
                HomePhones = [],
                MobilePhone = mapiContact.Telephones?.MobileTelephoneNumber ?? string.Empty,
                OtherAddress = mapiContact.PhysicalAddresses?.OtherAddress == null
                    ? null : new PhysicalAddress
                    {
                        Street = mapiContact.PhysicalAddresses.OtherAddress.Street ?? string.Empty,
                        City = mapiContact.PhysicalAddresses.OtherAddress.City ?? string.Empty,
                        State = mapiContact.PhysicalAddresses.OtherAddress.StateOrProvince ?? string.Empty,
                        CountryOrRegion = mapiContact.PhysicalAddresses.OtherAddress.Country ?? string.Empty,
                        PostalCode = mapiContact.PhysicalAddresses.OtherAddress.PostalCode ?? string.Empty
                    },
                HomeAddress = mapiContact.PhysicalAddresses?.HomeAddress == null
                    ? null : new PhysicalAddress
                    {
                        Street = mapiContact.PhysicalAddresses.HomeAddress.Street ?? string.Empty,
                        City = mapiContact.PhysicalAddresses.HomeAddress.City ?? string.Empty,
                        State = mapiContact.PhysicalAddresses.HomeAddress.StateOrProvince ?? string.Empty,
                        CountryOrRegion = mapiContact.PhysicalAddresses.HomeAddress.Country ?? string.Empty,
                        PostalCode = mapiContact.PhysicalAddresses.HomeAddress.PostalCode ?? string.Empty
                    },
                BusinessAddress = mapiContact.PhysicalAddresses?.WorkAddress == null
                    ? null : new PhysicalAddress
                    {
                        Street = mapiContact.PhysicalAddresses.WorkAddress.Street ?? string.Empty,
                        City = mapiContact.PhysicalAddresses.WorkAddress.City ?? string.Empty,
                        State = mapiContact.PhysicalAddresses.WorkAddress.StateOrProvince ?? string.Empty,
                        CountryOrRegion = mapiContact.PhysicalAddresses.WorkAddress.Country ?? string.Empty,
                        PostalCode = mapiContact.PhysicalAddresses.WorkAddress.PostalCode ?? string.Empty
                    },
            };
            // Empty or missing addresses add nothing, so EmailAddresses may stay an empty list.
            if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email1?.EmailAddress))
                graphContact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email1.EmailAddress });
            if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email2?.EmailAddress))
                graphContact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email2.EmailAddress });
            if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email3?.EmailAddress))
                graphContact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email3.EmailAddress });
            if (!string.IsNullOrEmpty(mapiContact.Telephones?.BusinessTelephoneNumber))
                graphContact.BusinessPhones.Add(mapiContact.Telephones.BusinessTelephoneNumber);
            if (!string.IsNullOrEmpty(mapiContact.Telephones?.HomeTelephoneNumber))
                graphContact.HomePhones.Add(mapiContact.Telephones.HomeTelephoneNumber);
            // The notes are sent stripped, and EstimateContactRequestSize measures the same
            // stripped text.
            if (!string.IsNullOrEmpty(mapiContact.PersonalInfo?.Notes))
                graphContact.PersonalNotes = RtfToPlainText(mapiContact.PersonalInfo.Notes);
            return graphContact;
        }
        /// <summary>
        /// Approximates the request size: 1,024 bytes of overhead, the subject, the body (HTML
        /// preferred), 64 bytes plus address and name per recipient with an address, 16 bytes plus
        /// text per category, and 256 at the end. A 2-byte subject, 1,000-byte body and two
        /// recipients with 20-byte addresses and 10-byte names give 1,024 + 2 + 1,000 + 2 × 94 +
        /// 256 = 2,470. Attachments are not counted.
        /// </summary>
        private int EstimateMessageRequestSize(MapiMessage message)
        {
            const int overhead = 1024; // HTTP + headers + json schema overhead
            int size = overhead;

            string subject = message.Subject ?? string.Empty;
            // HTML is preferred over plain text, matching the body BuildGraphMessage sends.
            string body = message.BodyHtml ?? message.Body ?? string.Empty;

            size += Encoding.UTF8.GetByteCount(subject);
            size += Encoding.UTF8.GetByteCount(body);

            var recipients = message.Recipients;
            // Recipients without an address add nothing, just as GetRecipients drops them from the
            // built message.
            foreach (var r in recipients ?? Enumerable.Empty<MapiRecipient>())
            {
                if (!string.IsNullOrEmpty(r.EmailAddress))
                {
                    size += 64; // small per-recipient overhead: json property names/quotes/commas
                    size += Encoding.UTF8.GetByteCount(r.EmailAddress);
                    if (!string.IsNullOrEmpty(r.DisplayName))
                        size += Encoding.UTF8.GetByteCount(r.DisplayName);
                }
            }

            if (message.Categories != null)
            {
                foreach (var category in message.Categories)
                {
                    size += 16;
                    size += Encoding.UTF8.GetByteCount(category);
                }
            }

            size += 256; // safety headroom for dates, importance, extended props
            return size;
        }

        /// <summary>
        /// Same idea for contacts. It adds 1,024 bytes of overhead, the UTF-8 length of every
        /// mapped string field, categories and children, the notes after RtfToPlainText, and 512
        /// bytes. A contact with only a 10-byte display name and a 12-byte subject estimates 1,024
        /// + 10 + 12 + 512 = 1,558. Attachments are not counted.
        /// </summary>
        private int EstimateContactRequestSize(MapiContact contact)
        {
            const int overhead = 1024; // HTTP + headers + JSON schema overhead
            var size = overhead;

            // Null or empty strings add nothing; ref lets the local function update the running
            // total.
            static void AddString(string s, ref int size)
            {
                if (!string.IsNullOrEmpty(s))
                    size += Encoding.UTF8.GetByteCount(s);
            }

            // Names
            AddString(contact.NameInfo?.GivenName, ref size);
            AddString(contact.NameInfo?.Surname, ref size);
            AddString(contact.NameInfo?.DisplayName, ref size);

            AddString(contact.Subject, ref size);

            // Professional info
            AddString(contact.ProfessionalInfo?.CompanyName, ref size);
            AddString(contact.ProfessionalInfo?.Title, ref size);
            AddString(contact.ProfessionalInfo?.DepartmentName, ref size);
            AddString(contact.ProfessionalInfo?.OfficeLocation, ref size);

            // Phones
            AddString(contact.Telephones?.MobileTelephoneNumber, ref size);
            AddString(contact.Telephones?.BusinessTelephoneNumber, ref size);
            AddString(contact.Telephones?.HomeTelephoneNumber, ref size);

            // Addresses
            AddString(contact.PhysicalAddresses?.HomeAddress?.Street, ref size);
            AddString(contact.PhysicalAddresses?.HomeAddress?.City, ref size);
            AddString(contact.PhysicalAddresses?.HomeAddress?.StateOrProvince, ref size);
            AddString(contact.PhysicalAddresses?.HomeAddress?.Country, ref size);
            AddString(contact.PhysicalAddresses?.HomeAddress?.PostalCode, ref size);

            AddString(contact.PhysicalAddresses?.WorkAddress?.Street, ref size);
            AddString(contact.PhysicalAddresses?.WorkAddress?.City, ref size);
            AddString(contact.PhysicalAddresses?.WorkAddress?.StateOrProvince, ref size);
            AddString(contact.PhysicalAddresses?.WorkAddress?.Country, ref size);
            AddString(contact.PhysicalAddresses?.WorkAddress?.PostalCode, ref size);

            AddString(contact.PhysicalAddresses?.OtherAddress?.Street, ref size);
            AddString(contact.PhysicalAddresses?.OtherAddress?.City, ref size);
            AddString(contact.PhysicalAddresses?.OtherAddress?.StateOrProvince, ref size);
            AddString(contact.PhysicalAddresses?.OtherAddress?.Country, ref size);
            AddString(contact.PhysicalAddresses?.OtherAddress?.PostalCode, ref size);

            // Email addresses
            AddString(contact.ElectronicAddresses?.Email1?.EmailAddress, ref size);
            AddString(contact.ElectronicAddresses?.Email2?.EmailAddress, ref size);
            AddString(contact.ElectronicAddresses?.Email3?.EmailAddress, ref size);

            // Categories
            if (contact.Categories != null)
            {
                foreach (var category in contact.Categories)
                    AddString(category, ref size);
            }

            // Children
            if (contact.PersonalInfo?.Children != null)
            {
                foreach (var child in contact.PersonalInfo.Children)
                    AddString(child, ref size);
            }

            // Personal Notes (RTF converted)
            if (!string.IsNullOrEmpty(contact.PersonalInfo?.Notes))
            {
                // Measured after RTF stripping, because BuildGraphContact sends PersonalNotes in
                // that form.
                var notes = RtfToPlainText(contact.PersonalInfo.Notes);
                size += Encoding.UTF8.GetByteCount(notes);
            }

            // Safety headroom for JSON structure, separators, dates, unicode expansion
            size += 512;

            return size;
        }


        /// <summary>
        /// Builds the Graph message posted for each source message: subject, HTML body when present
        /// or else plain text, To/Cc/Bcc, From, read state, categories and importance. It also adds
        /// legacy extended properties that carry the archive's times. folderDisplayName only
        /// decides whether the extra integer property is added.
        /// </summary>
        private GraphMessage BuildGraphMessage(MapiMessage message, string folderDisplayName, string userEmail)
        {
            // Converted to UTC and written in the round-trip "o" format, since the extended
            // property values below are sent as strings.
            var sentDate = message.DeliveryTime.ToUniversalTime().ToString("o");
            // An unset submit time (DateTime.MinValue) reuses the delivery time, so both time
            // properties always carry a value.
            var clientSentDate = message.ClientSubmitTime == DateTime.MinValue
                ? sentDate
                : message.ClientSubmitTime.ToUniversalTime().ToString("o");

            var graphMessage = new GraphMessage
            {
                Subject = message.Subject ?? "(No Subject)",
                Body = new ItemBody
                {
                    ContentType = !string.IsNullOrEmpty(message.BodyHtml) ? BodyType.Html : BodyType.Text,
                    Content = !string.IsNullOrEmpty(message.BodyHtml) ? message.BodyHtml : (message.Body ?? "")
                },
                ToRecipients = GetRecipients(message, MapiRecipientType.MAPI_TO).Select(r => new Recipient { EmailAddress = r }).ToList(),
                CcRecipients = GetRecipients(message, MapiRecipientType.MAPI_CC).Select(r => new Recipient { EmailAddress = r }).ToList(),
                BccRecipients = GetRecipients(message, MapiRecipientType.MAPI_BCC).Select(r => new Recipient { EmailAddress = r }).ToList(),
                From = new Recipient { EmailAddress = GetSender(message, userEmail) },
                IsRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                Importance = Microsoft.Graph.Models.Importance.Normal,
                SingleValueExtendedProperties =
                [
                    new SingleValueLegacyExtendedProperty
                    {
                        // sentDate is written to the 0x0E06 SystemTime tag and clientSentDate to
                        // the 0x0039 tag.
                        Id = "SystemTime 0x0E06",
                        Value = sentDate
                    },
                    new SingleValueLegacyExtendedProperty
                    {
                        Id = "SystemTime 0x0039",
                        Value = clientSentDate
                    }
                ],
                Categories = [.. (message.Categories ?? Enumerable.Empty<string>())]
            };

            // Set message flags if not a Drafts folder
            if (!folderDisplayName.Equals("Drafts", StringComparison.OrdinalIgnoreCase))
                graphMessage.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
                {
                    Id = "Integer 0x0E07",
                    Value = "4"
                });

            // Handle high importance
            var importance = message.GetPropertyInt32(MapiPropertyTag.PR_IMPORTANCE);
            // PR_IMPORTANCE 2 maps to High and 0 to Low; 1 or any other value keeps the Normal set
            // above.
            if (importance == 2)
                graphMessage.Importance = Microsoft.Graph.Models.Importance.High;

            // retain low importance
            else if (importance == 0)
                graphMessage.Importance = Microsoft.Graph.Models.Importance.Low;
            return graphMessage;
        }

        /// <summary>
        /// Parses PR_TRANSPORT_MESSAGE_HEADERS into name/value pairs. A line starting with a space
        /// or tab is appended to the previous header's value, and other lines split at the first
        /// colon. "Subject: Hi" followed by a tab-indented "there" yields Subject = "Hi there".
        /// </summary>
        private List<InternetMessageHeader> GetInternetHeaders(MapiMessage message)
        {
            var headers = new List<InternetMessageHeader>();
            foreach (var prop in message.Properties)
            {
                if (prop.Key == MapiPropertyTag.PR_TRANSPORT_MESSAGE_HEADERS)
                {
                    var value = prop.Value?.GetString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        using var reader = new StringReader(value);
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // A continuation line before any header has been read is treated as an
                            // ordinary line.
                            if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                            {
                                headers[headers.Count - 1].Value += " " + line.Trim();
                                continue;
                            }
                            // idx > 0 drops lines without a colon and lines that start with one.
                            var idx = line.IndexOf(':');
                            if (idx > 0)
                            {
                                var name = line.Substring(0, idx).Trim();
                                var val = line.Substring(idx + 1).Trim();
                                headers.Add(new InternetMessageHeader { Name = name, Value = val });
                            }
                        }
                    }
                }
            }
            return headers;
        }

        /// <summary>
        /// Disposes the Graph client given to the constructor and the EWS helper, and drops the EWS
        /// service. The static credential stays in place.
        /// </summary>
        public void Dispose()
        {
            _graphClient?.Dispose();
            _graphClient = null;
            _ewsHelper?.Dispose();
            _ewsHelper = null;
            _ewsService = null;
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Set by the constructor; disposed and set to null by Dispose.
        /// </summary>
        private GraphServiceClient _graphClient;
        /// <summary>
        /// Created together by EnsureEWSService and shared by all EWS migrators of this instance.
        /// </summary>
        private BulkEWSOfficeHelper _ewsHelper;
        private ExchangeService _ewsService;
        /// <summary>
        /// Replaced by each MigrateFolder call; its producer writes to it and its consumer reads
        /// from it.
        /// </summary>
        private Channel<(MapiMessage message, int estimatedSize, string EntryId, string FolderId, string FolderName, int Index, int RetryCount)> ChannelGlobal;
        /// <summary>
        /// Carries failed single posts from MigrateFolder's consumer back to its producer, each
        /// with its RetryCount raised by one. It is drained at the end of every MigrateFolder call.
        /// </summary>
        private readonly ConcurrentQueue<(MapiMessage message, int estimatedSize, string EntryId, string FolderId, string FolderName, int Index, int RetryCount)> _retryQueue = new();
        /// <summary>
        /// Decides what ExecuteWithRetryAsync and MigrateContactsBatch retry: status 429, 503 or
        /// 504, a 403 whose message mentions applicationThrottled, and any status whose message
        /// contains IncomingBytes limit, TooManyRequests, Throttled or temporarily unavailable,
        /// ignoring case.
        /// </summary>
        internal static bool IsTransient<T>(ServiceException ex)
        {
            var code = ex.ResponseStatusCode;
            var msg = ex.Message ?? string.Empty;

            // Core Graph signals
            if (code is 429 or 503 or 504) return true;

            // Some throttling/backpressure arrives as 403 with distinctive reason strings
            if (code == 403 && msg.Contains("applicationThrottled", StringComparison.OrdinalIgnoreCase))
                return true;
            // This and the checks below apply to any status code, not only 403.
            if (msg.Contains("IncomingBytes limit", StringComparison.OrdinalIgnoreCase))
                return true;
            if (msg.Contains("TooManyRequests", StringComparison.OrdinalIgnoreCase)
              || msg.Contains("Throttled", StringComparison.OrdinalIgnoreCase)
              || msg.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
        /// <summary>
        /// Numeric Retry-After seconds, capped at 120, so "300" gives two minutes. Without the
        /// header the wait is 2^(attempt + 1) seconds capped at 60: 2, 4, 8, 16, 32 and 60 s for
        /// attempts 0 to 5. HTTP-date values are not parsed here and fall through to the backoff.
        /// </summary>
        internal static TimeSpan GetRetryAfter<T>(Microsoft.Graph.ServiceException ex, int attempt)
        {
            // Respect Retry-After if present (seconds)
            if (ex.ResponseHeaders != null &&
                ex.ResponseHeaders.TryGetValues("Retry-After", out var vals) && vals != null)
            {
                // Only the first header value is considered.
                var retryAfterStr = vals.FirstOrDefault();
                if (int.TryParse(retryAfterStr, out var seconds) && seconds >= 0)
                {
                    // Cap server hint so a single request can't stall forever due to mis-set header
                    return TimeSpan.FromSeconds(Math.Min(120, seconds));
                }
            }

            // No hint: exponential backoff (capped at 60s)
            return TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt + 1)));
        }
        /// <summary>
        /// Delay between large-upload attempts. It uses numeric Retry-After capped at 120 s, or a
        /// future HTTP date with no cap, or else 250 ms × 2^attempt (exponent at most 10) plus
        /// 100–399 ms of jitter, capped at 30 s. Attempt 1 waits 600–899 ms, attempt 6 about
        /// 16.1–16.4 s, and attempt 7 would pass 30 s and be cut.
        /// </summary>
        internal static TimeSpan GetGraphResiliency(Microsoft.Graph.ServiceException ex, int attempt)
        {
            try
            {
                // 1) Respect Retry-After if present
                if (ex.ResponseHeaders != null &&
                    ex.ResponseHeaders.TryGetValues("Retry-After", out var vals))
                {
                    var retryAfter = vals.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(retryAfter))
                    {
                        // Numeric seconds
                        if (int.TryParse(retryAfter, out var seconds) && seconds >= 0)
                        {
                            // Cap server hint so a single request can't stall forever due to mis-set header
                            return TimeSpan.FromSeconds(Math.Min(120, seconds));
                        }

                        // HTTP-date
                        if (DateTimeOffset.TryParse(retryAfter, out var date))
                        {
                            // A date already in the past falls through to the jittered backoff.
                            var wait = date - DateTimeOffset.UtcNow;
                            if (wait > TimeSpan.Zero)
                                return wait;
                        }
                    }
                }
            }
            catch
            {
                // fall through to jittered backoff
            }

            // 2) No (or unusable) Retry-After -> exponential backoff with jitter
            var rnd = new Random();
            int jitterMs = rnd.Next(100, 400);              // 0.1-0.4s
            var baseMs = Math.Pow(2, Math.Min(10, attempt)); // cap exponent growth
            var calcMs = Math.Min(30_000, (int)(baseMs * 250) + jitterMs); // cap each delay at 30s
            return TimeSpan.FromMilliseconds(calcMs);
        }
        /// <summary>
        /// Substring match ignoring case, so any name containing one of these entries, such as "Old
        /// Conflicts", is treated as a system folder and skipped.
        /// </summary>
        public bool IsSystemFolder(string folderName) =>
            new[] { "RSS Feeds", "Quick Step Settings", "Suggested Contacts", "Conversation Action Settings", "Search Folders", "Sync Issues", "Local Failures", "Server Failures", "Conflicts" }
            .Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Whole-name match ignoring case: "Tasks" matches, "My Tasks" does not.
        /// </summary>
        public bool IsSpecialSystemFolder(string folderName) =>
            new[] { "Calendar", "Contacts", "Tasks", "Notes", "Journal" }.Contains(folderName, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Removes backslash control words made of letters and digits, and all braces, then trims:
        /// "{\rtf1\ansi Hello}" becomes "Hello". Empty input and a regex failure both return an
        /// empty string.
        /// </summary>
        private string RtfToPlainText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return string.Empty;
            try
            {
                // Simple regex-based stripping of common RTF control words
                string plainText = Regex.Replace(rtf, @"\\[a-zA-Z0-9]+|[{}]", string.Empty);
                return plainText.Trim();
            }
            catch
            {
                return string.Empty; // Fallback to empty string on failure
            }
        }
    }
}
