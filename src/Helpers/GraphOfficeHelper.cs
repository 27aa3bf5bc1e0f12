/*
 * Retries mail migration into Microsoft Graph mailboxes. Messages held as MAPI objects are
 * re-posted to their target folders through Graph JSON batches, and their file attachments are
 * uploaded afterwards. MigrateFailedBatch reports each outcome to the IncrementalHelper tracker
 * and pushes anything transient back onto the shared _retryQueue with its attempt count raised by
 * one. Attachments larger than SimpleAttachmentMaxBytes take a large-upload path, and smaller ones
 * go out as a single POST whose failures are recorded in the tracker. The public
 * UploadFailedAttachmentsAsync later replays those recorded attachment failures from an OLM store,
 * and HistoryInfo counters are changed through the Avalonia UI dispatcher.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;

using RalmeRex.Models;
using RalmeRex.ViewModels;

using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Users.Item.Messages.Item;
using Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession;
using Microsoft.Graph.Users.Item.MailFolders.Item.ChildFolders;
using Microsoft.Graph.Users.Item.MailFolders.Item.Messages;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Posts a prepared batch of messages and returns how many were migrated and how many
        /// failed for good. Items sent back to the retry queue count as neither, so success plus
        /// failed can be less than the batch size.
        /// </summary>
        private async Task<(int success, int failed)> MigrateFailedBatch(List<(MapiMessage mapi, int estimatedBytes, string entryId, string folderId, string folderName, int index, int attempt)> preparedBatch, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0;
            // A null or empty batch returns (0, 0) without touching Graph or the tracker.
            if (preparedBatch == null || preparedBatch.Count == 0)
                return (success, failed);

            // Used only in log messages, so every item in the batch is logged under the first
            // item's folder name.
            string folderDisplayName = preparedBatch[0].folderName;
        try
        {
                // The collection splits steps into Graph batch requests of at most
                // GraphBatchMaxRequests each, so a larger prepared batch is still sent through the
                // one PostAsync call below.
                var batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);

                // Request ids are generated by the collection, so these two maps are the only link
                // from a batch sub-response back to its source item and to whether it needs an
                // attachment pass.
                var requestIdToContext = new Dictionary<string, (MapiMessage mapi, int estimatedBytes, string entryId, string folderId, string folderName, int index, int attempt)>(preparedBatch.Count);
                var requestIdToHasAttachments = new Dictionary<string, bool>(preparedBatch.Count);

                foreach (var item in preparedBatch)
                {
                    // Cancellation here stops before anything is posted; the outer handler
                    // rethrows it.
                    token.ThrowIfCancellationRequested();
                    var graphMessage = BuildGraphMessage(item.mapi, item.folderName);
                    var postReqInfo = _graphClient
                        .Users[history.UserEmail]
                        .MailFolders[item.folderId]
                        .Messages
                        .ToPostRequestInformation(graphMessage);
                    // The source entry id is used as the idempotency key, so every attempt for the
                    // same item carries the same key.
                    postReqInfo.Headers.Add("Idempotency-Key", item.entryId);

                    string requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(postReqInfo);
                    requestIdToContext[requestId] = item;
                    // Decided before posting because a message with attachments needs a second
                    // step after creation, and that step needs the created message's id from the
                    // response.
                    requestIdToHasAttachments[requestId] = item.mapi.Attachments != null && item.mapi.Attachments.Count > 0;
                }

                BatchResponseContentCollection batchResponse = null;
        try
        {
                // Any exception that survives ExecuteWithRetryAsync's own retries, cancellation
                // included, is swallowed here and leaves batchResponse null.
                batchResponse = await ExecuteWithRetryAsync(
                    () => _graphClient.Batch.PostAsync(batchRequestContentCollection, cancellationToken: token),
                    operation: "PostBatchRequest",
                    token: token
                ).ConfigureAwait(false);
        }
        catch {  }

        // With no response nothing is known about any item, so each one is re-enqueued with
        // attempt + 1 and the method returns (0, 0).
        if (batchResponse == null)
        {
            foreach (var kv in requestIdToContext)
            {
                var ctx = kv.Value;
                _retryQueue.Enqueue((ctx.mapi, ctx.estimatedBytes, ctx.entryId, ctx.folderId, ctx.folderName, ctx.index, ctx.attempt + 1));
            }
            return (success, failed);
        }

        // If the status codes cannot be read, the map stays null and every item falls through to
        // fetching its own response below.
        Dictionary<string, HttpStatusCode> statusCodes = null;
        try
        {
                statusCodes = await ExecuteWithRetryAsync(
                    () => batchResponse.GetResponsesStatusCodesAsync(),
                    operation: "FetchBatchStatusCodes",
                    token: token
                ).ConfigureAwait(false);
        }
        catch { }

        foreach (var kv in requestIdToContext)
        {
            var requestId = kv.Key;
            var (mapi, estimatedBytes, entryId, folderId, folderName, idx, attempt) = kv.Value;
            try
            {
                token.ThrowIfCancellationRequested();

                // Stays null when the status map is missing or has no entry for this request id.
                int? subStatus = null;
                if (statusCodes != null && statusCodes.TryGetValue(requestId, out var httpStatus))
                {
                    subStatus = (int)httpStatus;
                }

                bool hasAttachments = requestIdToHasAttachments[requestId];

                // A 2xx sub-response for a message without attachments needs nothing more, so its
                // body is never deserialized.
                if (subStatus is >= 200 and < 300 && hasAttachments == false)
                {
                    // The count is raised through the dispatcher because HistoryInfo is changed on
                    // the UI thread everywhere in this code.
                    tracker.MarkAsProcessed(entryId, "S", null);
                    success++;
                    tracker.ClearFailedMessagesAfterSuccess(entryId);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        history.RetryFailedCount++;
                    }, DispatcherPriority.Background, token);

                    continue;
                }

                // A null subStatus matches neither relational pattern, so an unknown status skips
                // this branch. For example, 404 is re-enqueued at once, while 429, 503 or 504
                // first waits two seconds, which also delays every item after it in this loop.
                if (subStatus is < 200 or >= 300)
                {
                    if (subStatus == (int)HttpStatusCode.TooManyRequests || subStatus == (int)HttpStatusCode.ServiceUnavailable || subStatus == (int)HttpStatusCode.GatewayTimeout)
                    {
                        await Task.Delay(2000, token);
                    }
                    _retryQueue.Enqueue((mapi, estimatedBytes, entryId, folderId, folderName, idx, attempt + 1));
                    continue;
                }

                Message messageResponse = null;
                try
                {
                    // Both the 2xx-with-attachments case and the unknown-status case reach this
                    // point. The deserialized Message supplies the id that attachments are posted
                    // to.
                    messageResponse = await ExecuteWithRetryAsync(
                        () => batchResponse.GetResponseByIdAsync<Message>(requestId),
                        operation: "FetchMessageByReqId",
                        token: token
                    ).ConfigureAwait(false);
                }
                catch {  }

                // Without a message body there is no id for attachments, so the item is
                // re-enqueued rather than counted.
                if (messageResponse == null)
                {
                    _retryQueue.Enqueue((mapi, estimatedBytes, entryId, folderId, folderName, idx, attempt + 1));
                    continue;
                }

                if (hasAttachments)
                {
                    // Inline attachments and ones without data are skipped, matching the filter in
                    // UploadMessageAttachmentsAsync.
                    foreach (var att in mapi.Attachments.Where(x => x?.BinaryData != null && x.BinaryData.Length > 0 && !x.IsInline))
                    {
                        // a failed attachment is logged and recorded for its own retry; the message itself is migrated
                        try { await UploadFailedAttachmentsAsync(messageResponse.Id, att, entryId, history, tracker, token); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { }
                    }
                }

                tracker.MarkAsProcessed(entryId, "S", null);
                success++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    history.RetryFailedCount++;
                }, DispatcherPriority.Background, token);
                tracker.ClearFailedMessagesAfterSuccess(entryId);
                // Releases the deserialized message before the next item is handled.
                messageResponse = null;
            }
            catch (ServiceException sex)
            {
                // Only this item is affected; the loop continues with the next request id.
                Log($"[##] Failed to process message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {idx} in folder '{folderDisplayName}': {sex.Message} : [{sex?.ResponseStatusCode}]{sex?.RawResponseBody}");

                // Throttling and gateway errors wait for Retry-After when it is a positive whole
                // number of seconds, and otherwise for two seconds. A header of 5 gives 5000 ms,
                // while 0 or a date value keeps 2000 ms.
                if (sex.ResponseStatusCode == (int)HttpStatusCode.TooManyRequests || sex.ResponseStatusCode == (int)HttpStatusCode.ServiceUnavailable || sex.ResponseStatusCode == (int)HttpStatusCode.GatewayTimeout)
                {
                    var wait = 2000;
                    if (sex.ResponseHeaders != null && sex.ResponseHeaders.TryGetValues("Retry-After", out var vals))
                    {
                        if (int.TryParse(vals.FirstOrDefault(), out var s) && s > 0) wait = s * 1000;
                    }
                    await Task.Delay(wait, token);

                    _retryQueue.Enqueue((mapi, estimatedBytes, entryId, folderId, folderName, idx, attempt + 1));
                    continue;
                }
                // Any other service error is final for this item: it is counted as failed and
                // recorded with its folder id.
                failed++;
                tracker.MarkAsProcessed(entryId, "F", folderId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other errors are also final. Cancellation is excluded so that it reaches the
                // outer handler and is rethrown.
                failed++;
                tracker.MarkAsProcessed(entryId, "F", folderId); 
                var sex = ex as ServiceException;
                Log($"[$] Failed to process message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Folder Id: {folderId}, Index: {idx} in folder '{folderDisplayName}': {ex.Message} : [{sex?.ResponseStatusCode}]{sex?.RawResponseBody}");
            }
        }

        // Clearing the maps drops the MapiMessage references they hold once every item has been
        // settled.
        requestIdToContext.Clear();
        requestIdToHasAttachments?.Clear();
        statusCodes?.Clear();
        batchRequestContentCollection = null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes to the caller; items not yet handled are neither re-enqueued
                // nor marked.
                throw;
            }
            catch (Exception ex)
            {
                // The Retry-After value is parsed only for the log line; no delay happens here.
                int wait = 2000;
                if (ex is ServiceException sexFail && sexFail.ResponseHeaders != null && sexFail.ResponseHeaders.TryGetValues("Retry-After", out var vals))
                {
                    if (int.TryParse(vals.FirstOrDefault(), out var s) && s > 0) wait = s * 1000;
                    Log($"Batch post error (prebuilt): {ex.Message}:[{sexFail.ResponseStatusCode}] (Retry-After:{wait / 1000}s) {sexFail.RawResponseBody}");
                }
                else
                {
                    Log($"Batch post error (prebuilt): {ex.Message}");
                }

                // Every prepared item goes back on the retry queue with attempt + 1, and nothing
                // is marked failed on this path.
                foreach (var (mapi, estimatedBytes, entryId, folderId, folderName, index, attempt) in preparedBatch)
                {
                    _retryQueue.Enqueue((mapi, estimatedBytes, entryId, folderId, folderName, index, attempt + 1));
                }
            }

            // Clear empties the caller's own list, so the batch cannot be reused after this call;
            // the null assignment affects only the local parameter.
            preparedBatch.Clear();
            preparedBatch.TrimExcess();
            preparedBatch = null;

            return (success, failed);
        }
        /// <summary>
        /// Uploads each real attachment of a newly created message to viewModel.TargetMailbox,
        /// choosing the path by size. Errors are logged per attachment and never thrown, so one bad
        /// attachment stops neither the rest nor the message.
        /// </summary>
        private async Task UploadMessageAttachmentsAsync(string messageId, MapiMessage mapi, string folderDisplayName, string entryId, int index, IncrementalHelper tracker, CancellationToken token)
        {
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return;

            foreach (var att in mapi.Attachments)
            {
                // Null entries, empty payloads and inline attachments are skipped.
                if (att?.BinaryData == null || att.BinaryData.Length == 0 || att.IsInline)
                    continue;

                try
                {
                    // A payload of exactly SimpleAttachmentMaxBytes still uses the single POST;
                    // only larger payloads take the large-attachment path.
                    if (att.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        await UploadLargeAttachmentAsync(viewModel.TargetMailbox, messageId, entryId, att, tracker, token).ConfigureAwait(false);
                    }
                    else
                    {
                        // A false result from UploadSmallAsync is not an exception, because that
                        // method has already logged the failure and recorded it in the tracker.
                        await UploadSmallAsync(att, messageId, entryId, tracker, token).ConfigureAwait(false);
                    }
                }
                catch (ServiceException sex)
                {
                    Log($"Failed to upload attachment '{att.DisplayName ?? att.LongFileName ?? "attachment"}' for message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {index} in folder '{folderDisplayName}': {sex.ResponseStatusCode} {sex.Message}");
                }
                catch (Exception ex)
                {
                    Log($"Failed to upload attachment '{att.DisplayName ?? att.LongFileName ?? "attachment"}' for message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {index} in folder '{folderDisplayName}': {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Replays attachment uploads recorded as failed, rebuilding each attachment from the OLM
        /// store and posting it to the message id saved with the record.
        /// IsFailedAttachmentProcessing stays true for the whole run and is reset in finally, even
        /// on cancellation or error.
        /// </summary>
        public async Task UploadFailedAttachmentsAsync(OlmStorage olm, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            history.IsFailedAttachmentProcessing = true;
            try
            {
            // Materialized first, so tracker records cleared inside the loop do not change what is
            // iterated.
            var failedAttachments = tracker.EnumerateFailedAttachments().ToList();

            if (failedAttachments.Count == 0)
            {
                Log($"No failed attachments found for retry.");
                return;
            }

            int success = 0, failed = 0;

            foreach (var kv in failedAttachments)
            {
                token.ThrowIfCancellationRequested();
                var entryId = kv.entryId;
                var value = kv.value;

                // A record needs at least three colon-separated parts: the second is the target
                // message id and the third is the attachment number, while the first is not read.
                // A value such as "a:b:2" gives mailId "b" and attNum "2".
                var parts = value.Split(':');
                if (parts.Length < 3)
                {
                    Log($"[SKIP] Invalid failed attachment entry: {value}");
                    continue;
                }

                string mailId = parts[1];
                string attNum = parts[2];

                MapiMessage mapi;
                try
                {
                    // An extraction failure counts as failed but leaves the record in the tracker,
                    // so a later run can try again.
                    mapi = olm.ExtractMapiMessage(entryId);
                }
                catch (Exception ex)
                {
                    failed++;
                    Log($"[ERROR] Failed to extract PST message for EntryId={entryId}: {ex.Message}");
                    continue;
                }

                // Matches on the string form of PR_ATTACH_NUM, which is the same form the
                // small-upload paths pass to the tracker when they record a failure.
                var attachment = mapi.Attachments.FirstOrDefault(a =>
                    a.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString() == attNum);

                if (attachment == null)
                {
                    failed++;
                    Log($"[ERROR] Attachment #{attNum} not found in message {mapi.Subject}");
                    continue;
                }

                try
                {
                    // The private overload throws when the upload does not complete, so reaching
                    // the next line means the upload reported success.
                    await UploadFailedAttachmentsAsync(mailId, attachment, entryId, history, tracker, token);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        history.RetryAttachFailedCount++;
                    }, DispatcherPriority.Background, token);
                    // The record is cleared only after success. A failed retry keeps its record
                    // and may add another one through the small-upload path.
                    tracker.ClearFailedAttachmentsAfterSuccess(entryId);
                    Log($"[RETRY-SUCCESS] Attachment {attachment.DisplayName ?? attNum} uploaded for EntryId={entryId}");
                    success++;
                }
                catch (Exception ex)
                {
                    Log($"[RETRY-FAIL] Could not upload attachment {attNum} for EntryId={entryId}: {ex.Message}");
                    failed++;
                }
            }

            Log($"[RETRY-ATTACHMENTS] Completed retry: success={success}, failed={failed}");
            }
            finally
            {
            history.IsFailedAttachmentProcessing = false;
            }
        }
        /// <summary>
        /// Sends one attachment to history.UserEmail, choosing the path by size, and turns a false
        /// result into an InvalidOperationException. Every error is logged and rethrown; the public
        /// caller counts it, while MigrateFailedBatch swallows it.
        /// </summary>
        private async Task UploadFailedAttachmentsAsync(string messageId, MapiAttachment attachment, string entryId, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            if (attachment == null)
                return;

            try
            {
                bool uploaded;
                if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                {
                    uploaded = await UploadFailedLargeAttachmentAsync(history.UserEmail, messageId, entryId, attachment, history, tracker, token).ConfigureAwait(false);
                }
                else
                {
                    uploaded = await UploadFailedSmallAsync(history.UserEmail, attachment, messageId, entryId, history, tracker, token).ConfigureAwait(false);
                }
                // The InvalidOperationException is caught just below by the general handler,
                // logged again and rethrown.
                if (!uploaded)
                    throw new InvalidOperationException($"Attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' upload did not complete.");
            }
            catch (ServiceException sex)
            {
                Log($"[RETRY-FAIL] Attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for messageId '{messageId}', Entry Id: {entryId}: {sex.ResponseStatusCode} {sex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                Log($"Failed to upload attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for messageId '{messageId}', Entry Id: {entryId}: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Posts one attachment as a FileAttachment to the message in viewModel.TargetMailbox and
        /// returns true on success. A 412 leads to a re-read of the message and another try, up to
        /// six tries in all; any other error stops the loop at once. On failure it logs, records
        /// the attachment number in the tracker against the message id in use, and returns false
        /// instead of throwing, although cancellation still throws.
        /// </summary>
        private async Task<bool> UploadSmallAsync(MapiAttachment att, string messageId, string mentryId, IncrementalHelper tracker, CancellationToken token)
        {
            string name = att.DisplayName ?? att.LongFileName ?? "attachment";
            int attempt = 0;
            const int maxAttempts = 6;
            ServiceException lastSvc = null;
            Exception lastEx = null;

            while (attempt < maxAttempts)
            {
                attempt++;
                token.ThrowIfCancellationRequested();

                try
                {
                    // The object is rebuilt on each attempt. The MIME type falls back to
                    // application/octet-stream, and the OData type is set explicitly so the body
                    // is read as a file attachment.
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

                    // ExecuteWithRetryAsync applies its own retries inside each of these attempts.
                    await ExecuteWithRetryAsync(
                        () => _graphClient.Users[viewModel.TargetMailbox].Messages[messageId].Attachments.PostAsync(fileAttachment, requestConfiguration: default, cancellationToken: token),
                        operation: "UploadSmallAttachment", token: token
                    ).ConfigureAwait(false);

                    return true; 
                }
                catch (ServiceException sex)
                {
                    lastSvc = sex;
                    // On 412 the message is re-read with only id and changeKey, its id replaces
                    // messageId when one is returned, and the loop tries again after 500 ms.
                    // Trace: attempt 1 returns 412, the refresh succeeds, and attempt 2 posts and
                    // returns true.
                    if (sex.ResponseStatusCode == 412)
                    {
                        Log($"[412][Small][ATTEMPT {attempt}/{maxAttempts}] Conflict uploading '{name}' for messageId:{messageId}. Raw:{sex.RawResponseBody}");
                        bool refreshFailed = false;
                        try
                        {
                            var refreshed = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[viewModel.TargetMailbox].Messages[messageId].GetAsync(requestConfig =>
                                {
                                    requestConfig.QueryParameters.Select = new[] { "id", "changeKey" };

                                }, default),
                                operation: "RefreshMessageAfter412_Small", token: token
                            ).ConfigureAwait(false);

                            messageId = refreshed?.Id ?? messageId;
                            await Task.Delay(500, token).ConfigureAwait(false);
                        }
                        catch (Exception refreshEx)
                        {
                            Log($"[412][Small] Refresh failed for messageId:{messageId}: {refreshEx.Message}");
                            refreshFailed = true;
                        }
                        // A failed refresh falls through to the generic log below and ends the
                        // loop with lastSvc set.
                        if (!refreshFailed)
                            continue; 
                    }

                    Log($"[Small][ATTEMPT {attempt}/{maxAttempts}] Error uploading '{name}' for messageId:{messageId}: {sex.ResponseStatusCode} {sex.Message}. Raw:{sex.RawResponseBody}");
                    // Errors other than 412 are not retried at this level.
                    break; 
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log($"[Small][ATTEMPT {attempt}/{maxAttempts}] Error uploading '{name}' for messageId:{messageId}: {ex.Message}");
                    break; 
                }
            }
            // lastSvc is still set after six 412 attempts whose refreshes all succeeded, so that
            // case is recorded as failed too. A ServiceException from an earlier attempt takes
            // precedence over a later non-service error.
            if (lastSvc != null)
            {
                var attNum2 = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                Log($"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {maxAttempts} attempts: {lastSvc.ResponseStatusCode} {lastSvc.Message}. Raw:{lastSvc.RawResponseBody}");
                // When the tracker is null the failure is only logged.
                tracker?.MarkAttachmentAsFailed(mentryId, messageId, attNum2);
            }
            else if (lastEx != null)
            {
                var attNum2 = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                Log($"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {maxAttempts} attempts: {lastEx.Message}");
                tracker?.MarkAttachmentAsFailed(mentryId, messageId, attNum2);
            }
            return false;
        }
        /// <summary>
        /// Follows the same retry rules as UploadSmallAsync but posts to the userEmail argument and
        /// re-reads the message under history.UserEmail after a 412. Here the tracker is called
        /// directly, so it must not be null.
        /// </summary>
        private async Task<bool> UploadFailedSmallAsync(string userEmail, MapiAttachment att, string messageId, string mentryId, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            string name = att.DisplayName ?? att.LongFileName ?? "attachment";
            int attempt = 0;
            const int maxAttempts = 6;
            ServiceException? lastSvc = null;
            Exception? lastEx = null;

            while (attempt < maxAttempts)
            {
                attempt++;
                token.ThrowIfCancellationRequested();

                try
                {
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

                    await ExecuteWithRetryAsync(
                        () => _graphClient.Users[userEmail].Messages[messageId].Attachments.PostAsync(fileAttachment, requestConfiguration: default, cancellationToken: token),
                        operation: "UploadSmallAttachment", token: token
                    ).ConfigureAwait(false);

                    return true;
                }
                catch (ServiceException sex)
                {
                    lastSvc = sex;
                    if (sex.ResponseStatusCode == 412)
                    {
                        Log($"[412][Small][ATTEMPT {attempt}/{maxAttempts}] Conflict uploading '{name}' for messageId:{messageId}. Raw:{sex.RawResponseBody}");
                        bool refreshFailed = false;
                        try
                        {
                            var refreshed = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[history.UserEmail].Messages[messageId].GetAsync(requestConfig =>
                                {
                                    requestConfig.QueryParameters.Select = new[] { "id", "changeKey" };

                                }, default),
                                operation: "RefreshMessageAfter412_Small", token: token
                            ).ConfigureAwait(false);

                            // The refreshed id, if any, is used by the next attempt and by any
                            // failure record written below.
                            messageId = refreshed?.Id ?? messageId;
                            await Task.Delay(500, token).ConfigureAwait(false);
                        }
                        catch (Exception refreshEx)
                        {
                            Log($"[412][Small] Refresh failed for messageId:{messageId}: {refreshEx.Message}");
                            refreshFailed = true;
                        }
                        if (!refreshFailed)
                            continue;
                    }

                    Log($"[Small][ATTEMPT {attempt}/{maxAttempts}] Error uploading '{name}' for messageId:{messageId}: {sex.ResponseStatusCode} {sex.Message}. Raw:{sex.RawResponseBody}");
                    break;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log($"[Small][ATTEMPT {attempt}/{maxAttempts}] Error uploading '{name}' for messageId:{messageId}: {ex.Message}");
                    break; 
                }
            }
            // A failure here records the attachment in the tracker again, and the caller then
            // throws because this method returned false.
            if (lastSvc != null)
            {
                var attNum2 = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                Log($"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {maxAttempts} attempts: {lastSvc.ResponseStatusCode} {lastSvc.Message}. Raw:{lastSvc.RawResponseBody}");
                tracker.MarkAttachmentAsFailed(mentryId, messageId, attNum2);
            }
            else if (lastEx != null)
            {
                var attNum2 = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                Log($"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {maxAttempts} attempts: {lastEx.Message}");
                tracker.MarkAttachmentAsFailed(mentryId, messageId, attNum2);
            }
            return false;
        }
    }
}
