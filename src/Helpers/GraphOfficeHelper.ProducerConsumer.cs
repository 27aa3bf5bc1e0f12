/*
 * Copies messages from an OLM folder into a Graph mailbox folder through a producer/consumer
 * channel. ProducerAsync enumerates the source folder, skips messages already migrated or outside
 * the date range, extracts each one, estimates its request size and writes a tuple into
 * ChannelGlobal. ConsumerAsync posts large or often-retried items one by one and groups the rest
 * into batches within request and byte limits. Failed items come back through _retryQueue, which
 * only the producer drains. The inFlight counter is raised before each channel write and lowered
 * when an item finishes, so the producer knows when no more retries can appear.
 */
using Avalonia.Threading;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        OlmStorage olm;
        OlmFolder OlmFolder;
        /// <summary>
        /// Decides whether an entry id was already migrated and records each outcome under a status
        /// letter.
        /// </summary>
        IncrementalHelper tracker { get; set; }
        string targetFolderId;
        /// <summary>
        /// Run totals shared by producer and consumer, updated with Interlocked or read with
        /// Volatile.
        /// </summary>
        int success;
        int failed;
        int alreadyMigrated;
        int skipped;
        /// <summary>
        /// Milliseconds to pause after each flushed batch; zero or less means no pause.
        /// </summary>
        int batchDelay;
        /// <summary>
        /// Items written to the channel that have not yet been posted, flushed or dropped.
        /// </summary>
        int inFlight;

        async Task ProducerAsync(int maxRequests, int maxBatchBytes, int maxSingleBytes, CancellationToken token)
        {
            // Sequence number for new messages, so the first one enqueued gets index 1; requeued
            // items keep their original index.
            int maxIndex = 0;
            try
            {
                foreach (var info in OlmFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();

                    // Requeue failed messages into the channel
                    while (_retryQueue.TryDequeue(out (MapiMessage Message, int Size, string EntryId, string FolderId, string FolderName, int MessageIndex, int RetryCount) failedItem))
                    {
                        // The consumer adds one to RetryCount on each requeue, so an item is
                        // dropped once it has been requeued six times.
                        if (failedItem.RetryCount >= 6)
                        {
                            Interlocked.Increment(ref failed);
                            Log($"[RETRY-LIMIT] Dropping message after {failedItem.RetryCount} attempts: Entry Id: {failedItem.EntryId}, Folder Id: {failedItem.FolderId}, Index: {failedItem.MessageIndex} in folder '{failedItem.FolderName}'");
                            continue;
                        }
                        // The counter goes up before the write so the end-of-run drain cannot see
                        // zero while an item sits in the channel.
                        Interlocked.Increment(ref inFlight);
                        await ChannelGlobal.Writer.WriteAsync(failedItem, token);
                    }

                    // Demo limit check: stop reading once the limit is reached
                    if (App.IsDemo && (Volatile.Read(ref success) >= GraphBatchMaxRequests || Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                        break;

                    var entryId = info.EntryId;

                    // Messages the tracker already knows are counted and marked with "K" without
                    // being extracted.
                    if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                    {
                        Interlocked.Increment(ref alreadyMigrated);
                        tracker.MarkAsProcessed(entryId, "K", null);
                        continue;
                    }

                    MapiMessage mapiMessage;
                    try
                    {
                        mapiMessage = olm.ExtractMapiMessage(info);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref failed);
                        Log("Failed to extract message: " + ex.Message);
                        continue;
                    }

                    // The range is inclusive: a delivery time equal to StartDate or EndDate is
                    // kept.
                    if (viewModel.IsDateFilterChecked)
                    {
                        DateTime deliveryTime = mapiMessage.DeliveryTime;

                        if (deliveryTime < viewModel.StartDate ||
                            deliveryTime > viewModel.EndDate)
                        {
                            Interlocked.Increment(ref skipped);
                            continue;
                        }
                    }

                    // Awaiting the UI update throttles reading to the dispatcher's pace.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = OlmFolder.Name + "/" + mapiMessage.Subject;
                    }, DispatcherPriority.Background, token);

                    int estimatedSize = EstimateMessageRequestSize(mapiMessage);
                    var messageIndex = ++maxIndex;
                    Interlocked.Increment(ref inFlight);
                    await ChannelGlobal.Writer.WriteAsync(
                        (mapiMessage, estimatedSize, entryId, targetFolderId, OlmFolder.Name, messageIndex, 0),
                        token);
                }

                // End-of-run drain: the loop ends only after two checks in a row, 150 ms apart,
                // find no retries and nothing in flight (or the demo limit reached).
                int round = 0;
                while (round < 2) // keep draining until two rounds in a row find no retries
                {
                    bool anyRetries = false;
                    while (_retryQueue.TryDequeue(out (MapiMessage Message, int Size, string EntryId, string FolderId, string FolderName, int MessageIndex, int RetryCount) retryItem))
                    {
                        anyRetries = true;
                        if (retryItem.RetryCount >= 6)
                        {
                            Interlocked.Increment(ref failed);
                            tracker.MarkAsProcessed(retryItem.EntryId, "F", retryItem.FolderId);
                            Log($"[RETRY-LIMIT] Dropping message after {retryItem.RetryCount} attempts: Entry Id: {retryItem.EntryId}, Folder Id: {retryItem.FolderId}, Index: {retryItem.MessageIndex} in folder '{retryItem.FolderName}'");
                            continue;
                        }

                        Interlocked.Increment(ref inFlight);
                        await ChannelGlobal.Writer.WriteAsync(retryItem, token);
                    }

                    if (anyRetries)
                    {
                        round = 0;
                        continue;
                    }

                    // With inFlight at 3 the round stays 0 and the loop keeps waiting; with
                    // inFlight at 0 it goes 0, then 1, then 2, and the loop exits.
                    round = Volatile.Read(ref inFlight) > 0 && !(App.IsDemo && (Volatile.Read(ref success) >= GraphBatchMaxRequests || Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests)) ? 0 : round + 1;
                    await Task.Delay(150, token); // small pause between retries
                }
            }
            finally
            {
                // Completing the writer even on cancellation or error lets the consumer's
                // WaitToReadAsync return false once the channel is empty.
                ChannelGlobal.Writer.TryComplete();
            }
        }

        async Task ConsumerAsync(int batchSize, int maxRequests, int maxBatchBytes, int maxSingleBytes, CancellationToken token)
        {
            List<(MapiMessage item, int size, string entryId, string targetFolderId, string sourceFolderName, int index, int retry)> batchList
                = new List<(MapiMessage, int, string, string, string, int, int)>();

            // Requests and estimated bytes in the current batch, reset by each flush.
            int currentRequests = 0;
            int currentBytes = 0;
            while (true)
            {
                // TryRead takes what is ready without waiting; waiting happens only after the
                // partial batch is flushed.
                while (ChannelGlobal.Reader.TryRead(out (MapiMessage item, int size, string entryId, string targetFolderId, string sourceFolderName, int index, int retry) item))
                {
                    token.ThrowIfCancellationRequested();

                    // Global demo limit check: stop consuming once per-user limit is reached
                    if (App.IsDemo && (Volatile.Read(ref success) >= GraphBatchMaxRequests || Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                    {
                        // Queued batch items are sent before stopping so they are not left counted
                        // in inFlight.
                        await FlushBatchAsync();
                        return;
                    }

                    var estimatedSize = item.size;

                    // Items above maxSingleBytes, or on their third or later attempt, go straight
                    // to a single post outside any batch.
                    if (estimatedSize > maxSingleBytes || item.retry >= 3)
                    {
                        try
                        {
                            var graphMessage = BuildGraphMessage(item.item, item.sourceFolderName);

                            var created = await ExecuteWithRetryAsync(
                               () => _graphClient.Users[viewModel.TargetMailbox]
                               .MailFolders[item.targetFolderId]
                               .Messages
                               .PostAsync(
                                   graphMessage,
                                   cfg =>
                                   {
                                       // The source entry id is sent as the Idempotency-Key on
                                       // every attempt of this item, retries included.
                                       cfg.Headers.Add("Idempotency-Key", item.entryId);
                                   }, token),
                               "PostMessageSingle", token, 6);

                            // A null result is treated like a failure and the item is requeued
                            // with its retry count raised.
                            if (created != null)
                            {
                                await UploadMessageAttachmentsAsync(
                               created.Id, item.item, item.sourceFolderName, item.entryId, item.index,null, token);

                                int currentSuccess = success;
                                success = currentSuccess + 1;

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = item.sourceFolderName + "/" + (item.item.Subject ?? "No Subject");
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background, token);
                            }
                            else
                            {
                                _retryQueue.Enqueue((item.item, item.size, item.entryId, item.targetFolderId, item.sourceFolderName, item.index, item.retry + 1));
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so a cancelled post is not requeued as a
                            // retry.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            _retryQueue.Enqueue((item.item, item.size, item.entryId, item.targetFolderId, item.sourceFolderName, item.index, item.retry + 1));
                            Log($"[ERROR] Single message post failed for '{item.item.Subject ?? "No Subject"}': {ex.Message}");
                        }
                        // Decremented whatever the outcome; a requeued item is counted again when
                        // the producer writes it back.
                        Interlocked.Decrement(ref inFlight);
                        continue;
                    }

                    // If adding this message exceeds limits, process the current batch first
                    if (currentRequests >= maxRequests || currentBytes + estimatedSize > maxBatchBytes)
                    {
                        await FlushBatchAsync();
                    }

                    batchList.Add(item);
                    currentRequests++;
                    currentBytes += estimatedSize;
                }

                // Flushing whenever the channel is momentarily empty keeps a partial batch from
                // waiting for more items.
                await FlushBatchAsync();
                if (!await ChannelGlobal.Reader.WaitToReadAsync(token))
                    break;
            }

            // Sends anything batched before the loop broke.
            await FlushBatchAsync();
            // Local function that shares batchList and both limit counters with the loop above.
            async Task FlushBatchAsync()
            {
                if (batchList.Count == 0)
                    return;

                try
                {
                    // MigrateBatch returns how many items of the batch succeeded and failed; these
                    // are added to the totals.
                    var (currentSuccess, currentFailed) = await MigrateBatch(batchList, tracker, token);

                    Interlocked.Add(ref success, currentSuccess);
                    Interlocked.Add(ref failed, currentFailed);
                }
                finally
                {
                    // In finally so inFlight drops by the whole batch even if MigrateBatch throws;
                    // otherwise the producer's drain would wait forever.
                    Interlocked.Add(ref inFlight, -batchList.Count);
                    batchList.Clear();
                    batchList.TrimExcess();
                    batchList = new List<(MapiMessage, int, string, string, string, int, int)>();
                    currentRequests = 0;
                    currentBytes = 0;
                }

                if (batchDelay > 0)
                    await Task.Delay(batchDelay, token);
            }
        }
    }
}
