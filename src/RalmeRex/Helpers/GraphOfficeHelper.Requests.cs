/*
 * Uploads large MAPI attachments to a Microsoft Graph message through resumable upload sessions,
 * converts MAPI messages into Graph Message objects, and decides when and how long to wait before
 * retrying Graph and HTTP calls. The two upload methods run up to six outer attempts. Each attempt
 * creates a fresh upload session and calls the upload task's upload and then its resume.
 * ServiceException outcomes feed the retry-delay helpers further down, and after six failed
 * attempts the attachment is recorded as failed in the IncrementalHelper tracker.
 * ResilientRetryHandler sits in an HTTP handler chain and resends a request on throttling statuses
 * or transport errors, pausing for Retry-After, a backoff or the return of connectivity. Dispose
 * releases the shared _graphClient that every Graph request here goes through.
 */
using Aspose.Email.Mapi;
using Azure.Core;
using HtmlAgilityPack;
using Meziantou.Framework.Win32;
using RalmeRex.Models;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.MailFolders.Item.Messages;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        #region Attachment Upload Functions
        /// <summary>
        /// Returns true as soon as any attempt completes the upload, and false after six failed
        /// attempts or when any exception escapes the loop. That includes cancellation, which the
        /// outer catch turns into false instead of rethrowing. Each Graph call inside an attempt
        /// goes through ExecuteWithRetryAsync with 6 as its last argument, so these outer attempts
        /// sit on top of whatever retrying that helper does.
        /// </summary>
        private async Task<bool> UploadLargeAttachmentAsync(
    string userEmail,
    string messageId,
    string mentryId,
    MapiAttachment attachment,
    IncrementalHelper tracker,
    CancellationToken token)
        {
            try
            {
                // The name falls back from display name to long file name to the literal
                // "attachment", so Graph always receives a non-null name.
                var name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                // Whole megabytes by integer division, used only in log text: 5,767,168 bytes (5.5
                // MB) is reported as 5.
                var sizeMb = attachment.BinaryData.Length / 1024L / 1024L;

                // Describes the file when the session is opened; Size is the full byte count the
                // session is created for, and a missing MIME tag becomes application/octet-stream.
                var attachmentItem = new AttachmentItem
                {
                    AttachmentType = AttachmentType.File,
                    Name = name,
                    Size = attachment.BinaryData.Length,
                    ContentType = attachment.MimeTag ?? "application/octet-stream"
                };

                // Hold the last failure cause for the final log. They are reset after an attempt
                // that ran without throwing, but an earlier cause survives later attempts that
                // only end at the null-session check.
                ServiceException lastServiceEx = null;
                Exception lastEx = null;

                for (int attempt = 0; attempt < 6; attempt++)
                {
                    // Checked at the start of every attempt; the OperationCanceledException it
                    // throws is caught by the outer catch, so cancellation ends in a false return.
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // A new session is opened on every attempt, so a retried upload starts
                        // again from byte zero rather than continuing an earlier session.
                        var uploadSession = await ExecuteWithRetryAsync(
                            () => CreateAttachmentUploadSession(userEmail, messageId, attachmentItem),
                            $"CreateAttachmentUploadSession_Attempt{attempt + 1}",
                            token,
                            6
                        ).ConfigureAwait(false);

                        // No usable upload URL: go straight to the next attempt with no delay and
                        // without recording an exception.
                        if (uploadSession == null || string.IsNullOrWhiteSpace(uploadSession.UploadUrl))
                        {
                            Log($"[ATTEMPT {attempt + 1}/6] Failed to create upload session for '{name}' (Size:{sizeMb}MB), messageId:{messageId}");
                            continue;
                        }

                        // Read-only stream over the attachment bytes, disposed when this attempt's
                        // scope ends; the upload task reads its chunks from it.
                        using var stream = new MemoryStream(attachment.BinaryData, writable: false);
                        // Splits the stream into LargeUploadChunkBytes-sized chunks and sends them
                        // to the session URL through the Graph client's request adapter.
                        var largeTask = new LargeFileUploadTask<AttachmentItem>(uploadSession, stream, LargeUploadChunkBytes, _graphClient.RequestAdapter);

                        // attempt an upload
                        var result = await ExecuteWithRetryAsync(
                            () => largeTask.UploadAsync(),
                            $"LargeUpload_UploadAsync_Attempt{attempt + 1}",
                            token,
                            6
                        ).ConfigureAwait(false);

                        // A null result counts as a failure, the same as UploadSucceeded being
                        // false.
                        if (result?.UploadSucceeded == true)
                        {
                            return true;
                        }

                        // if result was null/failed, attempt a resume once
                        result = await ExecuteWithRetryAsync(
                            () => largeTask.ResumeAsync(),
                            $"LargeUpload_ResumeAsync_Attempt{attempt + 1}",
                            token,
                            6
                        ).ConfigureAwait(false);

                        // A second failure here ends this attempt; the next attempt opens a new
                        // session.
                        if (result?.UploadSucceeded == true)
                        {
                            return true;
                        }

                        Log($"[ATTEMPT {attempt + 1}/6] Upload did not complete for '{name}' (messageId:{messageId}). Retrying...");
                        // clear per-attempt exceptions so final log reports generic failure if all attempts fail
                        lastServiceEx = null;
                        lastEx = null;
                    }
                    catch (ServiceException ex)
                    {
                        // Kept even for a 412, so the final log can report it if the remaining
                        // attempts also fail.
                        lastServiceEx = ex;

                        // 412 PreconditionFailed
                        if (ex.ResponseStatusCode == 412)
                        {
                            // A 412 is handled by re-reading the message's id and changeKey
                            // instead of backing off.
                            Log($"[412][ATTEMPT {attempt + 1}/6] Conflict for messageId:{messageId}. Refreshing message state. Raw:{ex.RawResponseBody}");
                            try
                            {
                                var refreshed = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[userEmail]
                                              .Messages[messageId]
                                              .GetAsync(rc => rc.QueryParameters.Select = new[] { "id,changeKey" }),
                                    "RefreshMessageAfter412",
                                    token,
                                    6
                                ).ConfigureAwait(false);

                                // Keeps the old id if the refresh returns no message; later
                                // attempts and the tracker call use whatever id is current after
                                // this line.
                                messageId = refreshed?.Id ?? messageId;
                                // Short fixed pause before the next attempt. If the token is
                                // cancelled here, the exception is caught and logged below, and
                                // the cancellation check at the top of the loop then ends the
                                // method.
                                await Task.Delay(500, token).ConfigureAwait(false);
                            }
                            catch (Exception rex)
                            {
                                Log($"[412] Refresh message failed for messageId:{messageId}: {rex.Message}");
                            }
                            // Skips the generic backoff below, so a 412 retry costs only the
                            // refresh and the 500 ms pause.
                            continue;
                        }

                        // generic ServiceException handling
                        Log($"[ATTEMPT {attempt + 1}/6] ServiceException during large upload for messageId:{messageId}: {ex.ResponseStatusCode} {ex.Message}. Raw:{ex.RawResponseBody}");
                        // Resolves to the non-generic GetRetryDelay, since the generic one cannot
                        // infer T. With no Retry-After, attempt index 0 passes 1: 2^1 × 250 = 500
                        // ms plus 100–399 ms of jitter gives 600–899 ms.
                        var delay = GetRetryDelay(ex, attempt + 1);
                        // Any exception from the delay, such as cancellation, is swallowed; the
                        // loop's next cancellation check throws if the token was cancelled.
                        try { await Task.Delay(delay, token).ConfigureAwait(false); } catch { }
                        continue;
                    }
                    catch (TaskCanceledException tex) when (!token.IsCancellationRequested)
                    {
                        // The filter separates a timeout from caller cancellation. A
                        // TaskCanceledException caused by the token fails the filter and lands in
                        // the general catch below, after which the check at the top of the loop
                        // stops the method.
                        lastEx = tex;
                        Log($"[ATTEMPT {attempt + 1}/6] Upload timed out for messageId:{messageId}: {tex.Message}. Retrying...");
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        Log($"[ATTEMPT {attempt + 1}/6] Unexpected error during large upload for messageId:{messageId}: {ex.Message}. Retrying...");
                    }
                }

                // final failure logging (explains why if we have a captured cause)
                if (lastServiceEx != null)
                {
                    // Each failure branch marks the attachment under the entry id and the current,
                    // possibly refreshed, messageId, keyed by its PR_ATTACH_NUM value as a string.
                    // The tracker may be null here. The branches differ only in how much error
                    // detail they log.
                    var attachmentId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker?.MarkAttachmentAsFailed(mentryId, messageId, attachmentId);

                    Log($"[FAIL] Large attachment upload failed after 6 attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastServiceEx.ResponseStatusCode} {lastServiceEx.Message}. Raw:{lastServiceEx.RawResponseBody}");
                }
                else if (lastEx != null)
                {
                    var attachmentId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker?.MarkAttachmentAsFailed(mentryId, messageId, attachmentId);
                    Log($"[FAIL] Large attachment upload failed after 6 attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastEx.Message}");
                }
                else
                {
                    var attachmentId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker?.MarkAttachmentAsFailed(mentryId, messageId, attachmentId);
                    Log($"[FAIL] Large attachment upload failed after 6 attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB.");
                }

                return false;
            }
            catch (Exception ex)
            {
                // Recomputed because the name from the try block is out of scope in this catch.
                var name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                Log($"Large attachment upload initialization error for messageId:{messageId}, attachment:'{name}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same six-attempt flow as UploadLargeAttachmentAsync, with two differences. Generic
        /// ServiceException delays come from GetRetryDelayListMessage, and tracker is called
        /// without a null check, so it must be non-null whenever all attempts fail.
        /// </summary>
        private async Task<bool> UploadFailedLargeAttachmentAsync(
    string userEmail,
    string messageId,
    string mentryId,
    MapiAttachment attachment,
    HistoryInfo history,
    IncrementalHelper tracker,
    CancellationToken token)
        {
            try
            {
                var name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                var sizeMb = attachment.BinaryData.Length / 1024L / 1024L;

                var attachmentItem = new AttachmentItem
                {
                    AttachmentType = AttachmentType.File,
                    Name = name,
                    Size = attachment.BinaryData.Length,
                    ContentType = attachment.MimeTag ?? "application/octet-stream"
                };

                ServiceException lastServiceEx = null;
                Exception lastEx = null;

                // Six outer attempts, each opening a new session and running the upload followed
                // by a single resume.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        var uploadSession = await ExecuteWithRetryAsync(
                            () => CreateAttachmentUploadSession(userEmail, messageId, attachmentItem),
                            $"CreateAttachmentUploadSession_Attempt{attempt + 1}",
                            token,
                            6
                        ).ConfigureAwait(false);

                        if (uploadSession == null || string.IsNullOrWhiteSpace(uploadSession.UploadUrl))
                        {
                            Log($"[ATTEMPT {attempt + 1}/6] Failed to create upload session for '{name}' (Size:{sizeMb}MB), messageId:{messageId}");
                            continue;
                        }

                        // Read-only view of the attachment bytes for this attempt only, disposed
                        // before the next attempt starts.
                        using var stream = new MemoryStream(attachment.BinaryData, writable: false);
                        var largeTask = new LargeFileUploadTask<AttachmentItem>(uploadSession, stream, LargeUploadChunkBytes, _graphClient.RequestAdapter);

                        // attempt an upload
                        var result = await ExecuteWithRetryAsync(
                            () => largeTask.UploadAsync(),
                            $"LargeUpload_UploadAsync_Attempt{attempt + 1}",
                            token,
                            6
                        ).ConfigureAwait(false);

                        // Success on the first pass returns immediately, without trying a resume.
                        if (result?.UploadSucceeded == true)
                        {
                            return true;
                        }

                        // if result was null/failed, attempt a resume once
                        result = await ExecuteWithRetryAsync(
                            () => largeTask.ResumeAsync(),
                            $"LargeUpload_ResumeAsync_Attempt{attempt + 1}",
                            token,
                            6
                        ).ConfigureAwait(false);

                        if (result?.UploadSucceeded == true)
                        {
                            return true;
                        }

                        Log($"[ATTEMPT {attempt + 1}/6] Upload did not complete for '{name}' (messageId:{messageId}). Retrying...");
                        // clear per-attempt exceptions so final log reports generic failure if all attempts fail
                        lastServiceEx = null;
                        lastEx = null;
                    }
                    catch (ServiceException ex)
                    {
                        lastServiceEx = ex;

                        // 412 PreconditionFailed
                        if (ex.ResponseStatusCode == 412)
                        {
                            Log($"[412][ATTEMPT {attempt + 1}/6] Conflict for messageId:{messageId}. Refreshing message state. Raw:{ex.RawResponseBody}");
                            try
                            {
                                // Only id and changeKey are requested, keeping the refresh
                                // response small.
                                var refreshed = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[userEmail]
                                              .Messages[messageId]
                                              .GetAsync(rc => rc.QueryParameters.Select = new[] { "id,changeKey" }),
                                    "RefreshMessageAfter412",
                                    token,
                                    6
                                ).ConfigureAwait(false);

                                // As in the other method, the refreshed id replaces messageId for
                                // the remaining attempts and for the tracker call.
                                messageId = refreshed?.Id ?? messageId;
                                await Task.Delay(500, token).ConfigureAwait(false);
                            }
                            catch (Exception rex)
                            {
                                Log($"[412] Refresh message failed for messageId:{messageId}: {rex.Message}");
                            }
                            continue;
                        }

                        // generic ServiceException handling
                        Log($"[ATTEMPT {attempt + 1}/6] ServiceException during large upload for messageId:{messageId}: {ex.ResponseStatusCode} {ex.Message}. Raw:{ex.RawResponseBody}");
                        // Yields the same values as GetRetryDelay: 600–899 ms after the first
                        // attempt, with the base part reaching its 30,000 ms cap once the attempt
                        // number reaches 7.
                        var delay = GetRetryDelayListMessage(ex, attempt + 1);
                        try { await Task.Delay(delay, token).ConfigureAwait(false); } catch { }
                        continue;
                    }
                    catch (TaskCanceledException tex) when (!token.IsCancellationRequested)
                    {
                        lastEx = tex;
                        Log($"[ATTEMPT {attempt + 1}/6] Upload timed out for messageId:{messageId}: {tex.Message}. Retrying...");
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        Log($"[ATTEMPT {attempt + 1}/6] Unexpected error during large upload for messageId:{messageId}: {ex.Message}. Retrying...");
                    }
                }

                // final failure logging (explains why if we have a captured cause)
                if (lastServiceEx != null)
                {
                    var attachmentId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    // No null-conditional here, unlike the other upload method.
                    tracker.MarkAttachmentAsFailed(mentryId, messageId, attachmentId);
                    Log($"[FAIL] Large attachment upload failed after 6 attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastServiceEx.ResponseStatusCode} {lastServiceEx.Message}. Raw:{lastServiceEx.RawResponseBody}");
                }
                else if (lastEx != null)
                {
                    var attachmentId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(mentryId, messageId, attachmentId);
                    Log($"[FAIL] Large attachment upload failed after 6 attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastEx.Message}");
                }
                else
                {
                    var attachmentId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(mentryId, messageId, attachmentId);
                    Log($"[FAIL] Large attachment upload failed after 6 attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB.");
                }

                return false;
            }
            catch (Exception ex)
            {
                var name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                Log($"Large attachment upload initialization error for messageId:{messageId}, attachment:'{name}': {ex.Message}");
                return false;
            }
        }
        #endregion
        #region Helper Functions
        /// <summary>
        /// Maps a MAPI message to a Graph Message for creation in a mailbox. folderDisplayName must
        /// be non-null, because it is compared with "Drafts" through an instance Equals call.
        /// </summary>
        private Message BuildGraphMessage(MapiMessage message, string folderDisplayName)
        {
            var dtUtc = message.DeliveryTime;
            // Converted to UTC and formatted in the round-trip "o" form, which is the string given
            // to the extended time properties.
            var dt = dtUtc.ToUniversalTime();
            var utcDeliveryIso = dt.ToString("o");

            // DateTime.MinValue marks an unset submit time; in that case the delivery time is
            // reused and both stamps are equal.
            var graphSubmit = message.ClientSubmitTime != DateTime.MinValue
                ? message.ClientSubmitTime.ToUniversalTime()
                .ToString("o")
               : utcDeliveryIso;

            var modifiedDateIsoStamp = graphSubmit;
            var createdDateIsoStamp = utcDeliveryIso;

            // The HTML body wins when present, otherwise the plain body, or an empty string when
            // both are missing; ContentType follows the same choice. The read flag comes from the
            // MSGFLAG_READ bit, and missing categories become an empty list.
            var graphMessage = new Message
            {
                Subject = message.Subject ?? "(No Subject)",
                Body = new ItemBody
                {
                    ContentType = !string.IsNullOrEmpty(message.BodyHtml) ? BodyType.Html : BodyType.Text,
                    Content = !string.IsNullOrEmpty(message.BodyHtml) ? message.BodyHtml : (message.Body ?? string.Empty)
                },
                ToRecipients = GetRecipients(message, MapiRecipientType.MAPI_TO)
                                .Select(r => new Recipient { EmailAddress = r })
                                .ToList(),
                CcRecipients = GetRecipients(message, MapiRecipientType.MAPI_CC)
                                .Select(r => new Recipient { EmailAddress = r })
                                .ToList(),
                BccRecipients = GetRecipients(message, MapiRecipientType.MAPI_BCC)
                                 .Select(r => new Recipient { EmailAddress = r })
                                 .ToList(),
                From = new Recipient { EmailAddress = GetSender(message) },
                IsRead = (message.Flags & MapiMessageFlags.MSGFLAG_READ) != 0,
                Importance = Importance.Normal,
                SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                {
                    new SingleValueLegacyExtendedProperty
                    {
                        // Extended properties are set by tag: 0x0E06 receives the delivery-time
                        // stamp, and 0x0039 receives the submit-time stamp, or the delivery time
                        // when submit time is unset.
                        Id = $"SystemTime 0x0E06",
                        Value = createdDateIsoStamp
                    },
                    new SingleValueLegacyExtendedProperty
                    {
                        Id = $"SystemTime 0x0039",
                        Value = modifiedDateIsoStamp
                    }
                },

                Categories = message.Categories?.ToList() ?? new List<string>()
            };

            // Messages for any folder not named Drafts, compared case-insensitively, also get
            // integer property 0x0E07 set to 4.
            if (!folderDisplayName.Equals("Drafts", StringComparison.OrdinalIgnoreCase))
            {
                graphMessage.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
                {
                    Id = "Integer 0x0E07",
                    Value = "4"
                });
            }

            // PR_IMPORTANCE 2 maps to High and 0 maps to Low; any other value keeps the Normal set
            // above.
            var importance = message.GetPropertyInt32(MapiPropertyTag.PR_IMPORTANCE);
            if (importance == 2)
            {
                graphMessage.Importance = Importance.High;
            }
            else if (importance == 0)
            {
                graphMessage.Importance = Importance.Low;
            }

            return graphMessage;
        }

        /// <summary>
        /// Builds header objects from the PR_TRANSPORT_MESSAGE_HEADERS property and returns an
        /// empty list when that property is absent, null or empty.
        /// </summary>
        private List<InternetMessageHeader> GetInternetHeaders(MapiMessage message)
        {
            var headers = new List<InternetMessageHeader>();

            foreach (var prop in message.Properties)
            {
                if (prop.Key == MapiPropertyTag.PR_TRANSPORT_MESSAGE_HEADERS)
                {
                    var val = prop.Value;
                    if (val != null)
                    {
                        var headerString = val.GetString();
                        if (!string.IsNullOrEmpty(headerString))
                        {
                            using var reader = new StringReader(headerString);
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // A line starting with a space or tab continues the previous
                                // header: "Subject: Hello" followed by "\tworld" gives the value
                                // "Hello world". Before any header exists, such a line falls
                                // through to the colon check instead.
                                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                                {
                                    headers[headers.Count - 1].Value += " " + line.Trim();
                                    continue;
                                }
                                // Splits at the first colon only, so "Received: from a:25" yields
                                // the name Received and the value "from a:25". Lines with no
                                // colon, or starting with one, are dropped.
                                var parts = line.IndexOf(':');
                                if (parts > 0)
                                {
                                    var name = line.Substring(0, parts).Trim();
                                    var value = line.Substring(parts + 1).Trim();
                                    headers.Add(new InternetMessageHeader
                                    {
                                        Name = name,
                                        Value = value
                                    });
                                }
                            }
                        }
                    }
                }
            }

            return headers;
        }

        /// <summary>
        /// Removes backslash control words made of letters and digits, and every brace, then trims:
        /// "{\rtf1 Hello\par}" becomes "Hello". Null or empty input, or a regex failure, gives an
        /// empty string.
        /// </summary>
        private string RtfToPlainText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf))
                return string.Empty;

            try
            {
                return Regex.Replace(rtf, @"\\[a-zA-Z0-9]+|[{}]", string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion

        private sealed partial class ResilientRetryHandler : DelegatingHandler
        {
            private readonly int _maxRetries;
            private readonly TimeSpan _baseDelay;
            /// <summary>
            /// Upper bound for a date-form Retry-After in GetDelay; seconds-form values are not
            /// limited by it.
            /// </summary>
            private readonly TimeSpan _maxDelay;

            /// <summary>
            /// A negative retry count is clamped to zero, so every request is then sent exactly
            /// once.
            /// </summary>
            public ResilientRetryHandler(int maxRetries, TimeSpan baseDelay, TimeSpan maxDelay)
            {
                _maxRetries = Math.Max(0, maxRetries);
                _baseDelay = baseDelay;
                _maxDelay = maxDelay;
            }

            /// <summary>
            /// Sends the request, waiting first while ConnectivityHelper reports being offline, and
            /// repeats until a response does not qualify for a retry or the budget runs out. Each
            /// wait races the delay against WaitForNextOnlineAsync, so regained connectivity cuts
            /// it short. Task.WhenAny does not throw, so a cancelled delay also just ends the wait,
            /// and the next pass runs with the cancelled token.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var attempt = 0;

                while (true)
                {
                    HttpResponseMessage response = null;

                    try
                    {
                        await ConnectivityHelper.WaitIfOfflineAsync(cancellationToken).ConfigureAwait(false);
                        response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                        // After _maxRetries retries, the last response is returned as is, even a
                        // 429 or 503.
                        if (!ShouldRetry(response, attempt))
                        {
                            return response;
                        }

                        // The delay is read before disposal because it comes from the response
                        // headers; disposing releases the response before the wait.
                        var retryDelay = GetDelay(response, attempt);
                        response.Dispose();

                        await Task.WhenAny(
                            Task.Delay(retryDelay, cancellationToken),
                            ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken))
                            .ConfigureAwait(false);
                        attempt++;
                        continue;
                    }
                    catch (HttpRequestException) when (attempt < _maxRetries)
                    {
                        await Task.WhenAny(
                            Task.Delay(GetBackoffDelay(attempt), cancellationToken),
                            ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken))
                            .ConfigureAwait(false);
                        attempt++;
                        continue;
                    }
                    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < _maxRetries)
                    {
                        await Task.WhenAny(
                            Task.Delay(GetBackoffDelay(attempt), cancellationToken),
                            ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken))
                            .ConfigureAwait(false);
                        attempt++;
                        continue;
                    }
                }
            }

            /// <summary>
            /// Retries 429, 503 and 504, plus 403 when it carries a Retry-After header. With
            /// _maxRetries 3, attempts 0–2 may retry and attempt 3 returns whatever arrived.
            /// </summary>
            private bool ShouldRetry(HttpResponseMessage response, int attempt)
            {
                if (attempt >= _maxRetries)
                {
                    return false;
                }

                var statusCode = (int)response.StatusCode;

                if (statusCode == 429 || statusCode == 503 || statusCode == 504)
                {
                    return true;
                }

                if (statusCode == 403 && response.Headers.Contains("Retry-After"))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A Retry-After in seconds is used directly, so "5" waits 5 s. An HTTP date is used
            /// only when it lies between now and _maxDelay. Otherwise, or without the header,
            /// GetBackoffDelay(attempt) decides.
            /// </summary>
            private TimeSpan GetDelay(HttpResponseMessage response, int attempt)
            {
                if (response.Headers.TryGetValues("Retry-After", out var values))
                {
                    var raw = values.FirstOrDefault();
                    if (int.TryParse(raw, out var seconds) && seconds >= 0)
                    {
                        return TimeSpan.FromSeconds(seconds);
                    }

                    if (DateTimeOffset.TryParse(raw, out var retryAt))
                    {
                        var fromDate = retryAt - DateTimeOffset.UtcNow;
                        if (fromDate > TimeSpan.Zero && fromDate < _maxDelay)
                        {
                            return fromDate;
                        }
                    }
                }

                return GetBackoffDelay(attempt);
            }
        }

        /// <summary>
        /// Classifies a ServiceException as transient: status 429, 503 or 504; a 403 whose message
        /// mentions applicationThrottled; or any message containing IncomingBytes limit,
        /// TooManyRequests, Throttled or temporarily unavailable, all matched case-insensitively.
        /// Everything else, including a plain 403, returns false.
        /// </summary>
        internal static bool ShouldRetry<T>(ServiceException ex)
        {
            var code = ex.ResponseStatusCode;
            var message = ex.Message ?? string.Empty;

            // Throttling / backend pressure
            if (code == 429 || code == 503 || code == 504)
            {
                return true;
            }

            if (code == 403 && message.Contains("applicationThrottled", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (message.Contains("IncomingBytes limit", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (message.Contains("TooManyRequests", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Throttled", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Honours a seconds-form Retry-After capped at 120 s. Otherwise it waits 2^(attempt+1)
        /// seconds capped at 60: attempt 1 waits 4 s, and attempt 5 would be 64 s and becomes 60. A
        /// date-form header is not parsed here and falls back to the exponent.
        /// </summary>
        internal static TimeSpan GetRetryDelay<T>(ServiceException ex, int attempt)
        {
            if (ex.ResponseHeaders != null && ex.ResponseHeaders.TryGetValues("Retry-After", out var values) && values != null)
            {
                var raw = values.FirstOrDefault();
                if (int.TryParse(raw, out var seconds) && seconds >= 0)
                {
                    return TimeSpan.FromSeconds(Math.Min(120, seconds));
                }
            }

            // Fallback exponential backoff: 2s, 4s, 8s... capped at 60s
            return TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt + 1)));
        }

        /// <summary>
        /// Adds the UTF-8 byte count of s to p.size, passed by ref so the change lands in the
        /// caller's variable. Null or empty adds nothing, and "héllo" adds 6.
        /// </summary>
        private static void AddUtf8String(string s, ref UploadPerfCounters p)
        {
            if (!string.IsNullOrEmpty(s))
            {
                p.size += System.Text.Encoding.UTF8.GetByteCount(s);
            }
        }

        /// <summary>
        /// A Retry-After in seconds wins, capped at 120 s. A future HTTP date is used without a
        /// cap. Any error while reading headers is ignored. Otherwise the wait is 2^min(10,
        /// attempt) × 250 ms, capped at 30,000 ms, plus jitter: attempt 3 gives 2,000 ms plus
        /// 100–399 ms.
        /// </summary>
        internal static TimeSpan GetRetryDelay(ServiceException ex, int attempt)
        {
            try
            {
                if (ex.ResponseHeaders != null && ex.ResponseHeaders.TryGetValues("Retry-After", out var values))
                {
                    var raw = values.FirstOrDefault();
                    if (int.TryParse(raw, out var seconds) && seconds >= 0)
                    {
                        return TimeSpan.FromSeconds(Math.Min(120, seconds));
                    }

                    if (DateTimeOffset.TryParse(raw, out var retryAt))
                    {
                        var delay = retryAt - DateTimeOffset.UtcNow;
                        if (delay > TimeSpan.Zero)
                        {
                            return delay;
                        }
                    }
                }
            }
            catch { }

            // Jitter from 100 to 399 ms inclusive, drawn from a new Random on every call.
            var rnd = new Random().Next(100, 400);
            var expo = Math.Min(30_000, (int)(Math.Pow(2, Math.Min(10, attempt)) * 250)) + rnd;
            return TimeSpan.FromMilliseconds(expo);
        }

        /// <summary>
        /// Computes exactly what the non-generic GetRetryDelay computes;
        /// UploadFailedLargeAttachmentAsync is the caller that uses this one.
        /// </summary>
        internal static TimeSpan GetRetryDelayListMessage(ServiceException ex, int attempt)
        {
            try
            {
                if (ex.ResponseHeaders != null && ex.ResponseHeaders.TryGetValues("Retry-After", out var values))
                {
                    var raw = values.FirstOrDefault();
                    if (int.TryParse(raw, out var seconds) && seconds >= 0)
                    {
                        return TimeSpan.FromSeconds(Math.Min(120, seconds));
                    }

                    if (DateTimeOffset.TryParse(raw, out var retryAt))
                    {
                        var delay = retryAt - DateTimeOffset.UtcNow;
                        if (delay > TimeSpan.Zero)
                        {
                            return delay;
                        }
                    }
                }
            }
            catch { }

            var rnd = new Random().Next(100, 400);
            var expo = Math.Min(30_000, (int)(Math.Pow(2, Math.Min(10, attempt)) * 250)) + rnd;
            return TimeSpan.FromMilliseconds(expo);
        }

        /// <summary>
        /// Disposes the shared Graph client that every Graph call in this class uses, so call it
        /// only after all uploads have finished.
        /// </summary>
        public void Dispose()
        {
            _graphClient?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
