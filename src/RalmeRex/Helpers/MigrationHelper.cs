/*
 * Moves items from an OLM archive into a target mailbox. Mail is extracted and uploaded one
 * message at a time. Calendar items, contacts and tasks are gathered into batches of up to
 * GraphBatchMaxRequests and sent through EwsUploader. These three paths first route on-premises
 * Exchange targets to separate handlers; otherwise they locate the target user through Graph and
 * open an EWS service for that mailbox. In incremental mode an IncrementalHelper loaded per folder
 * skips entry IDs already recorded. Progress is reported to the view model through the Avalonia UI
 * dispatcher, and demo mode caps both the progress bar and the work done at GraphBatchMaxRequests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using Avalonia.Threading;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;
using static RalmeRex.Pages.SelectToTaskPage;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        private sealed partial class ResilientRetryHandler : DelegatingHandler
        {
            /// <summary>
            /// Computes the wait before the next retry: the base delay doubled for each attempt,
            /// plus random jitter, capped at the maximum delay.
            /// </summary>
            private TimeSpan GetBackoffDelay(int attempt)
            {
                // Random.Next excludes its upper bound, so the jitter ranges from 50 to 249 ms and
                // spreads out retries that would otherwise fire at the same moment.
                int jitterMs = new Random().Next(50, 250);
                // Example: with a 500 ms base, attempt 3 gives 500 × 2³ = 4000 ms plus jitter, so
                // 4050 to 4249 ms.
                double exponentialMs = _baseDelay.TotalMilliseconds * Math.Pow(2, attempt) + jitterMs;
                // Once the exponential term passes _maxDelay, every later attempt waits exactly
                // _maxDelay.
                return TimeSpan.FromMilliseconds(Math.Min(_maxDelay.TotalMilliseconds, exponentialMs));
            }
        }

        #region Folder Migration Methods
        /// <summary>
        /// Walks the paged Graph user list, following OdataNextLink until a page holds a user whose
        /// Mail equals the target mailbox. Returns null when the pages run out or when the first
        /// page is null.
        /// </summary>
        private async Task<User?> FindTargetUserAsync(UserCollectionResponse? page)
        {
            while (page != null)
            {
                // The match is exact and case-sensitive. SingleOrDefault throws if one page holds
                // more than one user with that address.
                User? user = page.Value?.SingleOrDefault(u => u.Mail == viewModel.TargetMailbox);
                // Stops as soon as a match is found or no further page exists, so each extra page
                // costs one more request.
                if (user != null || string.IsNullOrEmpty(page.OdataNextLink)) return user;
                page = await _graphClient.Users.WithUrl(page.OdataNextLink).GetAsync();
            }
            return null;
        }

        /// <summary>
        /// Uploads one folder's mail message by message, tallying successes, skips and failures.
        /// Each successful upload is recorded in the tracker so that later incremental runs can
        /// skip it.
        /// </summary>
        private async Task ProcessMailMessagesAsync(OlmFolder sourceFolder, CancellationToken token)
        {
            long processedCount = 0;
            var itemsToDelete = new ConcurrentBag<string>();
            int success = 0;
            int alreadyMigrated = 0;
            int failed = 0;
            // HasMigrated below relies on what is loaded here, so the load must happen before the
            // loop starts.
            IncrementalHelper tracker = new IncrementalHelper();

            if (viewModel.IsIncrementalChecked)
            {
                tracker.LoadMigratedEntryIds(sourceFolder.Name);
                tracker.LoadLastMigratedMessage();
            }

            // The demo cap matches the break inside the loop. For example, with a cap of 20 and a
            // folder of 35 messages, the maximum becomes 20.
            if (App.IsDemo && sourceFolder.MessageCount >= GraphBatchMaxRequests)
            {
                viewModel.ProgressMaximum = GraphBatchMaxRequests;
            }
            else
            {
                viewModel.ProgressMaximum = sourceFolder.MessageCount;
            }
            viewModel.ProgressValue = 0;

            // Opened once on PstPath; each message is extracted from it by entry ID inside the
            // loop.
            var olm = new OlmStorage(PstPath);
            foreach (var messageInfo in sourceFolder.EnumerateMessages())
            {
                // The resulting cancellation is caught below, logged, and ends the loop, so this
                // method returns normally instead of throwing.
                token.ThrowIfCancellationRequested();
                // Demo mode stops as soon as either successes or processed items reach the cap.
                if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                    break;

                try
                {
                    string entryId = messageInfo.EntryId;

                    // Recorded items are counted and skipped before extraction and never add to
                    // processedCount.
                    if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                    {
                        alreadyMigrated++;
                        continue;
                    }

                    var message = olm.ExtractMapiMessage(entryId);

                    // Without the DateRange option every message passes. With it the window is
                    // half-open: FilterFromDate is included and FilterToDate is excluded.
                    if (viewModel.SelectedFromOption != "DateRange" ||
                        (message.DeliveryTime >= viewModel.FilterFromDate && message.DeliveryTime < viewModel.FilterToDate))
                    {
                        // If the target already holds a calendar item matching this message, that
                        // item is deleted and counted as a success when the result is 1. The
                        // tracker records it under the calendar item's ID. The message itself is
                        // then skipped whatever the delete returned.
                        if (IsCalendarSupported(viewModel) && viewModel.SelectedCategoryOption != "Calendar")
                        {
                            var existingCalendarItem = await GetExistingCalendarItemAsync(viewModel, message);
                            if (existingCalendarItem != null)
                            {
                                int deleteResult = await DeleteExistingCalendarItemAsync(viewModel, existingCalendarItem);
                                if (deleteResult == 1)
                                {
                                    success++;
                                    if (App.IsEmailPaused)
                                        await tracker.SaveMigratedId(entryId, existingCalendarItem.Id, message.DeliveryTime.ToString("o"));
                                    else
                                        await tracker.SaveMigratedIdAsync(entryId, existingCalendarItem.Id, message.DeliveryTime.ToString("o"));
                                }
                                continue;
                            }
                        }
                        // With the calendar category selected, appointments and activities are
                        // left out of the mail upload.
                        if (viewModel.IsCalendar && (((MapiMessageItemBase)message).MessageClass == "IPM.Activity" ||
                                                     ((MapiMessageItemBase)message).MessageClass == "IPM.Appointment"))
                        {
                            continue;
                        }
                        // With no calendar option chosen, meeting responses are recognised
                        // case-insensitively by subject prefix and skipped. For example,
                        // "Accepted: Review" lowers to "accepted: review" and is dropped. A null
                        // subject becomes "" and passes.
                        if (viewModel.SelectedCalendarOption == CalendarOption.None)
                        {
                            string subject = message.Subject?.ToLowerInvariant() ?? "";
                            if (subject.StartsWith("accepted:") || subject.StartsWith("canceled:") || subject.StartsWith("cancelled:") || subject.StartsWith("declined:"))
                            {
                                continue;
                            }
                        }

                        // A delivery time later than the current UTC time is moved two minutes
                        // earlier. The shift happens only once, so a time far in the future is
                        // still in the future at upload.
                        if (message.DeliveryTime > DateTime.UtcNow)
                        {
                            message.DeliveryTime = message.DeliveryTime.AddMinutes(-2);
                        }

                        var messageResult = await UploadMailAsync(message.ToMailMessage(), olm, messageInfo,
                                     viewModel, sourceFolder, token, outlookService);

                        // Only successful uploads are recorded, with the subject as the second
                        // value. SaveMigratedId is used while paused and SaveMigratedIdAsync
                        // otherwise; both are awaited before the next message.
                        if (messageResult)
                        {
                            if (App.IsEmailPaused)
                                await tracker.SaveMigratedId(entryId, message.Subject, message.DeliveryTime.ToString("o"));
                            else
                                await tracker.SaveMigratedIdAsync(entryId, message.Subject, message.DeliveryTime.ToString("o"));
                        }
                        // Every message that reaches the upload adds exactly one to either success
                        // or failed.
                        success = success + (messageResult ? 1 : 0);
                        failed = failed + (messageResult ? 0 : 1);
                    }
                    else
                    {
                        // Messages outside the date window are only logged, yet they still count
                        // as processed below.
                        Log($"Not match the filter date for message subject :- {message.Subject}");
                    }
                    // Reached only by messages that were uploaded, failed to upload or were
                    // filtered by date. Any continue above bypasses it.
                    processedCount++;
                }
                catch (OperationCanceledException)
                {
                    Log($"[{DateTime.Now}] Migration was stopped by user.");
                    break;
                }
                catch (Exception ex)
                {
                    // Extraction or upload errors count as one failure, and the loop moves on to
                    // the next message.
                    failed++;
                    Log($"Failed to migrate message: {ex.Message}");
                }
            }
            // If pausing is on when the loop ends, this polls every 500 ms until it clears, before
            // the final progress value and totals are written.
            if (App.IsEmailPaused)
            {
                while (App.IsEmailPaused)
                    await Task.Delay(500);
            }

            // Posted to the UI thread without waiting. Skipped messages are not part of
            // processedCount, so the bar can stop short of its maximum.
            Dispatcher.UIThread.Post(() => viewModel.ProgressValue = processedCount);
            Log($"Already Migrated Email count: {alreadyMigrated}");
            Log($"Successfuly Email count: {success}");
            Log($"Failed Email count: {failed}");
        }

        /// <summary>
        /// Migrates appointments from a calendar folder. On-premises targets are handed to the
        /// _OnPremise variant. Otherwise the Graph user is found, an EWS service is created for the
        /// target mailbox, and appointments are uploaded in batches on a background thread.
        /// </summary>
        private async Task ProcessCalendarMessagesAsync(OlmFolder calendarFolder, CancellationToken token)
        {
            int processedCount = 0;
            int success = 0, alreadyMigrated = 0, failed = 0;

            // Awaited so that progress is reset on the UI thread before any batch reports.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = App.IsDemo && calendarFolder.MessageCount >= GraphBatchMaxRequests
                    ? GraphBatchMaxRequests
                    : calendarFolder.MessageCount;
            });

            ExchangeService ewsService;
            EWSOfficeHelper ewsHelper;

            // Every on-premises option takes the same path and returns afterwards, skipping the
            // Graph lookup. Any other option falls through.
            switch (viewModel.SelectedToOption)
            {
                case "OnPremiseExchange4Yrs":
                case "OnPremiseExchange3Yrs":
                case "OnPremiseExchange2Yrs":
                case "OnPremiseExchange2013Yrs":
                case "OnPremiseExchange2010Yrs":
                case "OnPremiseExchange2007Yrs":
                    ewsService = ConnectOnPremisesExchangeToEws();
                    ewsHelper = new EWSOfficeHelper(viewModel);

                    await ProcessCalendarMessagesAsync_OnPremise(calendarFolder, ewsService, ewsHelper, token);
                    return;
            }

            // In file mode the selected file name is appended with a backslash. This path only
            // names the source in the log; the storage below opens PstPath in both modes.
            string graphPstPath = viewModel.SelectedPSTMode == PstMode.Folder
                ? PstPath
                : PstPath + "\\" + viewModel.SeletedPSTFiles.FileName;

            if (viewModel.SelectedPSTMode == PstMode.Folder)
                Log($"Migrating Calendar from folder: {Path.GetFileName(graphPstPath)}");
            else
                Log($"Migrating Calendar from pst: {Path.GetFileName(graphPstPath)}");

            var olm = new OlmStorage(PstPath);
            var users = _graphClient.Users;
            var tracker = new IncrementalHelper();
            var calendarList = new List<(MapiMessage Message, string EntryId)>();

            UserCollectionResponse? userCollection = await users.GetAsync();
            User? currentUser = await FindTargetUserAsync(userCollection);
            // If no Graph user matches the target mailbox, the method returns without logging or
            // uploading.
            if (currentUser == null) return;

            if (viewModel.IsIncrementalChecked)
            {
                tracker.LoadMigratedEntryIds(calendarFolder.Name);
                tracker.LoadLastMigratedMessage();
            }

            ewsService = await CreateEWSServiceAsync(viewModel.TargetMailbox);
            ewsHelper = new EWSOfficeHelper(viewModel);

            // The loop runs on a thread-pool thread. The counters and calendarList are captured by
            // this lambda and touched only inside it, while progress goes back through the
            // dispatcher.
            await Task.Run(async () =>
            {
                foreach (var messageInfo in calendarFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();

                    if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                        break;

                    try
                    {
                        string entryId = messageInfo.EntryId;

                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            // Already-migrated IDs are marked as processed with "K" and skipped
                            // before extraction.
                            tracker.MarkAsProcessed(entryId, "K", null);
                            alreadyMigrated++;
                            continue;
                        }

                        MapiMessage message = olm.ExtractMapiMessage(entryId);

                        // Only appointments are collected, and only when the calendar category is
                        // selected. Other items are read but neither uploaded nor counted as
                        // processed.
                        if (((MapiMessageItemBase)message).MessageClass == "IPM.Appointment" && viewModel.IsCalendar)
                        {
                            calendarList.Add((message, entryId));
                        }

                        // A batch is sent when it holds exactly GraphBatchMaxRequests items. For
                        // example, with a cap of 20 and 45 appointments, batches go out at 20 and
                        // 40, and the last 5 are flushed after the loop, so processedCount reads
                        // 20, 40, 45.
                        if (calendarList.Count == GraphBatchMaxRequests)
                        {
                            var result = await EwsUploader.UploadCalendarEventAsync(
                                    calendarList, ewsService, viewModel,
                                    calendarFolder.Name, ewsHelper,
                                    tracker, token);
                            // processedCount grows by whole batches, so the demo cap is only
                            // reached between batches.
                            int s = result.success, f = result.failed;
                            success += s; failed += f;
                            processedCount += calendarList.Count;
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue = processedCount;
                            }, DispatcherPriority.Background);

                            // Cleared so that the next batch starts empty and the final flush sees
                            // only the remainder.
                            calendarList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Unlike in the mail path, cancellation leaves this method, and a partly
                        // filled batch is not uploaded.
                        throw; // Let it propagate to main cancellation handler
                    }
                    catch (Exception ex)
                    {
                        // An exception from extraction or from a batch upload lands here and
                        // counts as a single failure.
                        failed++;
                        Console.WriteLine("[EWS ERROR] Failed to extract message: " + ex.Message);
                    }
                }

                // Sends the remainder that never filled a whole batch.
                if (calendarList.Count > 0)
                {
                    var result = await EwsUploader.UploadCalendarEventAsync(
                                     calendarList, ewsService, viewModel,
                                     calendarFolder.Name, ewsHelper,
                                     tracker, token);
                    int s = result.success, f = result.failed;
                    success += s; failed += f;
                    processedCount += calendarList.Count;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background);

                    calendarList.Clear();
                }
                // Written from the background thread once every batch has been sent.
                Log($"Calendar migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {calendarFolder.Name}");
            });
        }

        /// <summary>
        /// Migrates contacts with the same routing and batching as calendar items. It collects
        /// IPM.Contact items into batches for EwsUploader.UploadContactAsync, which receives no
        /// tracker, and it keeps no already-migrated count.
        /// </summary>
        private async Task ProcessContactsMessagesAsync(OlmFolder contactsFolder, CancellationToken token)
        {
            int processedCount = 0;
            int success = 0, failed = 0;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressMaximum = App.IsDemo && contactsFolder.MessageCount >= GraphBatchMaxRequests
                    ? GraphBatchMaxRequests
                    : contactsFolder.MessageCount;
                viewModel.ProgressValue = 0;
            });

            ExchangeService ewsService;
            EWSOfficeHelper ewsHelper;

            switch (viewModel.SelectedToOption)
            {
                case "OnPremiseExchange4Yrs":
                case "OnPremiseExchange3Yrs":
                case "OnPremiseExchange2Yrs":
                case "OnPremiseExchange2013Yrs":
                case "OnPremiseExchange2010Yrs":
                case "OnPremiseExchange2007Yrs":
                    ewsService = ConnectOnPremisesExchangeToEws();
                    ewsHelper = new EWSOfficeHelper(viewModel);

                    await ProcessContactsMessagesAsync_OnPremise(contactsFolder, ewsService, ewsHelper, token);
                    return;
            }

            string graphPstPath = viewModel.SelectedPSTMode == PstMode.Folder
                ? PstPath
                : PstPath + "\\" + viewModel.SeletedPSTFiles.FileName;

            if (viewModel.SelectedPSTMode == PstMode.Folder)
                Log($"Migrating Contacts from folder: {Path.GetFileName(graphPstPath)}");
            else
                Log($"Migrating Contacts from pst: {Path.GetFileName(graphPstPath)}");

            var olm = new OlmStorage(PstPath);
            var users = _graphClient.Users;
            var tracker = new IncrementalHelper();

            var contactList = new List<MapiMessage>();

            UserCollectionResponse? userCollection = await users.GetAsync();
            User? currentUser = await FindTargetUserAsync(userCollection);
            // Returns without logging when the target mailbox matches no Graph user.
            if (currentUser == null) return;

            if (viewModel.IsIncrementalChecked)
            {
                tracker.LoadMigratedEntryIds(contactsFolder.Name);
                tracker.LoadLastMigratedMessage();
            }

            ewsService = await CreateEWSServiceAsync(viewModel.TargetMailbox);
            ewsHelper = new EWSOfficeHelper(viewModel);

            // Runs the extraction and batch loop off the UI thread; counters are confined to this
            // lambda.
            await Task.Run(async () =>
            {
                foreach (var messageInfo in contactsFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();

                    if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                        break;

                    try
                    {
                        string entryId = messageInfo.EntryId;

                        // Extraction happens before the incremental check, so already-migrated
                        // contacts are still read from the archive before being skipped without
                        // being counted.
                        MapiMessage message = olm.ExtractMapiMessage(messageInfo);

                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            continue;

                        // Only contact-class items enter the batch; other items are silently
                        // passed over.
                        if (((MapiMessageItemBase)message).MessageClass == "IPM.Contact")
                        {
                            contactList.Add(message);
                        }

                        // When the batch reaches GraphBatchMaxRequests it is uploaded, and
                        // processedCount advances by its size.
                        if (contactList.Count == GraphBatchMaxRequests)
                        {
                            var result = await EwsUploader.UploadContactAsync(contactList,
                                ewsService, viewModel, contactsFolder.Name, ewsHelper, token);
                            success += result.success;
                            failed += result.failed;
                            processedCount += contactList.Count;

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue = processedCount;
                            }, DispatcherPriority.Background);

                            contactList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that cancellation ends the method; a pending partial batch
                        // is not sent.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Errors from extraction or from a batch upload each count as one failure.
                        failed++;
                        Console.WriteLine("[EWS ERROR] Failed to extract contact: " + ex.Message);
                    }
                }

                // Flushes the final partial batch.
                if (contactList.Count > 0)
                {
                    var result = await EwsUploader.UploadContactAsync(contactList,
                            ewsService, viewModel, contactsFolder.Name, ewsHelper, token);
                    success += result.success;
                    failed += result.failed;
                    processedCount += contactList.Count;
                    // Unlike the other progress updates, this final one also takes the token.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background, token);

                    contactList.Clear();
                }
                Log($"Contacts migration completed. Success: {success}, Failed: {failed} from folder: {contactsFolder.Name}");
            });
        }

        /// <summary>
        /// Migrates tasks and posts with the same routing and batching as calendar items, handing
        /// each full batch and the tracker to EwsUploader.UploadTaskAsync on a background thread.
        /// The summary is logged after the background work completes.
        /// </summary>
        private async Task ProcessTasksMessagesAsync(OlmFolder tasksFolder, CancellationToken token)
        {
            int processedCount = 0;
            int success = 0, alreadyMigrated = 0, failed = 0;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = App.IsDemo && tasksFolder.MessageCount >= GraphBatchMaxRequests
                    ? GraphBatchMaxRequests
                    : tasksFolder.MessageCount;
            });

            ExchangeService ewsService;
            EWSOfficeHelper ewsHelper;

            switch (viewModel.SelectedToOption)
            {
                case "OnPremiseExchange4Yrs":
                case "OnPremiseExchange3Yrs":
                case "OnPremiseExchange2Yrs":
                case "OnPremiseExchange2013Yrs":
                case "OnPremiseExchange2010Yrs":
                case "OnPremiseExchange2007Yrs":
                    ewsService = ConnectOnPremisesExchangeToEws();
                    ewsHelper = new EWSOfficeHelper(viewModel);

                    await ProcessTasksMessagesAsync_OnPremise(tasksFolder, ewsService, ewsHelper, token);
                    return;
            }

            string graphPstPath = viewModel.SelectedPSTMode == PstMode.Folder
                ? PstPath
                : PstPath + "\\" + viewModel.SeletedPSTFiles.FileName;

            if (viewModel.SelectedPSTMode == PstMode.Folder)
                Log($"Migrating Tasks from folder: {Path.GetFileName(graphPstPath)}");
            else
                Log($"Migrating Tasks from pst: {Path.GetFileName(graphPstPath)}");

            var taskList = new List<(MapiMessage Message, string EntryId)>();
            int skippedDueToFilter = 0;

            var users = _graphClient.Users;
            UserCollectionResponse? userCollection = await users.GetAsync();
            User? currentUser = await FindTargetUserAsync(userCollection);
            // Returns without logging when the target mailbox matches no Graph user.
            if (currentUser == null) return;

            // Storage and tracker are created only after the target user has been found.
            var olm = new OlmStorage(PstPath);
            var tracker = new IncrementalHelper();
            if (viewModel.IsIncrementalChecked)
            {
                tracker.LoadMigratedEntryIds(tasksFolder.Name);
                tracker.LoadLastMigratedMessage();
            }

            ewsService = await CreateEWSServiceAsync(viewModel.TargetMailbox);
            ewsHelper = new EWSOfficeHelper(viewModel);

            await Task.Run(async () =>
            {
                foreach (var messageInfo in tasksFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();

                    if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                        break;

                    try
                    {
                        string entryId = messageInfo.EntryId;

                        // Recorded items are counted as already migrated and skipped before
                        // extraction.
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            alreadyMigrated++;
                            continue;
                        }

                        MapiMessage message = olm.ExtractMapiMessage(entryId);

                        // Both task and post items are collected into the same batch.
                        if (((MapiMessageItemBase)message).MessageClass == "IPM.Task" ||
                            ((MapiMessageItemBase)message).MessageClass == "IPM.Post")
                        {
                            taskList.Add((message, entryId));
                        }

                        // A full batch is uploaded and cleared, and processedCount advances by its
                        // size, which is what the demo check above compares.
                        if (taskList.Count == GraphBatchMaxRequests)
                        {
                            var result = await EwsUploader.UploadTaskAsync(
                                taskList, ewsService, viewModel,
                                tasksFolder.Name, ewsHelper,
                                tracker, token);
                            int s = result.success, f = result.failed;
                            success += s; failed += f;
                            processedCount += taskList.Count;
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue = processedCount;
                            }, DispatcherPriority.Background);

                            taskList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the method with any partial batch left unsent.
                        throw; // Let it propagate to main cancellation handler
                    }
                    catch (Exception ex)
                    {
                        // Errors from extraction or from a batch upload each count as one failure.
                        failed++;
                        Console.WriteLine("[EWS ERROR] Failed to extract task: " + ex.Message);
                    }
                }

                // Sends the last partial batch after enumeration ends.
                if (taskList.Count > 0)
                {
                    var result = await EwsUploader.UploadTaskAsync(
                                     taskList, ewsService, viewModel,
                                     tasksFolder.Name, ewsHelper,
                                     tracker, token);
                    int s = result.success, f = result.failed;
                    success += s; failed += f;
                    processedCount += taskList.Count;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background);

                    taskList.Clear();
                }
            });

            // Logged after Task.Run has completed, so the totals include the final flush.
            Log($"Tasks migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated}, Skipped due to filter: {skippedDueToFilter} from folder: {tasksFolder.Name}");
        }


        #endregion


    }
}
