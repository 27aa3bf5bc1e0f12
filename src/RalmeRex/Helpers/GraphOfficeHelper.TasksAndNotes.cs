/*
 * Migrates tasks, sticky notes and ordinary messages from an OLM folder into a target mailbox.
 * Tasks and notes are pulled from the folder, filtered by message class and gathered into lists of
 * GraphBatchMaxRequests items. Those lists go to EwsUploader over EWS, their success and failure
 * counts are summed, and progress is pushed to the view model on the UI thread. ProcessFolder
 * instead runs a producer that extracts each message and writes it to ChannelGlobal, sending
 * oversized ones at once through ProcessBatchAsync. A consumer then drains the channel into count-
 * and size-limited Graph batches or single posts. When incremental mode is on, each path skips
 * entries the IncrementalHelper already records as migrated and marks them "K"; ProcessFolder
 * finally saves the tracker's log and cache as JSON.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Avalonia.Threading;
using RalmeRex.Entity;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Directory = System.IO.Directory;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Keeps only IPM.Task items and uploads them in groups of GraphBatchMaxRequests, so a
        /// folder holding two and a half groups' worth of tasks makes three upload calls, the last
        /// one carrying the remainder. Messages of any other class are dropped without being
        /// counted as success or failure.
        /// </summary>
        private async Task ProcessTasksAsync(OlmFolder tasksFolder, OlmStorage olm, IncrementalHelper tracker, ExchangeService ewsService,EWSOfficeHelper ewsHelper, CancellationToken token)
        {
            // processedCount advances only when a group is uploaded, so it counts tasks sent
            // rather than messages read; it feeds both the progress bar and the demo cap.
            int success = 0, failed = 0, processedCount = 0, alreadyMigrated = 0;
            var taskList = new List<(MapiMessage Msg, string EntryId)>();
            foreach (var msgInfo in tasksFolder.EnumerateMessages())
            {
                token.ThrowIfCancellationRequested();
                // The demo cap is checked before each message; because processedCount grows by a
                // full group at a time, the loop stops right after the first full group has been
                // uploaded.
                if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                    break;
                try
                {
                    string entryId = msgInfo.EntryId;
                    // The message is extracted before the incremental check, so entries that were
                    // already migrated are still read from the OLM storage.
                    MapiMessage item = olm.ExtractMapiMessage(entryId);
                    if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                    {
                        // "K" marks an entry skipped because it is already recorded as migrated;
                        // the consumer in ProcessFolder uses "S" for items it sent.
                        tracker.MarkAsProcessed(entryId, "K");
                        alreadyMigrated++;
                        continue;
                    }
                    if (item.MessageClass == "IPM.Task")
                    {
                        taskList.Add((item, entryId));
                    }                                          
                    // Checked after every message, including non-task ones, so the upload fires
                    // the moment the list reaches exactly the batch size.
                    if (taskList.Count == GraphBatchMaxRequests)
                    {
                        var processingStats = await EwsUploader.UploadTaskAsync(taskList, ewsService, viewModel, tasksFolder.Name, ewsHelper, tracker, token);
                        success += processingStats.Success;
                        failed += processingStats.Failed;
                        processedCount += taskList.Count;
                        // The view model is updated through the Avalonia UI dispatcher at
                        // background priority, and the value is the running total rather than an
                        // increment.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                            () => viewModel.ProgressValue = processedCount,
                            Avalonia.Threading.DispatcherPriority.Background);
                        taskList.Clear();                      
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // An exception while handling one message adds one to failed and the loop
                    // moves on to the next message; cancellation is rethrown above so it ends the
                    // whole run.
                    failed++;
                    Console.WriteLine($"[EWS ERROR] Failed to extract task: {ex.Message}");
                }
            }
            // Sends the partial group that is left when enumeration ends.
            if (taskList.Count > 0)
            {
                var processingStats = await EwsUploader.UploadTaskAsync(taskList, ewsService, viewModel, tasksFolder.Name, ewsHelper, tracker, token);
                success += processingStats.Success;
                failed += processingStats.Failed;
                processedCount += taskList.Count;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                   () => viewModel.ProgressValue = processedCount,
                   Avalonia.Threading.DispatcherPriority.Background);
                taskList.Clear();
            }
            Log($"Tasks migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {tasksFolder.Name}");
        }

        /// <summary>
        /// Follows the same flow as ProcessTasksAsync for IPM.StickyNote items, but first resets
        /// the progress bar for this folder.
        /// </summary>
        private async Task ProcessNotessAsync(OlmFolder notesFolder, OlmStorage olm, IncrementalHelper tracker, ExchangeService ewsService,EWSOfficeHelper ewsHelper, CancellationToken token)
        {
            int success = 0, failed = 0, processedCount = 0, alreadyMigrated = 0;
            var noteList = new List<(MapiMessage Msg, string EntryId)>();
            viewModel.ProgressValue = 0;
            // In demo mode the maximum is capped at GraphBatchMaxRequests when the folder holds at
            // least that many messages; otherwise it is the folder's full message count, which
            // includes any non-note messages.
            viewModel.ProgressMaximum = App.IsDemo && notesFolder.MessageCount >= GraphBatchMaxRequests ? GraphBatchMaxRequests : notesFolder.MessageCount;
            foreach (var msgInfo in notesFolder.EnumerateMessages())
            {
                token.ThrowIfCancellationRequested();
                if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                    break;
                try
                {
                    string entryId = msgInfo.EntryId;
                    MapiMessage item = olm.ExtractMapiMessage(entryId);

                    if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                    {
                        tracker.MarkAsProcessed(entryId, "K");
                        alreadyMigrated++;
                        continue;
                    }

                    if (item.MessageClass == "IPM.StickyNote")
                    {
                        noteList.Add((item, entryId));
                    }
                    if (noteList.Count == GraphBatchMaxRequests)
                    {
                        var processingStats = await EwsUploader.UploadNoteAsync(noteList, ewsService, viewModel, notesFolder.Name, ewsHelper, tracker, token);
                        success += processingStats.Success;
                        failed += processingStats.Failed;
                        processedCount += noteList.Count;
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                        () => viewModel.ProgressValue = processedCount,
                        Avalonia.Threading.DispatcherPriority.Background);
                        noteList.Clear();
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    failed++;
                    Console.WriteLine($"[EWS ERROR] Failed to extract note: {ex.Message}");
                }
            }
            if (noteList.Count > 0)
            {
                var processingStats = await EwsUploader.UploadNoteAsync(noteList, ewsService, viewModel, notesFolder.Name, ewsHelper, tracker, token);
                success += processingStats.Success;
                failed += processingStats.Failed;
                processedCount += noteList.Count;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => viewModel.ProgressValue = processedCount,
                Avalonia.Threading.DispatcherPriority.Background);
                noteList.Clear();
            }
            Log($"Notes migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {notesFolder.Name}");
        }
        /// <summary>
        /// Migrates one mail folder through Graph in two phases run one after the other.
        /// ProducerAsync fills ChannelGlobal with the eligible messages, then ConsumerAsync drains
        /// it. Once both finish, the tracker's log and cache are written to disk.
        /// </summary>
        private async Task ProcessFolder(OlmFolder OlmFolder, OlmStorage olm,IncrementalHelper tracker,
               CancellationToken token, string currentPath, string targetFolderId)
        {
            int success = 0, alreadyMigrated = 0;
            // 4 * 1024 * 1024 - 4096 = 4,190,208 bytes; the consumer posts anything larger on its
            // own instead of putting it in a batch.
            const int maxSingleBytes = (4 * 1024 * 1024) - 4096; // 4MB - safety buffer
            // A batch may hold at most this many requests and, through maxBatchBytes, at most 15 *
            // 1024 * 1024 - 64 * 1024 = 15,663,104 bytes of summed message sizes.
            const int maxRequests = GraphBatchMaxRequests;   // Graph batch limit
            // Header overhead (method + url + headers + boundaries)
            const int maxBatchBytes = (15 * 1024 * 1024) - 64 * 1024; // 15MB - safety buffer

            viewModel.CurrentFolderName = $@" Processing folder: {currentPath}";
            viewModel.ProgressValue = 0;
            viewModel.ProgressMaximum = App.IsDemo && OlmFolder.MessageCount >= GraphBatchMaxRequests ? GraphBatchMaxRequests: OlmFolder.MessageCount;
            // The producer is awaited to completion before the consumer starts, so the consumer
            // begins reading only after every message of this folder has been queued or sent.
            await ProducerAsync();
            await ConsumerAsync();
            // The parent directories are created first because File.WriteAllText throws
            // DirectoryNotFoundException when the directory is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(tracker._logFilePath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(tracker._cacheFilePath)!);
            await File.WriteAllTextAsync(tracker._logFilePath, JsonSerializer.Serialize(tracker.GetLog()));
            File.WriteAllText(tracker._cacheFilePath, JsonSerializer.Serialize(tracker._cache));

            // Enumerates the folder, skips already migrated entries, and either queues each
            // message with its size and metadata or sends it immediately when it is too large for
            // the channel path.
            async Task ProducerAsync()
            {
                foreach (var msgInfo in OlmFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();
                    // success only rises in the consumer, which has not started yet, so during
                    // this phase only alreadyMigrated can trigger the demo cap.
                    if (App.IsDemo && (success >= GraphBatchMaxRequests || alreadyMigrated >= GraphBatchMaxRequests))
                        break;
                    try
                    {
                        string entryId = msgInfo.EntryId;
                        MapiMessage item = olm.ExtractMapiMessage(entryId);
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            tracker.MarkAsProcessed(entryId, "K");
                            alreadyMigrated++;
                            continue;
                        }

                        long messageSize = item.Size;
                        int attachmentLength = 0;
                        int bodyLength = item.Body?.Length ?? 0;
                        int recipientLength = (item.To?.Length ?? 0) + (item.Cc?.Length ?? 0);
                        if (item.Attachments != null)
                        {
                            // Reads every attachment's bytes through GetAttachmentBytes to total
                            // their lengths; that total travels as the sixth tuple element and is
                            // later passed to UploadMessageAttachmentsAsync.
                            attachmentLength = item.Attachments.Sum(a =>
                            {
                                byte[] content = GetAttachmentBytes(a);
                                return content.Length;
                            });
                        }

                        int retryCount = 0;
                        // Messages up to MaxSingleRequestSizeBytes are queued for the consumer
                        // with a retry count of 0; larger ones never enter the channel.
                        if (messageSize <= MaxSingleRequestSizeBytes)
                        {
                            await ChannelGlobal.Writer.WriteAsync(
                                (item, (int)messageSize, entryId, OlmFolder.Name, targetFolderId, attachmentLength, retryCount),
                                token);
                        }
                        else
                        {
                            // The oversized message is sent through the folder's LargeMessageItems
                            // list, looked up by name in _folderDict, and the list is cleared
                            // afterward so each call carries just this message; a name missing
                            // from the dictionary throws KeyNotFoundException, which is logged
                            // below.
                            var folder = _folderDict[OlmFolder.Name];
                            folder.LargeMessageItems.Add(item);
                            await ProcessBatchAsync(folder.LargeMessageItems, token);
                            folder.LargeMessageItems.Clear();
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failure on one message is logged with its entry ID, is not counted in
                        // any total, and the producer continues.
                        Log($"[ERROR] {ex.Message} | MessageId: {msgInfo.EntryId}");
                    }
                }
            }

            // ============================
            // CONSUMER
            // ============================
            async Task ConsumerAsync()
            {
                // The tuple order matches the producer's writes: message, size, entry ID, folder
                // name, target folder ID, attachment length, retry count.
                var batchList = new List<(MapiMessage, int, string, string, string, int, int)>();
                int currentRequests = 0;
                int currentBytes = 0;

                // The counters are reset together with the list so that the next batch's limits
                // start from zero.
                async Task FlushBatchAsync()
                {
                    await ProcessBatchAsync(batchList, token);
                    batchList.Clear();
                    currentRequests = 0;
                    currentBytes = 0;
                }

                token.ThrowIfCancellationRequested();
                // Reads are non-blocking: the loop ends as soon as the channel is empty and never
                // waits for later writes. The final FlushBatchAsync after the loop runs even when
                // nothing was read, so ProcessBatchAsync is called with whatever remains in
                // batchList.
                if (ChannelGlobal.Reader.TryPeek(out _))
                {
                    while (ChannelGlobal.Reader.TryRead(out var item))
                    {
                        token.ThrowIfCancellationRequested();
                        if (App.IsDemo && (Volatile.Read(ref success) >= GraphBatchMaxRequests || Volatile.Read(ref alreadyMigrated) >= GraphBatchMaxRequests))
                            return;
                        int msgSize = item.size;
                        int retryCountValue = item.RetryCount;
                        // Items above maxSingleBytes, or items carrying a retry count of 3 or
                        // more, are posted one at a time. This also catches messages that passed
                        // the producer's MaxSingleRequestSizeBytes check but exceed
                        // maxSingleBytes.
                        if (msgSize > maxSingleBytes || retryCountValue >= 3)
                        {
                            var msg = item.Item1;
                            try
                            {
                                var graphMessage = BuildGraphMessage(item.Item1, item.Item5);
                                var createdMessage = await ExecuteWithRetryAsync(
                                     () => graphClient.Users[targetMailbox].MailFolders[item.Item5].Messages.PostAsync(graphMessage),
                                  "PostMessageSingle", token);
                                // The message is created first and its attachments are uploaded
                                // against the returned ID; only after both steps is the entry
                                // marked "S" and counted.
                                if (createdMessage != null)
                                {
                                    await UploadMessageAttachmentsAsync(createdMessage.Id, item.Item1, item.Item5, item.Item3, item.Item6, null, token);
                                    tracker.MarkAsProcessed(item.Item3, "S");
                                    success++;
                                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                                        () => viewModel.ProgressValue += 1,
                                        Avalonia.Threading.DispatcherPriority.Background,
                                        token);
                                }
                                else
                                {
                                    // A null result re-queues the item on _retryQueue with its
                                    // retry count raised by one; the exception handler below does
                                    // the same.
                                    _retryQueue.Enqueue((item.Item1, item.size, item.Item3, item.Item4, item.Item5, item.Item6, item.RetryCount + 1));
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch(Exception e){
                                _retryQueue.Enqueue((item.Item1, item.size, item.Item3, item.Item4, item.Item5, item.Item6, item.RetryCount + 1));
                                Log($"[ERROR] Single message post failed for '{msg.Subject ?? "No Subject"}': {e.Message}");
                            }
                            continue;
                        }
                        // Include in batch only if it fits within safe limits
                        if (currentRequests < maxRequests && (currentBytes + msgSize) <= maxBatchBytes)
                        {
                            // Do nothing here, will add to batch below
                        }
                        else
                        {
                            // For example, with currentBytes at 15,000,000 and a 700,000-byte
                            // message, 15,700,000 exceeds 15,663,104, so the current batch is sent
                            // and the message starts a fresh one; the same happens once
                            // currentRequests reaches maxRequests.
                            await FlushBatchAsync();
                        }
                        batchList.Add(item);
                        currentRequests++;
                        currentBytes += msgSize;
                    }
                }

                // Final batch flush after channel is drained
                await FlushBatchAsync();
            }
        }
    }
}
