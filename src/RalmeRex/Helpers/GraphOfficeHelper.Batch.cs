/*
 * Converts Aspose MAPI items into Microsoft Graph objects and sends prepared message batches to a
 * target mailbox through the Graph JSON batch endpoint. MigrateBatch builds one POST per prepared
 * message, using BuildGraphMessage and the entry id as Idempotency-Key, and sends them together.
 * It then walks each response: plain successes are marked processed, messages with attachments are
 * read back so their attachments can be uploaded, and throttled, failed or unreadable responses go
 * onto the shared _retryQueue with the attempt count raised by one. Progress is pushed to the view
 * model on the UI thread. BuildGraphContact is a separate mapping that turns a MapiContact into a
 * Graph Contact.
 */
using Microsoft.Graph;
using System.Net;
using Avalonia.Threading;
using System.Net.NetworkInformation;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Microsoft.Graph.Models;
using Aspose.Email.Mapi;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession;
using System.Collections.Concurrent;
using System.Text.Json;
using RalmeRex.ViewModels;
using Microsoft.Graph.Models.ODataErrors;
using HtmlAgilityPack;
using RalmeRex.OLMProj;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Maps one MAPI contact onto a new Graph Contact without any Graph call; the caller
        /// decides where it is stored.
        /// </summary>
        private Contact BuildGraphContact(MapiContact mapiContact)
        {
            // Scalar strings fall back to string.Empty rather than null, and DisplayName falls
            // back to the MAPI Subject when name info has none. Each address is null when the MAPI
            // side has none, so no empty address object is sent. The email and phone lists start
            // empty so the checks below can add to them.
            var contact = new Contact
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
                Categories = mapiContact.Categories?.ToList() ?? new List<string>(),
                Children = mapiContact.PersonalInfo?.Children?.ToList() ?? new List<string>(),
                EmailAddresses = new List<EmailAddress>(),
                BusinessPhones = new List<string>(),
                HomePhones = new List<string>(),
                MobilePhone = mapiContact.Telephones?.MobileTelephoneNumber ?? string.Empty,
                OtherAddress = mapiContact.PhysicalAddresses?.OtherAddress == null ? null : new Microsoft.Graph.Models.PhysicalAddress
                {
                    Street = mapiContact.PhysicalAddresses.OtherAddress.Street ?? string.Empty,
                    City = mapiContact.PhysicalAddresses.OtherAddress.City ?? string.Empty,
                    State = mapiContact.PhysicalAddresses.OtherAddress.StateOrProvince ?? string.Empty,
                    CountryOrRegion = mapiContact.PhysicalAddresses.OtherAddress.Country ?? string.Empty,
                    PostalCode = mapiContact.PhysicalAddresses.OtherAddress.PostalCode ?? string.Empty,
                },
                HomeAddress = mapiContact.PhysicalAddresses?.HomeAddress == null ? null : new Microsoft.Graph.Models.PhysicalAddress
                {
                    Street = mapiContact.PhysicalAddresses.HomeAddress.Street ?? string.Empty,
                    City = mapiContact.PhysicalAddresses.HomeAddress.City ?? string.Empty,
                    State = mapiContact.PhysicalAddresses.HomeAddress.StateOrProvince ?? string.Empty,
                    CountryOrRegion = mapiContact.PhysicalAddresses.HomeAddress.Country ?? string.Empty,
                    PostalCode = mapiContact.PhysicalAddresses.HomeAddress.PostalCode ?? string.Empty,
                },
                BusinessAddress = mapiContact.PhysicalAddresses?.WorkAddress == null ? null : new Microsoft.Graph.Models.PhysicalAddress
                {
                    Street = mapiContact.PhysicalAddresses.WorkAddress.Street ?? string.Empty,
                    City = mapiContact.PhysicalAddresses.WorkAddress.City ?? string.Empty,
                    State = mapiContact.PhysicalAddresses.WorkAddress.StateOrProvince ?? string.Empty,
                    CountryOrRegion = mapiContact.PhysicalAddresses.WorkAddress.Country ?? string.Empty,
                    PostalCode = mapiContact.PhysicalAddresses.WorkAddress.PostalCode ?? string.Empty,
                },
            };

            // Only the three MAPI email slots are read, and empty or null slots are skipped, so a
            // contact with just Email2 set ends up with a one-element list.
            if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email1?.EmailAddress))
                contact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email1.EmailAddress });

            if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email2?.EmailAddress))
                contact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email2.EmailAddress });

            if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email3?.EmailAddress))
                contact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email3.EmailAddress });

            // Only the primary business and home numbers are copied, so each of these lists holds
            // at most one entry.
            if (!string.IsNullOrEmpty(mapiContact.Telephones?.BusinessTelephoneNumber))
                contact.BusinessPhones.Add(mapiContact.Telephones.BusinessTelephoneNumber);

            if (!string.IsNullOrEmpty(mapiContact.Telephones?.HomeTelephoneNumber))
                contact.HomePhones.Add(mapiContact.Telephones.HomeTelephoneNumber);

            if (!string.IsNullOrEmpty(mapiContact.PersonalInfo?.Notes))
            {
                // The notes are passed through RtfToPlainText before being stored, and are left
                // unset when empty.
                contact.PersonalNotes = RtfToPlainText(mapiContact.PersonalInfo.Notes);
            }

            return contact;
        }

        /// <summary>
        /// Returns counts of successes and of permanent failures. Items pushed to _retryQueue count
        /// as neither, so success + failed can be less than the batch size; each re-queued tuple
        /// carries attempt + 1.
        /// </summary>
        private async Task<(int success, int failed)> MigrateBatch(
            List<(MapiMessage msg, int estimatedBytes, string entryId, string folderId, string folderName, int idx, int attempt)> preparedBatch,
            IncrementalHelper? tracker,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            // A null or empty batch returns (0, 0) without touching the retry queue.
            if (preparedBatch == null || preparedBatch.Count == 0)
            {
                return (success, failed);
            }

            // The first item's folder name labels progress text and logs for the whole batch, even
            // if later items name another folder.
            var folderDisplayName = preparedBatch[0].folderName;
            BatchRequestContentCollection? batchRequestContentCollection = null;

            try
            {
                // The collection groups the added steps into batch requests of at most
                // GraphBatchMaxRequests steps each.
                batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);

                // Batch responses are keyed by the generated request id, so this map leads each
                // response back to its source item.
                var requestIdToContext = new Dictionary<string, (MapiMessage msg, int estimatedBytes, string entryId, string folderId, string folderName, int idx, int attempt)>(preparedBatch.Count);
                // Recorded up front because a message with attachments cannot be finished from its
                // status code alone; its created id is needed for the upload.
                var requestIdToHasAttachments = new Dictionary<string, bool>(preparedBatch.Count);

                foreach (var item in preparedBatch)
                {
                    // Checked per item so cancellation stops batch building early; the outer
                    // handler rethrows it.
                    token.ThrowIfCancellationRequested();

                    var graphMsg = BuildGraphMessage(item.msg, item.folderName);

                    var postReqInfo = _graphClient
                        .Users[viewModel.TargetMailbox]
                        .MailFolders[item.folderId]
                        .Messages
                        .ToPostRequestInformation(graphMsg);

                    // The source entry id is the key, so every re-send of the same item carries
                    // the same Idempotency-Key.
                    postReqInfo.Headers.Add("Idempotency-Key", item.entryId);
                    var requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(postReqInfo);
                    requestIdToContext[requestId] = item;

                    requestIdToHasAttachments[requestId] = item.msg.Attachments != null && item.msg.Attachments.Count > 0;
                }

                BatchResponseContentCollection? batchResponse = null;
                // Include a retry for batch post call.
                try
                {
                    // If the retry wrapper still throws, the exception is swallowed and
                    // batchResponse stays null, which re-queues the whole batch below.
                    batchResponse = await ExecuteWithRetryAsync(
                        () => _graphClient.Batch.PostAsync(batchRequestContentCollection, token),
                        "PostBatchRequest",
                        token).ConfigureAwait(false);
                }
                catch { }
                // Nothing was counted yet, so every item is re-queued with attempt + 1 and (0, 0)
                // is returned.
                if (batchResponse == null)
                {
                    foreach (var context in requestIdToContext.Values)
                    {
                        _retryQueue.Enqueue((context.msg, context.estimatedBytes, context.entryId, context.folderId, context.folderName, context.idx, context.attempt + 1));
                    }
                    return (success, failed);
                }

                Dictionary<string, HttpStatusCode>? statusCodes = null;
                try
                {
                    // A failure here leaves statusCodes null. Every item then falls through to
                    // reading its created message by request id.
                    statusCodes = await ExecuteWithRetryAsync(
                        () => batchResponse.GetResponsesStatusCodesAsync(),
                        "FetchBatchStatusCodes",
                        token).ConfigureAwait(false);
                }
                catch { }
                foreach (var (requestId, context) in requestIdToContext)
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        (MapiMessage mapi, int estimatedBytes, string entryId, string folderId, string folderName, int idx, int attempt) = context;
                        int? statusCode = null;
                        // A request id missing from the map leaves statusCode null, taking the
                        // same read-back path.
                        if (statusCodes != null && statusCodes.TryGetValue(requestId, out HttpStatusCode code))
                        {
                            statusCode = (int)code;
                        }

                        bool hasAttachments = requestIdToHasAttachments[requestId];

                        // Fast path: a 2xx with no attachments is finished without reading the
                        // response body.
                        if (statusCode.HasValue && statusCode.Value >= 200 && statusCode.Value < 300 && !hasAttachments)
                        {
                            tracker?.MarkAsProcessed(entryId, "S");
                            success++;
                            // Awaited so progress updates happen in item order; Background
                            // priority keeps them behind more urgent UI work.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = $"{folderDisplayName}/{mapi.Subject ?? "No Subject"}";
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background, token);
                            continue;
                        }
                        else if (statusCode.HasValue && (statusCode.Value < 200 || statusCode.Value >= 300))
                        {
                            // For 429, 503 and 504 the loop pauses a fixed 2 s, which also delays
                            // the items after this one. Any non-2xx is re-queued rather than
                            // counted as failed.
                            if (statusCode.Value == 429 || statusCode.Value == 503 || statusCode.Value == 504)
                            {
                                await Task.Delay(2000, token);
                            }
                            _retryQueue.Enqueue((mapi, estimatedBytes, entryId, folderId, folderName, idx, attempt + 1));
                            continue;
                        }

                        // Reached for a 2xx message with attachments, or when no status code is
                        // known.
                        Message? messageResponse = null;
                        //Additional retry for getting response
                        try
                        {
                            messageResponse = await ExecuteWithRetryAsync(
                                () => batchResponse.GetResponseByIdAsync<Message>(requestId),
                                "FetchMessageByReqId",
                                token).ConfigureAwait(false);
                        }
                        catch { }
                        // A missing body means the created id is unknown, so the item is retried
                        // rather than counted.
                        if (messageResponse == null)
                        {
                            _retryQueue.Enqueue((mapi, estimatedBytes, entryId, folderId, folderName, idx, attempt + 1));
                            continue;
                        }

                        if (hasAttachments)
                        {
                            // Attachments are uploaded to the message just created, using its
                            // Graph id. An exception here goes to the handlers below: throttling
                            // re-queues the whole item, anything else counts as failed.
                            await UploadMessageAttachmentsAsync(messageResponse.Id, mapi, folderDisplayName, entryId, idx, tracker, token);
                        }

                        tracker?.MarkAsProcessed(entryId, "S");
                        success++;
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = $"{folderDisplayName}/{mapi.Subject ?? "No Subject"}";
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background, token);

                        messageResponse = null;
                    }
                    catch (ServiceException ex)
                    {
                        Log($"[##] Failed to process message '{context.msg.Subject ?? "No Subject"}', Entry Id: {context.entryId}, Index: {context.idx} in folder '{folderDisplayName}': {ex.Message} : [{ex.ResponseStatusCode}]{ex.RawResponseBody}");
                        // Throttling and unavailable responses are retried. Any other service
                        // error is a permanent failure for this item.
                        if (ex.ResponseStatusCode == 429 || ex.ResponseStatusCode == 503 || ex.ResponseStatusCode == 504)
                        {
                            int delayMsStatus = 2000;
                            // A numeric Retry-After in seconds overrides the 2 s default, e.g.
                            // "Retry-After: 5" gives 5000 ms. A non-numeric value fails
                            // int.TryParse and keeps 2000.
                            if (ex.ResponseHeaders != null && ex.ResponseHeaders.TryGetValues("Retry-After", out var values)
                                && int.TryParse(values.FirstOrDefault(), out var secs) && secs > 0)
                            {
                                delayMsStatus = secs * 1000;
                            }
                            await Task.Delay(delayMsStatus, token);
                            _retryQueue.Enqueue((context.msg, context.estimatedBytes, context.entryId, context.folderId, context.folderName, context.idx, context.attempt + 1));
                        }
                        else
                        {
                            failed++;
                            // Failures are recorded with the folder id as well as the entry id.
                            tracker?.MarkAsProcessed(context.entryId, "F", context.folderId);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the catch-all below does not count a cancellation as a
                        // failed message.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error counts as a permanent failure with no retry.
                        failed++;
                        tracker?.MarkAsProcessed(context.entryId, "F", context.folderId);
                        var err = ex as ServiceException;
                        Log($"[$] Failed to process message '{context.msg.Subject ?? "No Subject"}', Entry Id: {context.entryId}, Folder Id: {context.folderId}, Index: {context.idx} in folder '{folderDisplayName}': {ex.Message} : [{err?.ResponseStatusCode}]{err?.RawResponseBody}");
                    }
                }

                // Drops per-batch maps and response data before returning.
                requestIdToContext.Clear();
                requestIdToHasAttachments.Clear();
                statusCodes?.Clear();

                batchRequestContentCollection = null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The per-item loop handles its own exceptions, so errors reaching here come
                // mainly from building the batch steps. Every item in the batch is then re-queued
                // with attempt + 1.
                int delayMs2 = 2000;
                if (ex is ServiceException se)
                {
                    // The same Retry-After parsing as above. Here the value only appears in the
                    // log line.
                    if (se.ResponseHeaders != null && se.ResponseHeaders.TryGetValues("Retry-After", out var values2)
                        && int.TryParse(values2.FirstOrDefault(), out var secs2) && secs2 > 0)
                    {
                        delayMs2 = secs2 * 1000;
                    }
                    Log($"Batch post error (prebuilt): {ex.Message}:[{se.ResponseStatusCode}] (Retry-After:{delayMs2 / 1000}s) {se.RawResponseBody}");
                }
                else
                {
                    Log($"Batch post error (prebuilt): {ex.Message}");
                }
                foreach (var item in preparedBatch)
                {
                    _retryQueue.Enqueue((item.msg, item.estimatedBytes, item.entryId, item.folderId, item.folderName, item.idx, item.attempt + 1));
                }
            }

            // Runs after the normal path and after the outer handler, so the caller's list is
            // empty once every item has been counted or queued. The early return on a null batch
            // response leaves the list as it was.
            preparedBatch.Clear();
            preparedBatch.TrimExcess();
            preparedBatch = null;
            return (success, failed);
        }
    }
}
