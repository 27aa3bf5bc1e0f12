/*
 * Moves MAPI messages into a Microsoft Graph mail folder through a shared channel, ChannelGlobal,
 * and a retry queue, _retryQueue. StartBatchedMigration runs two tasks together. A producer
 * filters messages and writes them to the channel. A consumer groups them into batches capped by
 * count and size for MigrateBatch, or posts oversized and repeatedly failing messages one at a
 * time with an Idempotency-Key header. Failed single posts go back to the retry queue with a
 * higher attempt count, and the producer feeds them into the channel again until they reach six
 * attempts. RetryFailedMessagesAsync runs the same consumer with an incremental tracker, uploading
 * attachments and recording each single-post success.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Avalonia.Threading;
using Microsoft.Graph.Models;
using RalmeRex.Models;
using static RalmeRex.Helpers.CommonHelper;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper
    {
        /// <summary>
        /// Returns once both the producer and consumer tasks finish; a fault or cancellation in
        /// either surfaces from the final Task.WhenAll. The counters below are shared by both
        /// tasks, so cross-task updates use Interlocked and reads use Volatile.
        /// </summary>
        private async Task StartBatchedMigration(
            List<MapiMessage> messages,
            string targetFolderId,
            string folderName,
            int batchDelay,
            int maxSingleBytes,
            int maxRequests,
            int maxBatchBytes,
            CancellationToken token)
        {
            int success = 0, failed = 0;
            int alreadyMigrated = 0;
            int skipped = 0;
            // pending counts items written to the channel whose processing has not ended. It rises
            // before each write and falls when a single post finishes or a flushed batch's finally
            // runs, and the producer's drain loop waits for it to reach zero.
            int pending = 0;

            var writerTask = Task.Run(async () =>
            {
                // Counts only messages that pass the demo and date checks, so skipped messages
                // leave no gaps in keys or indexes.
                int globalMsgCounter = 0;
                try
                {
                    foreach (var mapiMessage in messages)
                    {
                        token.ThrowIfCancellationRequested();

                        // Retries are fed back before each new message, so failed items rejoin the
                        // stream during production rather than only at the end.
                        while (_retryQueue.TryDequeue(out var retryItem))
                        {
                            // Item7 is the attempt count; an item that reaches six is counted as
                            // failed and is never written back to the channel.
                            if (retryItem.Item7 >= 6)
                            {
                                Interlocked.Increment(ref failed);
                                Log($"[RETRY-LIMIT] Dropping message after {retryItem.Item7} attempts: Entry Id: {retryItem.Item3}, Folder Id: {retryItem.Item4}, Index: {retryItem.Item6} in folder '{retryItem.Item5}'");
                                continue;
                            }

                            Interlocked.Increment(ref pending);
                            await ChannelGlobal.Writer.WriteAsync(retryItem, token);
                        }

                        // In demo mode, production stops once success or alreadyMigrated reaches
                        // GraphBatchMaxRequests, but the drain loop below still runs for items
                        // already queued.
                        if (App.IsDemo && (Volatile.Read(ref success) >= GraphBatchMaxRequests || Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                        {
                            break;
                        }

                        if (viewModel.IsDateFilterChecked)
                        {
                            var messageDate = mapiMessage.DeliveryTime;
                            // Both bounds are inclusive, so a message delivered exactly at
                            // StartDate or EndDate is kept.
                            if (messageDate < viewModel.StartDate || messageDate > viewModel.EndDate)
                            {
                                Interlocked.Increment(ref skipped);
                                continue;
                            }
                        }

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = folderName + "/" + mapiMessage.Subject;
                        }, DispatcherPriority.Background, token);
                        // The key is the counter before the increment and Item6 is the counter
                        // after it, so the first queued message gets key "0" and index 1; keys
                        // start again at 0 on each call.
                        string idempotencyKey = $"{globalMsgCounter}";
                        int messageSize = EstimateMessageRequestSize(mapiMessage);
                        globalMsgCounter++;
                        Interlocked.Increment(ref pending);
                        await ChannelGlobal.Writer.WriteAsync((mapiMessage, messageSize, idempotencyKey, targetFolderId, folderName, globalMsgCounter, 0), token);
                    }

                    // Drain phase: keeps feeding retries back until pending work has reached zero
                    // and two passes in a row, about 150 ms apart, have found the retry queue
                    // empty.
                    int cooldownAttempts = 0;
                    while (cooldownAttempts < 2 || Volatile.Read(ref pending) > 0)
                    {
                        bool didWork = false;

                        while (_retryQueue.TryDequeue(out var item))
                        {
                            didWork = true;
                            if (item.Item7 >= 6)
                            {
                                Interlocked.Increment(ref failed);
                                Log($"[RETRY-LIMIT] Dropping message after {item.Item7} attempts: Entry Id: {item.Item3}, Folder Id: {item.Item4}, Index: {item.Item6} in folder '{item.Item5}'");
                                continue;
                            }

                            Interlocked.Increment(ref pending);
                            await ChannelGlobal.Writer.WriteAsync(item, token);
                        }

                        if (didWork)
                        {
                            // Writing any retry resets the idle count, so two quiet passes are
                            // needed again after new work.
                            cooldownAttempts = 0;
                        }
                        else
                        {
                            cooldownAttempts++;
                            await Task.Delay(150, token);
                        }
                    }
                }
                finally
                {
                    // Completing the writer, even after cancellation or an error, lets the
                    // consumer's WaitToReadAsync return false so it can make its last flush and
                    // end.
                    ChannelGlobal.Writer.TryComplete();
                }
            }, token);

            var consumerTask = Task.Run(async () =>
            {
                // Tuple fields as the producer builds them: message, estimated request size,
                // idempotency key, target folder id, folder name, 1-based position, attempt count.
                var batchList = new List<(MapiMessage, int, string, string, string, int, int)>();
                int currentRequests = 0;
                int currentBytes = 0;

                // Sends the buffered batch through MigrateBatch and adds its counts. The finally
                // lowers pending and resets the limits even if MigrateBatch throws; in that case
                // the exception leaves the consumer and the delay is skipped.
                async Task FlushBatchSafe()
                {
                    if (batchList.Count == 0) return;

                    try
                    {
                        var (batchSuccess, batchFailed) = await MigrateBatch(batchList, null, token);

                        Interlocked.Add(ref success, batchSuccess);
                        Interlocked.Add(ref failed, batchFailed);
                    }
                    finally
                    {
                        Interlocked.Add(ref pending, -batchList.Count);
                        batchList.Clear();
                        batchList.TrimExcess();
                        batchList = new List<(MapiMessage, int, string, string, string, int, int)>();
                        currentRequests = 0;
                        currentBytes = 0;
                    }

                    // The pause runs only after a non-empty batch, spacing batch requests by
                    // batchDelay milliseconds.
                    if (batchDelay > 0)
                        await Task.Delay(batchDelay, token);
                }

                while (await ChannelGlobal.Reader.WaitToReadAsync(token))
                {
                    while (ChannelGlobal.Reader.TryRead(out var item))
                    {
                        token.ThrowIfCancellationRequested();

                        int msgSize = item.Item2;

                        // Messages above maxSingleBytes, or with three or more attempts, skip
                        // batching and are posted singly; with maxSingleBytes at 3000, a 3500-byte
                        // estimate goes this way.
                        if (msgSize > maxSingleBytes || item.Item7 >= 3)
                        {
                            try
                            {
                                var graphMessage = BuildGraphMessage(item.Item1, item.Item5);
                                var createdMessage = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[viewModel.TargetMailbox]
                                        .MailFolders[item.Item4]
                                        .Messages
                                        .PostAsync(graphMessage, cfg =>
                                        {
                                            // The header carries the item's own key, so every
                                            // repost of the same item sends the same value.
                                            cfg.Headers.Add("Idempotency-Key", item.Item3);
                                        }, token),
                                    "PostMessageSingle", token, 6
                                );

                                if (createdMessage != null)
                                {
                                    Interlocked.Increment(ref success);
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = item.Item5 + "/" + (item.Item1.Subject ?? "No Subject");
                                        viewModel.ProgressValue++;
                                    }, DispatcherPriority.Background, token);
                                }
                                else
                                {
                                    // A null result is handled like a failure: the item is queued
                                    // again with its attempt count raised by one, and the producer
                                    // feeds it back.
                                    _retryQueue.Enqueue((item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, item.Item7 + 1));
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                _retryQueue.Enqueue((item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, item.Item7 + 1));
                                Log($"[ERROR] Single message post failed for '{item.Item1.Subject ?? "No Subject"}': {ex.Message}");
                            }
                            // Decremented only after the retry is enqueued, so the producer's
                            // drain loop still sees pending work until the item is back in the
                            // retry queue.
                            Interlocked.Decrement(ref pending);
                            continue;
                        }

                        // Flushes before adding when the batch is full or this message would push
                        // it past maxBatchBytes. With a 1000-byte limit and 700 bytes buffered, a
                        // 400-byte message flushes the 700 and starts a new batch at 400.
                        if (currentRequests >= maxRequests || currentBytes + msgSize > maxBatchBytes)
                        {
                            await FlushBatchSafe();
                        }

                        batchList.Add(item);
                        currentRequests++;
                        currentBytes += msgSize;
                    }

                    // Flushes what is buffered each time the channel runs empty, so a partial
                    // batch is not held while the producer waits.
                    await FlushBatchSafe();
                }

                // Final flush after the channel completes; it usually does nothing, because each
                // read burst already ends with a flush.
                await FlushBatchSafe();
            }, token);

            await Task.WhenAll(writerTask, consumerTask);
        }

        /// <summary>
        /// Consumes ChannelGlobal with the same rules for batching and single posts, passing
        /// tracker to MigrateBatch. Its loop ends only when the channel's writer is completed or
        /// token is cancelled, and it keeps no pending count.
        /// </summary>
        private async Task RetryFailedMessagesAsync(
            OlmStorage olm,
            IncrementalHelper tracker,
            List<(string entryId, string folderId)> failedEntries,
            HistoryInfo history,
            int batchDelay,
            int maxSingleBytes,
            int maxRequests,
            int maxBatchBytes,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            var consumerTask = Task.Run(async () =>
            {
                var batchList = new List<(MapiMessage, int, string, string, string, int, int)>();
                int currentRequests = 0;
                int currentBytes = 0;

                // Works like the migration flush, but without pending accounting.
                async Task FlushBatchSafe()
                {
                    if (batchList.Count == 0) return;

                    try
                    {
                        var (batchSuccess, batchFailed) = await MigrateBatch(batchList, tracker, token);

                        Interlocked.Add(ref success, batchSuccess);
                        Interlocked.Add(ref failed, batchFailed);
                    }
                    finally
                    {
                        batchList.Clear();
                        batchList.TrimExcess();
                        batchList = new List<(MapiMessage, int, string, string, string, int, int)>();
                        currentRequests = 0;
                        currentBytes = 0;
                    }

                    if (batchDelay > 0)
                        await Task.Delay(batchDelay, token);
                }

                while (await ChannelGlobal.Reader.WaitToReadAsync(token))
                {
                    while (ChannelGlobal.Reader.TryRead(out var item))
                    {
                        token.ThrowIfCancellationRequested();

                        int msgSize = item.Item2;

                        if (msgSize > maxSingleBytes || item.Item7 >= 3)
                        {
                            try
                            {
                                var graphMessage = BuildGraphMessage(item.Item1, item.Item5);
                                var createdMessage = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[viewModel.TargetMailbox]
                                        .MailFolders[item.Item4]
                                        .Messages
                                        .PostAsync(graphMessage, cfg =>
                                        {
                                            cfg.Headers.Add("Idempotency-Key", item.Item3);
                                        }, token),
                                    "PostMessageSingle", token, 6
                                );

                                if (createdMessage != null)
                                {
                                    // Attachments are uploaded to the created message first. Only
                                    // after that finishes is the item marked processed with status
                                    // "S" and its failed record cleared.
                                    await UploadMessageAttachmentsAsync(
                                        createdMessage.Id,
                                        item.Item1,
                                        item.Item5,
                                        item.Item3,
                                        item.Item6,
                                        tracker,
                                        token
                                    );

                                    tracker.MarkAsProcessed(item.Item3, "S", null);
                                    // Within this method success is changed only on this task, so
                                    // a plain increment works alongside the Interlocked adds in
                                    // the flush.
                                    success++;
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        // history is changed on the UI thread, like the other
                                        // view-bound updates.
                                        history.retryFailedCount++;
                                    }, DispatcherPriority.Background, token);
                                    tracker.ClearFailedMessagesAfterSuccess(item.Item3);
                                }
                                else
                                {
                                    _retryQueue.Enqueue((item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, item.Item7 + 1));
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                _retryQueue.Enqueue((item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, item.Item7 + 1));
                                Log($"[ERROR] Single message post failed for '{item.Item1.Subject ?? "No Subject"}': {ex.Message}");
                            }
                            continue;
                        }

                        // Same flush-before-add rule as in StartBatchedMigration, limited by
                        // maxRequests and maxBatchBytes.
                        if (currentRequests >= maxRequests || currentBytes + msgSize > maxBatchBytes)
                        {
                            await FlushBatchSafe();
                        }

                        batchList.Add(item);
                        currentRequests++;
                        currentBytes += msgSize;
                    }
                }

                // There is no flush after each read burst here, so a partial batch waits for more
                // items or for this final flush after the channel completes.
                await FlushBatchSafe();
            }, token);

            await consumerTask;
        }
    }
}
