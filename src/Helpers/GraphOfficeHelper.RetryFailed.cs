/*
 * Re-sends messages that failed earlier by reading each one again from an OLM store and passing it
 * through a shared channel to a consumer that sends them in batches. The producer and consumer run
 * at the same time under Task.WhenAll. Before taking each new failed entry, the producer drains
 * the retry queue, and it drops any item that has reached six attempts. Once all entries are used
 * up, it keeps draining retries until it goes idle, then completes the channel so the consumer's
 * read loop ends. The consumer adds each batch's results to the shared success and failed
 * counters.
 */
using System.Collections.Concurrent;
using Aspose.Email.Mapi;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ExternalConnectors;
using Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession;
using Microsoft.Kiota.Abstractions;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        private async Task RetryFailedMessagesAsync(Aspose.Email.Storage.Olm.OlmStorage olm, IncrementalHelper tracker, List<(string entryId, string folderId)> failedEntries, HistoryInfo history, int batchMaxRequests, int batchMaxBytes, CancellationToken token)
        {
        string folderName;
        await Task.WhenAll(ProduceFailedMessagesAsync(), ConsumerLoop(null));

        async Task ProduceFailedMessagesAsync()
        {
            int retryIndex = 0;

            try
            {
                foreach (var (entryId, mapiFolderId) in failedEntries)
                {
                    token.ThrowIfCancellationRequested();
                    // Draining retries first means retried items reach the channel ahead of the
                    // next new entry.
                    while (_retryQueue.TryDequeue(out var retry))
                    {
                        if (retry.RetryCount >= 6)
                        {
                            Interlocked.Increment(ref failed);
                            Log($"[RETRY-LIMIT] Dropping message after {retry.RetryCount} attempts: Entry Id: {retry.EntryId}, Folder Id: {retry.GraphFolderId}, Index: {retry.MessageIndex} in folder '{retry.GraphFolderName}'");
                            continue;
                        }

                        await ChannelGlobal.Writer.WriteAsync(retry, token);
                    }

                    // The stored folder value must hold a colon, and only the second part is used:
                    // "x:abc" gives "abc", and "a:b:c" gives "b".
                    var idParts = mapiFolderId.Split(':');
                    if (idParts.Length < 2) { Log($"[SKIP] Invalid failed entry format for EntryId={entryId}"); continue; }

                    var mapiFolderIdOnly = idParts[1];

                    if (string.IsNullOrWhiteSpace(mapiFolderIdOnly))
                    {
                        Log($"[SKIP] Empty folder ID for EntryId={entryId} — entry was stored without a valid folder ID and cannot be retried.");
                        continue;
                    }

                    MapiMessage? msg;
                    try
                    {
                        msg = olm.ExtractMapiMessage(entryId);
                        folderName = "Unknown";
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref failed);
                        Log("Failed to extract message: " + ex.Message);
                        continue;
                    }

                    int size = EstimateMessageRequestSize(msg);
                    // The index is pre-incremented and only counts entries that were extracted, so
                    // the first queued entry gets 1.
                    int index = ++retryIndex;

                    // New entries go in with a blank subject and a retry count of zero.
                    await ChannelGlobal.Writer.WriteAsync(
                        (msg, size, entryId, mapiFolderIdOnly, " ", index, 0),
                        token
                    );
                }

                int idleRounds = 0;

                // Two empty drains in a row, about 150 ms apart, end the loop, while any retry
                // found resets the count so retries keep being forwarded.
                while (idleRounds < 2)
                {
                    bool anyRetry = false;

                    while (_retryQueue.TryDequeue(out var retry))
                    {
                        anyRetry = true;

                        if (retry.RetryCount >= 6)
                        {
                            Interlocked.Increment(ref failed);

                            Log(
                                $"[RETRY-LIMIT] Dropping message after {retry.RetryCount} attempts: " +
                                $"Entry Id: {retry.EntryId}, Folder Id: {retry.GraphFolderId}, Index: {retry.MessageIndex} in folder '{retry.GraphFolderName}'"
                            );
                            continue;
                        }

                        await ChannelGlobal.Writer.WriteAsync(retry, token);
                    }

                    if (anyRetry)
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
                // This runs in finally so the consumer's ReadAllAsync still finishes after a
                // cancellation or an error, and TryComplete does not throw if the writer is
                // already completed.
                ChannelGlobal.Writer.TryComplete();
            }
        }

        async Task ConsumerLoop(SemaphoreSlim uploadLimit)
        {
            var batchList = new List<(
                MapiMessage msg,
                int size,
                string entryId,
                string graphFolderId,
                string subject,
                int idx,
                int retry)>();

            int currentRequests = 0;
            int currentBytes = 0;

            // An empty batch is skipped. The finally block resets the list and counters even if
            // MigrateFailedBatch throws, so a failing batch is not sent again, and the delay only
            // happens after a flush that succeeded.
            async Task FlushBatch()
            {
                if (batchList.Count == 0)
                    return;

                try
                {
                    var (ok, fail) = await MigrateFailedBatch(batchList, history, tracker, token);

                    Interlocked.Add(ref success, ok);
                    Interlocked.Add(ref failed, fail);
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

            await foreach (var item in ChannelGlobal.Reader.ReadAllAsync(token))
            {
                batchList.Add(item);
                currentRequests += 1;
                currentBytes += item.size;

                // The limits are checked after the item is added, so a batch can go past
                // batchMaxBytes by one item: with a 4 MB limit, items of 3 MB and 2 MB flush
                // together at 5 MB.
                if (currentBytes >= batchMaxBytes || currentRequests >= batchMaxRequests)
                    await FlushBatch();
            }

            // This sends whatever is left once the channel has been completed and drained.
            await FlushBatch();
        }

        async Task<string> GetOrCreateFolderAsync(string parentFolderId, string folderName)
        {
            // Single quotes are doubled for the OData string literal, so Bob's becomes 'Bob''s' in
            // the filter.
            string escaped = folderName.Replace("'", "''");

            var response = await ExecuteWithRetryAsync(
                () => _graphClient!.Users[history.UserEmail].MailFolders[parentFolderId].ChildFolders.GetAsync(cfg =>
                {
                    cfg.QueryParameters.Filter = $"displayName eq '{escaped}'";
                }),
                "GetMailFoldersByName",
                CancellationToken.None,
                6).ConfigureAwait(false);

            // The first match is used, and a null response or an empty result falls through to
            // creating the folder.
            string? existingId = response?.Value?.FirstOrDefault()?.Id;
            if (existingId != null)
                return existingId;

            return await CreateCustomFolder(folderName, parentFolderId).ConfigureAwait(false);
        }
    }
    }
}
