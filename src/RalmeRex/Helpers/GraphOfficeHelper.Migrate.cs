/*
 * Moves items read from an OLM store into a mailbox through Microsoft Graph. Contacts are posted
 * in Graph batch requests that are limited both by request count and by an estimated byte size,
 * and a contact too large for a batch is posted on its own; its attachments are uploaded only
 * after the contact exists. Folder migration walks the checked folder tree recursively, creating
 * each target folder and feeding its messages through a bounded single-producer, single-consumer
 * channel that hands groups of ten to MigrateBatch. The same channel pipeline serves an explicit
 * message list and a retry of tracker entries marked as failed. Outcomes go to the incremental
 * tracker as "S" or "F", and progress reaches the view model through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    using global::RalmeRex.Models;
    using global::RalmeRex.ViewModels;
    using Aspose.Email.Mapi;
    using Aspose.Email.Storage.Olm;


    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Posts a list of contacts and returns how many were created and how many failed. Items
        /// that do not convert to a MapiContact are dropped without being counted or marked in the
        /// tracker. Any exception that escapes the inner handlers, including cancellation, is
        /// caught by the outer handler, logged, and the counts reached so far are returned instead
        /// of rethrown.
        /// </summary>
        private async Task<(int success, int failed)> MigrateContactsBatch(
    List<(MapiMessage contact, string entryId, string folderDisplayName)> contactBatch,
    IncrementalHelper tracker,
    CancellationToken token)
        {
            int success = 0, failed = 0;

            if (contactBatch == null || contactBatch.Count == 0)
                return (success, failed);

            // Every entry is labelled with the first entry's folder name in logs and progress
            // text, so callers are expected to pass contacts from a single folder.
            string folderDisplayName = contactBatch[0].folderDisplayName;


            try
            {
                // The configured batch size is used but never above GraphBatchMaxRequests; a
                // missing config falls back to that cap. For example, a configured 50 with a cap
                // of 20 gives 20 requests per batch.
                int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                // Only waited on when a pass queues no batch requests at all, which happens when
                // every remaining item was dropped or posted on its own.
                int batchDelay = _config?.BatchDelayMs ?? 200;

                // Both limits compare against EstimateContactRequestSize values, not measured
                // payloads. The single-item limit is exactly half the batch limit, so an item
                // below it always fits into an empty batch.
                const int maxBatchBytes = 4063232; // 3.9MB
                const int maxSingleBytes = 2031616; // 2MB

                // A queue lets the inner loop peek at an item and keep it for the next batch when
                // the byte limit is hit.
                var contacts = new Queue<(MapiMessage contact, string entryId)>();
                foreach (var d in contactBatch)
                    contacts.Enqueue((d.contact, d.entryId));

                // Clearing mutates the caller's list object, so the caller sees an empty list
                // after this call; setting the parameter to null only affects the local reference.
                contactBatch.Clear();
                contactBatch.TrimExcess();
                contactBatch = null;

                // Each pass of this loop builds and sends one Graph batch; the loop ends once
                // every queued contact has been batched, posted singly or dropped.
                while (contacts.Count > 0)
                {
                    // The collection itself is sized with GraphBatchMaxRequests, while the inner
                    // loop stops earlier at maxRequests when the configured value is lower.
                    var batchRequestContentCollection = new Microsoft.Graph.BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
                    // Both maps are keyed by the step id that AddBatchRequestStepAsync returns,
                    // which is how each batch response is traced back to its tracker entry and
                    // source contact.
                    var requestIdToEntryId = new Dictionary<string, string>();
                    var requestIdToMapi = new Dictionary<string, MapiContact>();

                    int currentRequests = 0;
                    int currentBytes = 0;

                    // Filling stops at the request limit, when the queue is empty, or through the
                    // byte-limit break further down.
                    while (contacts.Count > 0 && currentRequests < maxRequests)
                    {
                        token.ThrowIfCancellationRequested();

                        // Peek instead of Dequeue: the item is removed only once it has been
                        // handled, so one that overflows the byte limit stays at the front.
                        var (contactMsg, entryId) = contacts.Peek();
                        var mapiContact = contactMsg.ToMapiMessageItem() as MapiContact;

                        // Non-contact items are removed from the queue here and never reach the
                        // tracker or the counts.
                        if (mapiContact == null)
                        {
                            contacts.Dequeue();
                            continue;
                        }

                        int estimatedBytes = EstimateContactRequestSize(mapiContact);

                        // A contact estimated above the single limit bypasses the batch entirely
                        // and is posted alone through ExecuteWithRetryAsync; it adds nothing to
                        // currentRequests or currentBytes.
                        if (estimatedBytes > maxSingleBytes)
                        {
                            contacts.Dequeue();

                            try
                            {
                                var singleGraphContact = BuildGraphContact(mapiContact);

                                var createdContact = await ExecuteWithRetryAsync(
                        () => _graphClient.Users[viewModel.TargetMailbox].Contacts.PostAsync(singleGraphContact, cancellationToken: token),
                        "PostContactSingle", token);

                                // A null result from the single post counts as a failure; success
                                // marks "S", uploads any attachments to the new contact id and
                                // advances the progress bar.
                                if (createdContact != null)
                                {
                                    tracker.MarkAsProcessed(entryId, "S");
                                    success++;

                                    if (mapiContact.Attachments != null && mapiContact.Attachments.Count > 0)
                                    {
                                        await UploadContactAttachmentsAsync(createdContact.Id, mapiContact, folderDisplayName, token);
                                    }

                                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = folderDisplayName + "/" + (mapiContact.NameInfo?.DisplayName ?? mapiContact.Subject ?? "No Name");
                                        viewModel.ProgressValue++;
                                    }, Avalonia.Threading.DispatcherPriority.Background, token);
                                }
                                else
                                {
                                    tracker.MarkAsProcessed(entryId, "F");
                                    failed++;
                                }
                            }
                            catch (Exception contactEx)
                            {
                                tracker.MarkAsProcessed(entryId, "F");
                                failed++;
                                Log($"[ERROR] Single contact post failed for '{mapiContact.Subject ?? "No Subject"}': {contactEx.Message}");
                            }
                            // Continues with the next queued item in the same batch, since the
                            // oversized item took no batch slot.
                            continue;
                        }

                        // The item stays at the front of the queue and starts the next batch. For
                        // example, with 3,000,000 bytes already batched, a 1,500,000-byte contact
                        // gives 4,500,000 > 4,063,232, so the current batch is sent without it.
                        if (currentBytes + estimatedBytes > maxBatchBytes)
                            break;

                        var contact = BuildGraphContact(mapiContact);

                        // Only builds the POST request information; nothing is sent until the
                        // whole batch is posted below.
                        var request = _graphClient.Users[viewModel.TargetMailbox].Contacts.ToPostRequestInformation(contact);
                        string requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(request);

                        requestIdToEntryId[requestId] = entryId;
                        requestIdToMapi[requestId] = mapiContact;

                        currentRequests++;
                        currentBytes += estimatedBytes;
                        // Dequeued only after the step was added, so a failure while building the
                        // request leaves the item at the front when the outer handler ends the
                        // method.
                        contacts.Dequeue();
                    }

                    // Nothing was batched in this pass, so there is no batch to send; the delay
                    // paces the loop before it rechecks the queue.
                    if (requestIdToEntryId.Count == 0)
                    {
                        await Task.Delay(batchDelay, token);
                        continue;
                    }

                    // One HTTP call carries every step of this batch; per-step outcomes are read
                    // from the combined response below.
                    var batchResponse = await _graphClient.Batch.PostAsync(batchRequestContentCollection, token);

                    token.ThrowIfCancellationRequested();

                    // The loop variable holds a batch request id, not a tracker entry id;
                    // requestIdToEntryId maps it to the entry id used for marking.
                    foreach (var entryId in requestIdToEntryId.Keys.ToList())
                    {
                        try
                        {
                            // A step whose response cannot be read as a contact ends in the catch
                            // below and is marked "F"; a null result is handled as a failure
                            // directly.
                            var createdContact = await batchResponse.GetResponseByIdAsync<Microsoft.Graph.Models.Contact>(entryId);

                            if (createdContact == null)
                            {
                                failed++;
                                tracker.MarkAsProcessed(requestIdToEntryId[entryId], "F");
                                Log($"[ERROR] Failed to migrate contact '{requestIdToMapi[entryId]?.Subject ?? "No Subject"}' in folder '{folderDisplayName}' with requestId: {entryId}");
                                continue;
                            }

                            // Marked "S" before attachments are uploaded, so attachment upload
                            // failures do not change the contact's status.
                            tracker.MarkAsProcessed(requestIdToEntryId[entryId], "S");
                            success++;

                            var mapi = requestIdToMapi[entryId];
                            if (mapi.Attachments != null && mapi.Attachments.Count > 0)
                            {
                                await UploadContactAttachmentsAsync(createdContact.Id, mapi, folderDisplayName, token);
                            }

                            // Progress moves by one for each created contact only; failures change
                            // the counts and the tracker but not ProgressValue.
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderDisplayName + "/" + (mapi.NameInfo?.DisplayName ?? mapi.Subject ?? "No Name");
                                viewModel.ProgressValue++;
                            }, Avalonia.Threading.DispatcherPriority.Background, token);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception postEx)
                        {
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[entryId], "F");
                            Log($"Failed to process message '{requestIdToMapi[entryId]?.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {postEx.Message}");
                        }
                    }

                    requestIdToEntryId.Clear();
                    requestIdToMapi.Clear();
                }
            }
            catch (Exception ex)
            {
                Log($"Contact batch: {ex.Message}");
            }

            return (success, failed);
        }


        /// <summary>
        /// Uploads each attachment of a created contact as a separate JSON POST to that contact's
        /// attachments endpoint. Empty attachments and those larger than SimpleAttachmentMaxBytes
        /// are skipped, the latter with a warning. Failures are logged per attachment and do not
        /// stop the remaining uploads or change the contact's tracker status.
        /// </summary>
        private async Task UploadContactAttachmentsAsync(string contactId, MapiContact mapi, string folderDisplayName, CancellationToken token)
        {
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return;

            // The full address is built by concatenation and then used as the request's URL
            // template, so it contains no template placeholders to expand.
            var url = MicrosoftEndpoints.Graph + "/users/" + viewModel.TargetMailbox + "/contacts/" + contactId + "/attachments";
            foreach (var attachment in mapi.Attachments)
            {
                try
                {
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                        continue;

                    if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        Log($"[WARNING] Skipped large contact attachment (>3MB, upload sessions not supported for contacts): {(attachment.DisplayName ?? attachment.LongFileName ?? "attachment")}");
                        continue;
                    }

                    // The @odata.type entry tells Graph which attachment subtype the JSON body
                    // describes; name and content type fall back to "attachment" and
                    // "application/octet-stream".
                    var graphFileAttachment = new Microsoft.Graph.Models.FileAttachment()
                    {
                        Name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                        ContentBytes = attachment.BinaryData,
                        ContentType = attachment.MimeTag ?? "application/octet-stream",
                        AdditionalData = new Dictionary<string, object> { { "@odata.type", "#microsoft.graph.fileAttachment" } }
                    };

                    var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
                    {
                        HttpMethod = Microsoft.Kiota.Abstractions.Method.POST,
                        UrlTemplate = url,
                    };

                    requestInfo.Headers.Add("Accept", "application/json");
                    // The body is serialized as JSON through the client's request adapter, so
                    // ContentBytes is written in the adapter's binary encoding.
                    requestInfo.SetContentFromParsable(_graphClient.RequestAdapter, "application/json", graphFileAttachment);

                    // The response body is not read; only an error from the send reaches the catch
                    // below.
                    await _graphClient.RequestAdapter.SendNoContentAsync(requestInfo, null, token);
                }
                catch (Exception ex)
                {
                    Log($"Failed to upload contact attachment '{(attachment.DisplayName ?? attachment.LongFileName ?? "attachment")}' for '{mapi.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                }
            }
        }


        /// <summary>
        /// Builds Graph addresses for one recipient type; recipients without an email address are
        /// left out, and a missing display name falls back to the address.
        /// </summary>
        private List<Microsoft.Graph.Models.EmailAddress> GetRecipients(MapiMessage message, MapiRecipientType type)
        {
            return message.Recipients
                .Where(r => r.RecipientType == type && !string.IsNullOrEmpty(r.EmailAddress))
                .Select(r => new Microsoft.Graph.Models.EmailAddress { Address = r.EmailAddress, Name = r.DisplayName ?? r.EmailAddress })
                .ToList();
        }

        /// <summary>
        /// When the message has no sender address, the target mailbox is used as the sender, and
        /// its name falls back through sender name, then sender address, then the mailbox.
        /// </summary>
        private Microsoft.Graph.Models.EmailAddress GetSender(MapiMessage message)
        {
            return new Microsoft.Graph.Models.EmailAddress
            {
                Address = message.SenderEmailAddress ?? viewModel.TargetMailbox,
                Name = message.SenderName ?? message.SenderEmailAddress ?? viewModel.TargetMailbox
            };
        }

        /// <summary>
        /// Matches by substring, ignoring case, so "Old RSS Feeds Backup" also counts as a system
        /// folder; folderName must not be null because Contains is called on it.
        /// </summary>
        private bool IsSystemFolder(string folderName)
        {
            var systemFolders = new[]
            {
                "RSS Feeds", "Quick Step Settings", "Suggested Contacts", "Conversation Action Settings", "Search Folders", "Sync Issues", "Local Failures", "Server Failures", "Conflicts"
            };

            return systemFolders.Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike IsSystemFolder this needs an exact whole-name match, ignoring case, so "Contacts"
        /// matches but "Contacts Backup" does not.
        /// </summary>
        private bool IsSpecialSystemFolder(string folderName)
        {
            string[] specialFolders = {
        "Calendar", "Contacts", "Tasks", "Notes", "Journal"
    };

            return specialFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Migrates one folder and then its checked subfolders, depth first. In order it shows the
        /// folder path, returns for unchecked nodes and special folders, gets or creates the target
        /// folder under parentFolderId or at the top level, runs the producer/consumer pipeline for
        /// the folder's items, and finally recurses with the new folder id as parent so the tree is
        /// mirrored. Returning early also skips the whole subtree.
        /// </summary>
        private async Task MigrateFolder(TreeNode node, OlmFolder OlmFolder, string parentPath, OlmStorage olm, CancellationToken token, IncrementalHelper tracker, string? parentFolderId = null)
        {
            // Builds a slash-separated path, for example "Inbox" under parent "Mail" gives
            // "Mail/Inbox"; it is passed down so children extend it.
            string currentPath = string.IsNullOrEmpty(parentPath) ? OlmFolder.Name : $"{parentPath}/{OlmFolder.Name}";

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.CurrentFolderName = currentPath;
                viewModel.ProgressValue = 0;
            }, Avalonia.Threading.DispatcherPriority.Background);

            // The UI is updated before this check, so an unchecked folder briefly shows as current
            // before being left along with all its subfolders.
            if (!viewModel.IsNodeChecked(node))
                return;

            // "Address Book" becomes "address book" and then "contacts", so it is caught by the
            // special-folder test below.
            string folderNameLower = OlmFolder.Name.ToLowerInvariant().Replace("address book", "contacts"); // as MigarateGraphPSTFile names it

            if (IsSpecialSystemFolder(folderNameLower))
            {
                Log($"Skipping special system folder: {OlmFolder.Name}");
                return;
            }

            string targetFolderId;
            if (!string.IsNullOrEmpty(parentFolderId))
            {
                targetFolderId = await GetOrCreateO365Folder(OlmFolder.Name, parentFolderId);
            }
            else
            {
                targetFolderId = await GetOrCreateO365Folder(OlmFolder.Name);
            }
            // Without a target folder id neither this folder's items nor any subfolder are
            // migrated.
            if (string.IsNullOrEmpty(targetFolderId))
            {
                Log($"Failed to get/create folder: {OlmFolder.Name}");
                return;
            }
            try
            {
                // Items of this folder move only when IsChecked is set on the node itself;
                // otherwise only the subfolder walk below runs.
                if (node.IsChecked)
                {
                    token.ThrowIfCancellationRequested();

                    int success = 0;
                    int failed = 0;
                    int alreadyMigrated = 0;
                    int skipped = 0;

                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = OlmFolder.Name;
                        viewModel.ProgressValue = 0;
                    }, Avalonia.Threading.DispatcherPriority.Background);

                    int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                    int batchDelay = _config?.BatchDelayMs ?? 200;

                    const int maxBatchBytes = 4063232; // 3.9MB
                    const int maxSingleBytes = 2031616; // 2MB
                    // Twice the request limit, held between GraphBatchMaxRequests and 50; for
                    // example a limit of 20 gives a capacity of 40.
                    int queueCapacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
                    // With Wait mode the producer pauses when the channel is full, so at most
                    // queueCapacity messages are waiting in memory; the single reader and writer
                    // flags match the one producer and one consumer tasks below.
                    var channel = System.Threading.Channels.Channel.CreateBounded<(MapiMessage contact, int index, string entryId, string folderDisplayName, string path, int total, int done)>(
                        new System.Threading.Channels.BoundedChannelOptions(queueCapacity)
                        {
                            SingleReader = true,
                            SingleWriter = true,
                            FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
                        });
                    // The shared field is replaced each time a pipeline starts, so it points to
                    // the most recently started channel.
                    ChannelGlobal = channel;

                    var producerTask = Task.Run(async () =>
                    {
                        try
                        {
                            // In demo mode each folder yields at most GraphBatchMaxRequests
                            // messages.
                            foreach (var msg in OlmFolder.EnumerateMapiMessages().Take(App.IsDemo ? GraphBatchMaxRequests : int.MaxValue))
                            {
                                token.ThrowIfCancellationRequested();
                                if (msg == null) continue;

                                // The id falls back from PR_ENTRYID to ItemEntryId to Base64 of
                                // the UTF-8 subject, for example subject "Hi" gives "SGk=".
                                // Messages with neither id and the same subject share one id, and
                                // without a subject a new GUID is used, which differs on every
                                // run.
                                string entryId = msg.PR_ENTRYID ?? msg.ItemEntryId ?? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(msg.Subject ?? Guid.NewGuid().ToString()));
                                string folderDisplayName = OlmFolder.Name;

                                // Already migrated items are counted by the producer and never
                                // reach the channel; the count is read only after both tasks have
                                // finished.
                                if (tracker.IsMigrated(entryId))
                                {
                                    alreadyMigrated++;
                                    continue;
                                }

                                // WriteAsync waits while the channel is full and throws if the
                                // token is cancelled while waiting.
                                await channel.Writer.WriteAsync((msg, -1, entryId, folderDisplayName, currentPath, 0, 0), token);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Log(_logHelper.FormatErrorMessage(ex));
                        }
                        finally
                        {
                            // Completing the writer in finally lets ReadAllAsync in the consumer
                            // finish even when the producer failed or was cancelled; otherwise the
                            // consumer would wait forever.
                            channel.Writer.TryComplete();
                        }
                    }, token);

                    var consumerTask = Task.Run(async () =>
                    {
                        try
                        {
                            var contactBuffer = new List<(MapiMessage contact, string entryId, string folderDisplayName)>();

                            await foreach (var item in channel.Reader.ReadAllAsync(token))
                            {
                                token.ThrowIfCancellationRequested();
                                contactBuffer.Add((item.contact, item.entryId, item.folderDisplayName));
                                // Messages go out in groups of ten; for example 23 messages give
                                // batches of 10 and 10 here and the remaining 3 after the loop.
                                if (contactBuffer.Count >= 10)
                                {
                                    // Select with ToList creates a new list, so clearing the
                                    // buffer afterwards does not touch what was passed on.
                                    var (batchSuccess, batchFailed) = await MigrateBatch(contactBuffer.Select(c => (c.contact, c.entryId)).ToList(), OlmFolder.Name, targetFolderId, tracker, token);
                                    success += batchSuccess;
                                    failed += batchFailed;
                                    contactBuffer.Clear();
                                }
                            }

                            if (contactBuffer.Count > 0)
                            {
                                var (batchSuccess, batchFailed) = await MigrateBatch(contactBuffer.Select(c => (c.contact, c.entryId)).ToList(), OlmFolder.Name, targetFolderId, tracker, token);
                                success += batchSuccess;
                                failed += batchFailed;
                                contactBuffer.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(_logHelper.FormatErrorMessage(ex));
                        }
                    }, token);

                    // success and failed are written only by the consumer, and reading them after
                    // both tasks finish avoids overlapping access.
                    await Task.WhenAll(producerTask, consumerTask);

                    Log($"Folder '{OlmFolder.Name}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}"); ;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }

            // Subfolders are handled only after this folder's items have all been processed.
            foreach (var childNode in node.Nodes)
            {
                if (viewModel.IsNodeChecked(childNode))
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        // Each child folder is looked up in the OLM store by the tree node's entry
                        // id; a child that cannot be found is skipped silently.
                        var childFolder = olm.GetFolder(childNode.EntryIdString);
                        if (childFolder != null)
                        {
                            await MigrateFolder(childNode, childFolder, currentPath, olm, token, tracker, targetFolderId);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log($"Failed to process subfolder '{childNode.Name}': {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same channel pipeline over a list supplied by the caller, sending every message
        /// to one target folder. Both the already-migrated check and MigrateBatch use the class's
        /// trackers instance rather than a parameter.
        /// </summary>
        public async Task MigrateSelectedMessages(List<MapiMessage> messages, string folderName, string targetFolderId, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                int success = 0, failed = 0;
                int alreadyMigrated = 0;
                int skipped = 0;

                int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                int batchDelay = _config?.BatchDelayMs ?? 200;
                const int maxBatchBytes = 4063232; // 3.9MB
                const int maxSingleBytes = 2031616; // 2MB

                // Same capacity rule as in MigrateFolder: twice the request limit, held between
                // GraphBatchMaxRequests and 50.
                int queueCapacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
                var channel = System.Threading.Channels.Channel.CreateBounded<(MapiMessage message, int unusedIndex, string entryId, string folderName, string targetFolderId, int alreadyMigratedLocal, int skippedLocal)>(
                    new System.Threading.Channels.BoundedChannelOptions(queueCapacity)
                    {
                        SingleReader = true,
                        SingleWriter = true,
                        FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
                    });

                ChannelGlobal = channel;

                var producerTask = Task.Run(async () =>
                {
                    try
                    {
                        foreach (var msg in messages)
                        {
                            token.ThrowIfCancellationRequested();
                            // Uses the same id fallback chain as MigrateFolder, so the same
                            // message gets the same tracker id in both paths unless the GUID
                            // fallback is reached.
                            string entryId = msg.PR_ENTRYID ?? msg.ItemEntryId ?? Convert.ToBase64String(Encoding.UTF8.GetBytes(msg.Subject ?? Guid.NewGuid().ToString()));
                            if (trackers.IsMigrated(entryId))
                            {
                                alreadyMigrated++;
                                continue;
                            }
                            await channel.Writer.WriteAsync((msg, -1, entryId, folderName, targetFolderId, alreadyMigrated, skipped), token);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Log(_logHelper.FormatErrorMessage(ex));
                    }
                    finally
                    {
                        // Completing the writer in finally ends the consumer's read loop even when
                        // the producer stopped early.
                        channel.Writer.TryComplete();
                    }
                }, token);

                var consumerTask = Task.Run(async () =>
                {
                    try
                    {
                        var messageBuffer = new List<(MapiMessage message, string entryId)>();

                        await foreach (var item in channel.Reader.ReadAllAsync(token))
                        {
                            token.ThrowIfCancellationRequested();

                            messageBuffer.Add((item.message, item.entryId));

                            if (messageBuffer.Count >= 10)
                            {
                                // The buffer is copied into a new list before the call so that
                                // clearing it afterwards does not change the list MigrateBatch
                                // received.
                                var (batchSuccess, batchFailed) = await MigrateBatch(
                                    new List<(MapiMessage message, string entryId)>(messageBuffer),
                                    item.folderName,
                                    item.targetFolderId,
                                    trackers,
                                    token);

                                success += batchSuccess;
                                failed += batchFailed;

                                messageBuffer.Clear();
                            }
                        }

                        // Sends the last group of fewer than ten messages once the channel has
                        // been completed and drained.
                        if (messageBuffer.Count > 0)
                        {
                            var (batchSuccess, batchFailed) = await MigrateBatch(
                                new List<(MapiMessage message, string entryId)>(messageBuffer),
                                folderName,
                                targetFolderId,
                                trackers,
                                token);

                            success += batchSuccess;
                            failed += batchFailed;

                            messageBuffer.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(_logHelper.FormatErrorMessage(ex));
                    }
                }, token);

                // Cancellation in the producer surfaces from WhenAll and is rethrown below;
                // consumer errors have already been logged inside the task.
                await Task.WhenAll(producerTask, consumerTask);
                Log($"Folder '{folderName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }


        /// <summary>
        /// Retries entries that the tracker reports as failed, exporting each mail item again from
        /// the OLM store and sending it to the target folder registered for its path.
        /// history.IsFailedProcessing is set at the start and cleared in the finally block once the
        /// retry pipeline has run. Messages are grouped by target folder so each batch goes to one
        /// folder.
        /// </summary>
        public async Task MigrateFailedMessages(OlmStorage olm, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            history.IsFailedProcessing = true;

            // The failed list is read into memory once, before any retry runs, so marks written by
            // MigrateBatch during the retry do not change what is enumerated.
            var failedEntries = tracker.EnumerateFailedEntries().ToList();

            if (failedEntries.Count == 0)
            {
                Log("No failed messages found for retry.");
                return;
            }

            try
            {
                token.ThrowIfCancellationRequested();

                int success = 0, failed = 0;
                int alreadyMigrated = 0;
                int skipped = 0;

                string folderName = "";
                // These hold the folder name and id of the messages currently in the buffer; they
                // are used when the folder changes and for the final flush.
                string bufferFolderName = "", bufferFolderId = "";

                int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                int batchDelay = _config?.BatchDelayMs ?? 200;

                const int maxBatchBytes = 4063232; // 3.9MB
                const int maxSingleBytes = 2031616; // 2MB

                int queueCapacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
                var channel = System.Threading.Channels.Channel.CreateBounded<(MapiMessage message, int unusedIndex, string entryId, string folderName, string targetFolderId, int alreadyMigratedLocal, int skippedLocal)>(
                    new System.Threading.Channels.BoundedChannelOptions(queueCapacity)
                    {
                        SingleReader = true,
                        SingleWriter = true,
                        FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
                    });

                ChannelGlobal = channel;

                var producerTask = Task.Run(async () =>
                {
                    try
                    {
                        foreach (var (entryId, path) in failedEntries)
                        {
                            token.ThrowIfCancellationRequested();
                            // The target folder is found by exact path match in _folders; entries
                            // whose path matches no known folder are neither queued nor re-marked
                            // here.
                            var TargetFolder = _folders.FirstOrDefault(x => x.Path == path);
                            if (TargetFolder == null) continue;

                            var info = olm.GetItemInformation(entryId);
                            // Only mail items are retried; contacts and other item types listed as
                            // failed are skipped.
                            if (info.ItemType != OlmItemType.Mail) continue;

                            var message = olm.ExportMapiMail(info);
                            if (message == null) continue;

                            // An entry already marked as migrated is skipped, which keeps a second
                            // retry of the same entry from posting it again.
                            if (tracker.IsMigrated(entryId))
                            {
                                continue;
                            }

                            await channel.Writer.WriteAsync((message, -1, entryId, path, TargetFolder.Id, 0, 0), token);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Log(_logHelper.FormatErrorMessage(ex));
                    }
                    finally
                    {
                        channel.Writer.TryComplete();
                    }
                }, token);

                var consumerTask = Task.Run(async () =>
                {
                    try
                    {
                        var messageBuffer = new List<(MapiMessage message, string entryId)>();

                        await foreach (var item in channel.Reader.ReadAllAsync(token))
                        {
                            token.ThrowIfCancellationRequested();

                            // When a message for a different folder arrives, the buffer is flushed
                            // to its own folder first. For example with folders A, A, B the two A
                            // messages are sent to A when B arrives, and B starts a new buffer.
                            if (messageBuffer.Count > 0 && item.targetFolderId != bufferFolderId)
                            {
                                var (prevSuccess, prevFailed) = await MigrateBatch(new List<(MapiMessage message, string entryId)>(messageBuffer), bufferFolderName, bufferFolderId, tracker, token);
                                success += prevSuccess;
                                failed += prevFailed;

                                messageBuffer.Clear();
                            }

                            bufferFolderName = item.folderName;
                            bufferFolderId = item.targetFolderId;
                            messageBuffer.Add((item.message, item.entryId));

                            // A group of ten for one folder is sent as soon as it is full, without
                            // waiting for a folder change.
                            if (messageBuffer.Count >= 10)
                            {
                                var (batchSuccess, batchFailed) = await MigrateBatch(new List<(MapiMessage message, string entryId)>(messageBuffer), item.folderName, item.targetFolderId, tracker, token);
                                success += batchSuccess;
                                failed += batchFailed;

                                messageBuffer.Clear();
                            }
                        }

                        // Flushes the remaining messages to the folder recorded for them, since
                        // the last item's tuple is no longer in scope here.
                        if (messageBuffer.Count > 0)
                        {
                            var (batchSuccess, batchFailed) = await MigrateBatch(new List<(MapiMessage message, string entryId)>(messageBuffer), bufferFolderName, bufferFolderId, tracker, token);
                            success += batchSuccess;
                            failed += batchFailed;

                            messageBuffer.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(_logHelper.FormatErrorMessage(ex));
                    }
                }, token);

                await Task.WhenAll(producerTask, consumerTask);
                Log($"Folder '{folderName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            finally
            {
                // Clears the flag on completion, error or cancellation of the retry pipeline.
                history.IsFailedProcessing = false;
            }
        }


        private int EstimateMessageRequestSize(MapiMessage message)
        {
            int size = 1024;

            string subject = message.Subject ?? string.Empty;
            string body = message.BodyHtml ?? message.Body ?? "";

            size += Encoding.UTF8.GetByteCount(subject);
            size += Encoding.UTF8.GetByteCount(body);

            var recipientList = message.Recipients;
            // A null recipient collection is treated as empty, and recipients without an email
            // address add nothing.
            foreach (var r in recipientList ?? Enumerable.Empty<MapiRecipient>())
            {
                if (string.IsNullOrEmpty(r.EmailAddress))
                    continue;

                size += 64;
                size += Encoding.UTF8.GetByteCount(r.EmailAddress);

                if (!string.IsNullOrEmpty(r.DisplayName))
                    size += Encoding.UTF8.GetByteCount(r.DisplayName);
            }

            if (message.Categories != null)
            {
                foreach (var category in message.Categories)
                {
                    size += 16;
                    size += Encoding.UTF8.GetByteCount(category);
                }
            }

            size += 256;

            return size;
        }

        private int EstimateContactRequestSize(MapiContact contact)
        {
            int size = 1024;

            // The local function adds to size through the closure and ignores null or empty
            // values, so missing nested objects add nothing.
            void AddField(string? value)
            {
                if (!string.IsNullOrEmpty(value))
                    size += Encoding.UTF8.GetByteCount(value);
            }

            AddField(contact.NameInfo?.GivenName);
            AddField(contact.NameInfo?.Surname);
            AddField(contact.NameInfo?.DisplayName);
            AddField(contact.Subject);

            AddField(contact.ProfessionalInfo?.CompanyName);
            AddField(contact.ProfessionalInfo?.Title);
            AddField(contact.ProfessionalInfo?.DepartmentName);
            AddField(contact.ProfessionalInfo?.OfficeLocation);

            AddField(contact.Telephones?.MobileTelephoneNumber);
            AddField(contact.Telephones?.BusinessTelephoneNumber);
            AddField(contact.Telephones?.HomeTelephoneNumber);

            AddField(contact.PhysicalAddresses?.HomeAddress?.Street);
            AddField(contact.PhysicalAddresses?.HomeAddress?.City);
            AddField(contact.PhysicalAddresses?.HomeAddress?.StateOrProvince);
            AddField(contact.PhysicalAddresses?.HomeAddress?.Country);
            AddField(contact.PhysicalAddresses?.HomeAddress?.PostalCode);

            AddField(contact.PhysicalAddresses?.WorkAddress?.Street);
            AddField(contact.PhysicalAddresses?.WorkAddress?.City);
            AddField(contact.PhysicalAddresses?.WorkAddress?.StateOrProvince);
            AddField(contact.PhysicalAddresses?.WorkAddress?.Country);
            AddField(contact.PhysicalAddresses?.WorkAddress?.PostalCode);

            AddField(contact.PhysicalAddresses?.OtherAddress?.Street);
            AddField(contact.PhysicalAddresses?.OtherAddress?.City);
            AddField(contact.PhysicalAddresses?.OtherAddress?.StateOrProvince);
            AddField(contact.PhysicalAddresses?.OtherAddress?.Country);
            AddField(contact.PhysicalAddresses?.OtherAddress?.PostalCode);

            AddField(contact.ElectronicAddresses?.Email1?.EmailAddress);
            AddField(contact.ElectronicAddresses?.Email2?.EmailAddress);
            AddField(contact.ElectronicAddresses?.Email3?.EmailAddress);

            if (contact.Categories != null)
            {
                foreach (var category in contact.Categories)
                    AddField(category);
            }

            if (contact.PersonalInfo?.Children != null)
            {
                foreach (var child in contact.PersonalInfo.Children)
                    AddField(child);
            }

            if (!string.IsNullOrEmpty(contact.PersonalInfo?.Notes))
            {
                // Notes are counted after RtfToPlainText, so RTF markup in the stored notes does
                // not add to the estimate.
                string plain = RtfToPlainText(contact.PersonalInfo.Notes);
                size += Encoding.UTF8.GetByteCount(plain);
            }

            size += 512;
            return size;
        }
    }
}
