/*
 * Uploads Outlook items held as Aspose MapiMessage objects into an Exchange mailbox through EWS,
 * converting each one to the matching EWS item type and saving it with retries. Each public Upload
 * method starts one async lambda per item. A static semaphore caps concurrent items at five, and a
 * second static lock lets only one Save run at a time. Inside each lambda, RetryWithBackoffAsync
 * repeats the save, using the IsTransient overloads, HandleWebException and ComputeDelay to decide
 * between waiting and giving up. Outcomes are counted with Interlocked, successes are marked in
 * the IncrementalHelper tracker, progress is pushed to the Avalonia UI thread, and failures are
 * appended to a log file.
 */
using Aspose.Email;
using Aspose.Email.Calendar.Recurrences;
using Aspose.Email.Mapi;
using Aspose.Email.Mime;
using Avalonia.Threading;
using RalmeRex.Models;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex.Helpers
{
    /// <summary>
    /// All state lives in static fields: the two semaphores, the shared Random and the lookup
    /// tables. Every concurrent call to the upload methods therefore shares the same limits.
    /// </summary>
    public static class BulkEWSUploader
    {
        // Global limits
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(5);
        /// <summary>
        /// Has a count of one, so it acts as a mutex around each Save call. Every upload path takes
        /// it just before Save and releases it in a finally block. At most one save request from
        /// this class is in flight at a time, while up to five items, the limit of _semaphore
        /// above, are converted or waiting.
        /// </summary>
        private static readonly SemaphoreSlim _serviceSendLock = new SemaphoreSlim(1, 1);

        // Random jitter for exponential backoff
        private static readonly Random _jitter = new Random();

        // Recognized transient EWS service errors
        private static readonly HashSet<ServiceError> _transientErrors = new HashSet<ServiceError>
    {
        ServiceError.ErrorServerBusy,
        ServiceError.ErrorInternalServerError,
        ServiceError.ErrorMailboxStoreUnavailable,
        ServiceError.ErrorTimeoutExpired,
        ServiceError.ErrorConnectionFailed,
        ServiceError.ErrorADUnavailable,
        ServiceError.ErrorUMServerUnavailable,
        ServiceError.ErrorProxyCallFailed,
        ServiceError.ErrorProxyRequestProcessingFailed,
        ServiceError.ErrorQuotaExceeded
    };

        // Fallback transient message fragments
        private static readonly string[] _fallbackTransientFragments = new[]
        {
        "mailbox database is temporarily unavailable",
        "none of the client access servers",
        "connection to store is dead",
        "database unavailable",
        "cannot service this request"
    };

        /// <summary>
        /// Matches only the EWS error code against _transientErrors. Message text is checked
        /// separately by IsFallbackTransient, and the retry filters accept an exception when either
        /// check matches.
        /// </summary>
        private static bool IsTransient(ServiceResponseException ex) => _transientErrors.Contains(ex.ErrorCode);

        /// <summary>
        /// Used only for a WebException that carries an HttpWebResponse. A 401 is tested before
        /// this in HandleWebException and gets a credential refresh instead of a delayed retry.
        /// </summary>
        private static bool IsTransient(System.Net.HttpStatusCode status)
        {
            // 500, 502, 503, 504, and 429 are considered transient
            return status == System.Net.HttpStatusCode.InternalServerError ||
                   status == System.Net.HttpStatusCode.BadGateway ||
                   status == System.Net.HttpStatusCode.ServiceUnavailable ||
                   status == System.Net.HttpStatusCode.GatewayTimeout ||
                   status == System.Net.HttpStatusCode.TooManyRequests;
        }

        /// <summary>
        /// Consulted when the WebException has no HTTP response, or when its HTTP status was
        /// neither 401 nor one of the transient codes. Any other status, such as the protocol error
        /// behind a 404, makes HandleWebException return false.
        /// </summary>
        private static bool IsTransient(System.Net.WebExceptionStatus status)
        {
            // Transient transport failures
            return status == System.Net.WebExceptionStatus.Timeout ||
                   status == System.Net.WebExceptionStatus.ConnectFailure ||
                   status == System.Net.WebExceptionStatus.SecureChannelFailure ||
                   status == System.Net.WebExceptionStatus.NameResolutionFailure;
        }

        /// <summary>
        /// Case-insensitive substring test of an error message against _fallbackTransientFragments.
        /// It catches transient conditions whose error code is not in _transientErrors. For
        /// example, "The mailbox database is temporarily unavailable." matches once lowercased.
        /// Null, empty or whitespace messages never match.
        /// </summary>
        private static bool IsFallbackTransient(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            // The fragments are all lowercase, so lowering the message once makes each Contains
            // call below case-insensitive.
            var lower = message.ToLowerInvariant();
            foreach (var frag in _fallbackTransientFragments)
            {
                if (lower.Contains(frag)) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns a Retry-After header into milliseconds, or null so the caller falls back to
        /// ComputeDelay. A numeric value such as "30" gives 30000, with no upper bound applied on
        /// that path. An HTTP-date gives the time left until that moment, capped at 60000. A date
        /// already past, an unparseable value, or any exception while reading the headers gives
        /// null.
        /// </summary>
        private static int? ExtractRetryAfter(HttpWebResponse response)
        {
            try
            {
                var header = response.Headers["Retry-After"];
                if (string.IsNullOrWhiteSpace(header)) return null;

                // Numeric seconds
                if (int.TryParse(header, out int secs)) return secs * 1000;

                // HTTP-date
                if (DateTimeOffset.TryParse(header, out var dt))
                {
                    // Measured against the current UTC time. A date 90 seconds ahead gives about
                    // 90000 milliseconds, which the next line cuts to 60000.
                    var delta = dt - DateTimeOffset.UtcNow;
                    if (delta.TotalMilliseconds > 0) return (int)Math.Min(delta.TotalMilliseconds, 60000);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Picks the wait before the next attempt from the first rule that applies. The rules are:
        /// a positive BackOffMilliseconds property found by reflection, a linear step when the
        /// message mentions backoff, or exponential growth. Callers with no
        /// ServiceResponseException pass null, which goes straight to the exponential branch. Every
        /// branch is capped at 60000 ms.
        /// </summary>
        private static int ComputeDelay(
            Microsoft.Exchange.WebServices.Data.ServiceResponseException ex,
            int attempt,
            int baseDelayMs)
        {
            // Check if ex has a property indicating BackOffMilliseconds
            try
            {
                if (ex != null)
                {
                    // Looked up by name at run time. If the type has no such property, or its
                    // value is not a positive int, the method falls through to the message rule
                    // and the exponential rule below.
                    var prop = ex.GetType().GetProperty("BackOffMilliseconds");
                    if (prop != null)
                    {
                        var val = prop.GetValue(ex);
                        // Example: a reported backoff of 5000 returns a value between 5000 and
                        // 5499.
                        if (val is int backoff && backoff > 0)
                            return Math.Min(backoff + _jitter.Next(0, 500), 60000);
                    }
                }
            }
            catch { }

            // If backoff mentioned in message
            if (ex != null && ex.Message != null && ex.Message.IndexOf("backoff", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // simple linear scaling if message contains backoff
                return Math.Min((baseDelayMs * (attempt + 1)) + _jitter.Next(0, 1000), 60000);
            }

            // Exponential backoff: 2^(attempt-1)*base + jitter
            int delay = baseDelayMs * (int)Math.Pow(2, attempt - 1);
            // Example with baseDelayMs 2000: attempt 1 gives 2000 and attempt 3 gives 8000, each
            // plus 0 to 999 of jitter. The linear branch above gives 2000 × (attempt + 1), so
            // attempt 2 gives 6000 plus up to 999. The jitter keeps the concurrent workers from
            // retrying in step.
            delay += _jitter.Next(0, 1000);
            // Attempt 6 would give 64000 and is cut to 60000. With the default of six retries, the
            // waits stop growing at one minute.
            return Math.Min(delay, 60000);
        }

        // Handles WebException details and OAuth token refresh
        private static bool HandleWebException(
            System.Net.WebException webEx,
            Microsoft.Exchange.WebServices.Data.ExchangeService service,
            BulkEWSOfficeHelper helper,
            ref int attempt,
            int maxRetries,
            int baseDelayMs,
            CancellationToken token)
        {
            // Returns true when the caller should try again and false when it should rethrow.
            // attempt is shared by ref with the retry loop, so every kind of failure counts toward
            // the same maxRetries budget. The 401 and HTTP-status rules apply only when the
            // response is an HttpWebResponse; otherwise only webEx.Status is examined.
            if (webEx.Response is System.Net.HttpWebResponse httpResponse)
            {
                // 401 = token expired -> refresh immediately
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The counter is incremented before the check. With maxRetries 6, the seventh
                    // retryable failure of any kind returns false.
                    attempt++;
                    if (attempt > maxRetries) return false;
                    try
                    {
                        // Forces a credential refresh and blocks this thread until it finishes,
                        // since this method is synchronous. A failing refresh is swallowed, and
                        // the caller retries at once because this path adds no delay.
                        helper.RefreshOAuthCredentialsAsync(service, force: true).GetAwaiter().GetResult();
                    }
                    catch { }
                    return true;
                }

                // Transient HTTP statuses -> backoff/retry
                if (IsTransient(httpResponse.StatusCode))
                {
                    attempt++;
                    if (attempt > maxRetries) return false;

                    // A server-given Retry-After takes precedence over the computed backoff.
                    // Passing null to ComputeDelay selects its exponential branch.
                    var retryAfterMs = ExtractRetryAfter(httpResponse);
                    int delay = retryAfterMs ?? ComputeDelay(null, attempt, baseDelayMs);
                    // This wait blocks the thread. If the token is cancelled, the delay throws an
                    // OperationCanceledException out of the caller's catch block, which ends the
                    // retry loop.
                    Task.Delay(delay, token).GetAwaiter().GetResult();
                    return true;
                }
            }

            // Other WebException statuses that are transient
            if (IsTransient(webEx.Status))
            {
                attempt++;
                if (attempt > maxRetries) return false;

                // No Retry-After is consulted on this path; the wait comes from ComputeDelay
                // alone.
                int delay = ComputeDelay(null, attempt, baseDelayMs);
                Task.Delay(delay, token).GetAwaiter().GetResult();
                return true;
            }

            return false; // not recoverable
        }

        // Retries an EWS call with backoff, refreshing OAuth credentials on auth or transport failures
        private static async Task RetryWithBackoffAsync(
            Microsoft.Exchange.WebServices.Data.ExchangeService service,
            BulkEWSOfficeHelper ewsHelper,
            Func<Task> action,
            CancellationToken token,
            int maxRetries = 6,
            int baseDelayMs = 2000)
        {
            // Runs action until it completes, retrying only the failures the catch filters accept.
            // Any other exception, including cancellation, leaves the loop at once. One counter
            // covers all retryable kinds, so with the default maxRetries of 6 there are at most
            // seven calls before the last exception is rethrown. action is invoked again on each
            // pass, so anything it builds inside is rebuilt per attempt.
            int attempt = 0;

            while (true)
            {
                // Checked on every pass, because the WhenAny wait below can complete without
                // throwing even after the token is cancelled.
                token.ThrowIfCancellationRequested();
                // Awaited before every attempt, including the first; the action runs only after
                // this call returns.
                await ConnectivityHelper.WaitIfOfflineAsync(token);

                try
                {
                    await action();
                    break; // success
                }
                // EWS-specific service response errors
                catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException ex) when (IsTransient(ex) || IsFallbackTransient(ex.Message))
                {
                    attempt++;
                    if (attempt > maxRetries) throw;
                    // Resumes on whichever finishes first: the backoff delay or
                    // ConnectivityHelper.WaitForNextOnlineAsync. Task.WhenAny never rethrows a
                    // cancelled delay, so cancellation surfaces through
                    // ThrowIfCancellationRequested at the top of the loop.
                    await Task.WhenAny(Task.Delay(ComputeDelay(ex, attempt, baseDelayMs), token), ConnectivityHelper.WaitForNextOnlineAsync(token));
                    continue;
                }
                // EWS transport failures (timeouts, transient HTTP, auth, IO problems)
                catch (Microsoft.Exchange.WebServices.Data.ServiceRequestException webReqEx)
                    when (webReqEx.InnerException is System.Net.WebException webEx)
                {
                    // This clause matches only when the inner exception is a WebException. The
                    // choice to retry, refresh or give up, and any waiting, all happen inside
                    // HandleWebException.
                    if (HandleWebException(webEx, service, ewsHelper, ref attempt, maxRetries, baseDelayMs, token))
                        continue;

                    // Exhausted retries or not recoverable
                    throw;
                }
                // Handle transient low-level exceptions directly
                catch (Microsoft.Exchange.WebServices.Data.ServiceRequestException reqEx)
                    when (reqEx.InnerException is AuthenticationException || reqEx.InnerException is System.IO.IOException)
                {
                    // Catches authentication and IO failures wrapped in a ServiceRequestException
                    // whose inner exception is not a WebException. Clause order matters here: the
                    // WebException clause above is tested first and takes any wrapped
                    // WebException.
                    attempt++;
                    if (attempt > maxRetries) throw;
                    // A failed refresh is ignored and the delayed retry goes ahead anyway. A
                    // persistent problem ends once attempt passes maxRetries.
                    try { await ewsHelper.RefreshOAuthCredentialsAsync(service, force: true); } catch { }
                    await Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token);
                    continue;
                }
                // Timeouts outside ServiceRequestException
                catch (TimeoutException)
                {
                    // A bare TimeoutException gets the same exponential delay, with no credential
                    // refresh.
                    attempt++;
                    if (attempt > maxRetries) throw;
                    await Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token);
                    continue;
                }
            }
        }

        // Overload: retry with connectivity awareness but without credential refresh
        private static async Task RetryWithBackoffAsync(
            Microsoft.Exchange.WebServices.Data.ExchangeService service,
            Func<Task> action,
            CancellationToken token,
            int maxRetries = 6,
            int baseDelayMs = 2000)
        {
            // Same loop as the overload above, minus the WebException clause and any credential
            // refresh. A ServiceRequestException wrapping a WebException matches no clause here
            // and propagates on its first occurrence.
            int attempt = 0;

            while (true)
            {
                token.ThrowIfCancellationRequested();
                await ConnectivityHelper.WaitIfOfflineAsync(token);

                try
                {
                    await action();
                    break; // success
                }
                catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException ex) when (IsTransient(ex) || IsFallbackTransient(ex.Message))
                {
                    attempt++;
                    if (attempt > maxRetries) throw;
                    // As in the other overload, whichever of the delay or the online wait ends
                    // first resumes the loop. Cancellation is then rechecked at the top.
                    await Task.WhenAny(Task.Delay(ComputeDelay(ex, attempt, baseDelayMs), token), ConnectivityHelper.WaitForNextOnlineAsync(token));
                    continue;
                }
                catch (Microsoft.Exchange.WebServices.Data.ServiceRequestException reqEx)
                    when (reqEx.InnerException is AuthenticationException || reqEx.InnerException is System.IO.IOException)
                {
                    // Shares the single attempt counter with the other two retryable kinds in this
                    // loop.
                    attempt++;
                    if (attempt > maxRetries) throw;
                    // no credential refresh here since service not in helper context
                    await Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token);
                    continue;
                }
                catch (TimeoutException)
                {
                    attempt++;
                    if (attempt > maxRetries) throw;
                    await Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token);
                    continue;
                }
            }
        }


        /// <summary>
        /// Builds a simpler EmailMessage from individual MAPI fields instead of MIME content. The
        /// mail upload paths use it when the server rejects the MIME version. Body, sender and
        /// recipients, and attachments each sit in their own try block, so a failure in one still
        /// leaves a message with whatever converted. Nothing is awaited, so the returned task is
        /// already complete.
        /// </summary>
        private static async Task<EmailMessage> BuildBasicEmailAsync(MapiMessage mapi, Microsoft.Exchange.WebServices.Data.ExchangeService service)
        {
            var ewsEmail = new Microsoft.Exchange.WebServices.Data.EmailMessage(service)
            {
                Subject = string.IsNullOrWhiteSpace(mapi.Subject) ? string.Empty : mapi.Subject
            };

            // Body: prefer HTML -> plain -> RTF (converted) -> empty
            try
            {
                // Picks the richest body present: HTML if non-blank, else plain text, else RTF
                // reduced to text by RtfToPlainText, else an empty text body. Any exception here
                // also leaves an empty text body.
                if (!string.IsNullOrWhiteSpace(mapi.BodyHtml))
                    ewsEmail.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.HTML, mapi.BodyHtml);
                else if (!string.IsNullOrWhiteSpace(mapi.Body))
                    ewsEmail.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.Text, mapi.Body);
                else if (!string.IsNullOrWhiteSpace(mapi.BodyRtf))
                    ewsEmail.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.Text, RtfToPlainText(mapi.BodyRtf));
                else
                    ewsEmail.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.Text, string.Empty);
            }
            catch { ewsEmail.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.Text, string.Empty); }

            // From & recipients (basic)
            try
            {
                // Only a non-null sender address is copied into From.
                if (mapi.SenderEmailAddress != null)
                    ewsEmail.From = new Microsoft.Exchange.WebServices.Data.EmailAddress(mapi.SenderEmailAddress);

                foreach (var r in mapi.Recipients)
                {
                    // Falls back to the display name when the address is blank. A recipient with
                    // neither is skipped rather than added empty.
                    var addr = string.IsNullOrWhiteSpace(r.EmailAddress) ? r.DisplayName : r.EmailAddress;
                    if (string.IsNullOrWhiteSpace(addr)) continue;
                    // Only To, Cc and Bcc are mapped; every other recipient type is dropped.
                    switch (r.RecipientType)
                    {
                        case Aspose.Email.Mapi.MapiRecipientType.MAPI_TO:
                            ewsEmail.ToRecipients.Add(addr);
                            break;
                        case Aspose.Email.Mapi.MapiRecipientType.MAPI_CC:
                            ewsEmail.CcRecipients.Add(addr);
                            break;
                        case Aspose.Email.Mapi.MapiRecipientType.MAPI_BCC:
                            ewsEmail.BccRecipients.Add(addr);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch
            {
                // ignore recipient conversion issues
            }

            // Attachments (file bytes)
            try
            {
                foreach (var att in mapi.Attachments)
                {
                    // Null entries and attachments whose data is null or zero-length are skipped.
                    if (att == null || att.BinaryData == null || att.BinaryData.Length == 0) continue;
                    // The name falls back from the long file name to the short file name to the
                    // display name, then to the literal "attachment".
                    var name = att.LongFileName ?? att.FileName ?? att.DisplayName ?? "attachment";
                    ewsEmail.Attachments.AddFileAttachment(name, att.BinaryData);
                }
            }
            catch { /* ignore attachments on fallback */ }
            // The MSGFLAG_READ test on mapi.Flags is written into extended property 0x0E07 as an
            // integer; Convert.ToInt32 turns the bool into 1 or 0.
            var isRead = new ExtendedPropertyDefinition(0x0E07, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
            ewsEmail.SetExtendedProperty(isRead, Convert.ToInt32(mapi.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)));
            return await Task.FromResult(ewsEmail);
        }


        // ------------------ MAIL ------------------
        private static Task<Microsoft.Exchange.WebServices.Data.EmailMessage> ConvertMapiMessageToEws(
            Aspose.Email.Mapi.MapiMessage mapiMessage, Microsoft.Exchange.WebServices.Data.ExchangeService service)
        {
            // Main mail conversion: the whole MAPI message is serialized to EML and handed to EWS
            // as MIME content in one block. Categories and the read flag are then set as separate
            // properties on the EWS item.
            var ewsEmail = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);
            if (mapiMessage.MessageClass != null)
            {
                // Meeting and appointment message classes are rewritten to IPM.Note before
                // serializing, so the item is uploaded as an ordinary message. The change is made
                // on the caller's MapiMessage object, so it persists across retries and into the
                // fallback builder.
                if (mapiMessage.MessageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase) ||
                    mapiMessage.MessageClass.Equals("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                {
                    mapiMessage.MessageClass = "IPM.Note";
                }
            }
            using (var stream = new MemoryStream())
            {
                // Aspose writes the message in EML form. stream.ToArray copies the bytes out
                // before the using block disposes the stream, and "UTF-8" is passed as the
                // character set of that content.
                mapiMessage.Save(stream, Aspose.Email.SaveOptions.DefaultEml);
                ewsEmail.MimeContent = new Microsoft.Exchange.WebServices.Data.MimeContent("UTF-8", stream.ToArray());
            }

            // Guarded against null and empty arrays. The categories are appended after the MIME
            // content is assigned.
            if (mapiMessage.Categories != null && mapiMessage.Categories.Length > 0)
                ewsEmail.Categories.AddRange(mapiMessage.Categories);

            // Same read-flag handling as BuildBasicEmailAsync, so both paths set the same property
            // from the same flag.
            var isRead = new ExtendedPropertyDefinition(0x0E07, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
            ewsEmail.SetExtendedProperty(isRead, Convert.ToInt32(mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)));
            // Returns a completed task; all of the work above is synchronous.
            return Task.FromResult(ewsEmail);
        }

        // ------------------ CONTACT ------------------
        private static Task<Microsoft.Exchange.WebServices.Data.Contact> ConvertMapiContactToEws(
            Aspose.Email.Mapi.MapiContact contact, Microsoft.Exchange.WebServices.Data.ExchangeService service)
        {
            // Copies contact fields one at a time from the MapiContact sections into a new EWS
            // Contact. Each field is set only when non-empty, so a missing section (null through
            // ?.) or a blank value leaves the EWS property unset rather than writing an empty
            // string. UploadContactAsync saves the result.
            var ewsContact = new Microsoft.Exchange.WebServices.Data.Contact(service);

            // Names
            if (!string.IsNullOrEmpty(contact.NameInfo?.GivenName))
                ewsContact.GivenName = contact.NameInfo.GivenName;
            if (!string.IsNullOrEmpty(contact.NameInfo?.Surname))
                ewsContact.Surname = contact.NameInfo.Surname;
            // DisplayName falls back to the item subject when the name section has none.
            if (!string.IsNullOrEmpty(contact.NameInfo?.DisplayName))
                ewsContact.DisplayName = contact.NameInfo.DisplayName;
            else if (!string.IsNullOrEmpty(contact.Subject))
                ewsContact.DisplayName = contact.Subject;

            // Professional info
            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.CompanyName))
                ewsContact.CompanyName = contact.ProfessionalInfo.CompanyName;
            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.Title))
                ewsContact.JobTitle = contact.ProfessionalInfo.Title;
            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.DepartmentName))
                ewsContact.Department = contact.ProfessionalInfo.DepartmentName;
            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.OfficeLocation))
                ewsContact.OfficeLocation = contact.ProfessionalInfo.OfficeLocation;

            // PersonalInfo fields
            if (!string.IsNullOrEmpty(contact.PersonalInfo?.BusinessHomePage))
                ewsContact.BusinessHomePage = contact.PersonalInfo.BusinessHomePage;

            if (!string.IsNullOrEmpty(contact.PersonalInfo?.SpouseName))
                ewsContact.SpouseName = contact.PersonalInfo.SpouseName;

            // Notes pass through RtfToPlainText, so the body holds extracted text rather than RTF
            // control words.
            if (!string.IsNullOrEmpty(contact.PersonalInfo?.Notes))
                ewsContact.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(RtfToPlainText(contact.PersonalInfo.Notes));

            // Emails
            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email1?.EmailAddress))
                ewsContact.EmailAddresses[Microsoft.Exchange.WebServices.Data.EmailAddressKey.EmailAddress1] =
                    new Microsoft.Exchange.WebServices.Data.EmailAddress(contact.ElectronicAddresses.Email1.EmailAddress);

            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email2?.EmailAddress))
                ewsContact.EmailAddresses[Microsoft.Exchange.WebServices.Data.EmailAddressKey.EmailAddress2] =
                    new Microsoft.Exchange.WebServices.Data.EmailAddress(contact.ElectronicAddresses.Email2.EmailAddress);

            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email3?.EmailAddress))
                ewsContact.EmailAddresses[Microsoft.Exchange.WebServices.Data.EmailAddressKey.EmailAddress3] =
                    new Microsoft.Exchange.WebServices.Data.EmailAddress(contact.ElectronicAddresses.Email3.EmailAddress);

            // Phones
            if (!string.IsNullOrEmpty(contact.Telephones?.HomeTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.HomePhone] = contact.Telephones.HomeTelephoneNumber;

            // Each non-empty phone field fills the PhoneNumberKey slot named after it. Empty
            // fields leave their slot unset.
            if (!string.IsNullOrEmpty(contact.Telephones?.BusinessTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.BusinessPhone] = contact.Telephones.BusinessTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.MobileTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.MobilePhone] = contact.Telephones.MobileTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.Home2TelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.HomePhone2] = contact.Telephones.Home2TelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.Business2TelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.BusinessPhone2] = contact.Telephones.Business2TelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.CarTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.CarPhone] = contact.Telephones.CarTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.AssistantTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.AssistantPhone] = contact.Telephones.AssistantTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.CompanyMainTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.CompanyMainPhone] = contact.Telephones.CompanyMainTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.PrimaryTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.PrimaryPhone] = contact.Telephones.PrimaryTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.RadioTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.RadioPhone] = contact.Telephones.RadioTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.OtherTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.OtherTelephone] = contact.Telephones.OtherTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.CallbackTelephoneNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.Callback] = contact.Telephones.CallbackTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.TelexNumber))
                ewsContact.PhoneNumbers[Microsoft.Exchange.WebServices.Data.PhoneNumberKey.Telex] = contact.Telephones.TelexNumber;


            // Addresses
            // Home address
            if (contact.PhysicalAddresses?.HomeAddress != null)
            {
                // An address is written only if at least one of its five parts is non-empty, so a
                // wholly blank section adds nothing. Home, Work and Other map to the Home,
                // Business and Other keys in the same way.
                if (!string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.Street) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.City) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.StateOrProvince) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.Country) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.PostalCode))
                {
                    ewsContact.PhysicalAddresses[Microsoft.Exchange.WebServices.Data.PhysicalAddressKey.Home] =
                        new Microsoft.Exchange.WebServices.Data.PhysicalAddressEntry
                        {
                            Street = contact.PhysicalAddresses.HomeAddress.Street,
                            City = contact.PhysicalAddresses.HomeAddress.City,
                            State = contact.PhysicalAddresses.HomeAddress.StateOrProvince,
                            CountryOrRegion = contact.PhysicalAddresses.HomeAddress.Country,
                            PostalCode = contact.PhysicalAddresses.HomeAddress.PostalCode
                        };
                }
            }

            // Work address
            if (contact.PhysicalAddresses?.WorkAddress != null)
            {
                if (!string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.Street) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.City) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.StateOrProvince) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.Country) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.PostalCode))
                {
                    ewsContact.PhysicalAddresses[Microsoft.Exchange.WebServices.Data.PhysicalAddressKey.Business] =
                        new Microsoft.Exchange.WebServices.Data.PhysicalAddressEntry
                        {
                            Street = contact.PhysicalAddresses.WorkAddress.Street,
                            City = contact.PhysicalAddresses.WorkAddress.City,
                            State = contact.PhysicalAddresses.WorkAddress.StateOrProvince,
                            CountryOrRegion = contact.PhysicalAddresses.WorkAddress.Country,
                            PostalCode = contact.PhysicalAddresses.WorkAddress.PostalCode
                        };
                }
            }

            // Other/Previous address
            if (contact.PhysicalAddresses?.OtherAddress != null)
            {
                if (!string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.Street) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.City) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.StateOrProvince) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.Country) ||
                    !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.PostalCode))
                {
                    ewsContact.PhysicalAddresses[Microsoft.Exchange.WebServices.Data.PhysicalAddressKey.Other] =
                        new Microsoft.Exchange.WebServices.Data.PhysicalAddressEntry
                        {
                            Street = contact.PhysicalAddresses.OtherAddress.Street,
                            City = contact.PhysicalAddresses.OtherAddress.City,
                            State = contact.PhysicalAddresses.OtherAddress.StateOrProvince,
                            CountryOrRegion = contact.PhysicalAddresses.OtherAddress.Country,
                            PostalCode = contact.PhysicalAddresses.OtherAddress.PostalCode
                        };
                }
            }

            // Categories
            if (contact.Categories != null && contact.Categories.Length > 0)
                ewsContact.Categories.AddRange(contact.Categories);

            // Children
            if (contact.PersonalInfo?.Children != null && contact.PersonalInfo.Children.Length > 0)
                ewsContact.Children.AddRange(contact.PersonalInfo.Children);

            // 🔹 Attachments
            if (contact.Attachments != null && contact.Attachments.Count > 0)
            {
                // Attachments are named by display name first, then long file name, then
                // "attachment". Null entries and entries with empty data are skipped.
                foreach (var attachment in contact.Attachments)
                {
                    if (attachment != null && attachment.BinaryData != null && attachment.BinaryData.Length > 0)
                    {
                        ewsContact.Attachments.AddFileAttachment(
                            attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                            attachment.BinaryData);
                    }
                }
            }

            // 🔹 Photo
            if (contact.Photo != null && contact.Photo.Data != null && contact.Photo.Data.Length > 0)
            {
                // The photo bytes are passed unchanged to SetContactPicture, and only when
                // non-empty.
                ewsContact.SetContactPicture(contact.Photo.Data);
            }

            return Task.FromResult(ewsContact);
        }

        // ------------------ CALENDAR / APPOINTMENTS ------------------
        private static Task<Microsoft.Exchange.WebServices.Data.Appointment> ConvertMapiCalendarToEws(
    MapiCalendar mapiCalendar, Microsoft.Exchange.WebServices.Data.ExchangeService service)
        {
            // Converts a MapiCalendar into an EWS Appointment with explicit start and end time
            // zones, body, reminder, organizer, recurrence, attendees and attachments. A zone that
            // is null resolves to UTC through ConvertMapiTimeZone. UploadCalendarEventAsync calls
            // this outside its retry wrapper, so an exception thrown here, such as
            // NotSupportedException, counts the item as failed without any retry.
            var startTz = ConvertMapiTimeZone(mapiCalendar.StartDateTimeZone);
            var endTz = ConvertMapiTimeZone(mapiCalendar.EndDateTimeZone);

            // IsAllDayEvent needs both times at midnight and a span of at least 24 hours. For
            // example, 00:00 one day to 00:00 the next is 24 hours and counts as all-day, while
            // 00:00 to 12:00 does not. Unlisted busy statuses map to NoData. Importance is cast
            // straight from the PR_IMPORTANCE integer when present, otherwise Normal.
            var ewsAppointment = new Microsoft.Exchange.WebServices.Data.Appointment(service)
            {
                Subject = mapiCalendar.Subject ?? "No Subject",
                Start = mapiCalendar.StartDate, // Unspecified date/time
                End = mapiCalendar.EndDate,     // Unspecified date/time
                Location = mapiCalendar.Location ?? string.Empty,
                IsAllDayEvent = mapiCalendar.StartDate.TimeOfDay == TimeSpan.Zero
                                && mapiCalendar.EndDate.TimeOfDay == TimeSpan.Zero
                                && (mapiCalendar.EndDate - mapiCalendar.StartDate).TotalHours >= 24,

                // Supply DateTime + TimeZone
                
                StartTimeZone = startTz,
                EndTimeZone = endTz,
                LegacyFreeBusyStatus = mapiCalendar.BusyStatus switch
                {
                    Aspose.Email.Mapi.MapiCalendarBusyStatus.Tentative => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.Tentative,
                    Aspose.Email.Mapi.MapiCalendarBusyStatus.Busy => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.Busy,
                    Aspose.Email.Mapi.MapiCalendarBusyStatus.Free => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.Free,
                    Aspose.Email.Mapi.MapiCalendarBusyStatus.OutOfOffice => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.OOF,
                    _ => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.NoData
                },
                Importance = mapiCalendar.Properties.ContainsKey(Aspose.Email.Mapi.MapiPropertyTag.PR_IMPORTANCE) && mapiCalendar.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_IMPORTANCE] != null
                    ? (Microsoft.Exchange.WebServices.Data.Importance)mapiCalendar.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_IMPORTANCE].GetInt32()
                    : Microsoft.Exchange.WebServices.Data.Importance.Normal
            };

            // Body
            if (!string.IsNullOrEmpty(mapiCalendar.Body))
                ewsAppointment.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.Text, mapiCalendar.Body);

            // Checked after the plain-text body, so when both exist the HTML body replaces the
            // text one.
            if (!string.IsNullOrEmpty(mapiCalendar.BodyHtml))
                ewsAppointment.Body = new Microsoft.Exchange.WebServices.Data.MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.HTML, mapiCalendar.BodyHtml);

            // Categories
            if (mapiCalendar.Categories != null && mapiCalendar.Categories.Length > 0)
                ewsAppointment.Categories.AddRange(mapiCalendar.Categories);

            // Reminders (EWS uses minutes before start)
            if (mapiCalendar.ReminderSet && mapiCalendar.ReminderDelta > 0)
            {
                // Reached only when ReminderSet is true and ReminderDelta is above zero, so a
                // zero-minute reminder is not copied. The delta is used directly as minutes before
                // start.
                ewsAppointment.IsReminderSet = true;
                ewsAppointment.ReminderMinutesBeforeStart = mapiCalendar.ReminderDelta;
            }

            // ✅ Preserve organizer in extended property
            if (!string.IsNullOrWhiteSpace(mapiCalendar.Organizer?.EmailAddress))
            {
                // Stored as a named string property in the PublicStrings set under
                // "OriginalOrganizer". This keeps the source organizer's address on the item; the
                // appointment's own Organizer property is not set by this method.
                var organizerProp = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(
                    Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.PublicStrings,
                    "OriginalOrganizer",
                    Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
                ewsAppointment.SetExtendedProperty(organizerProp, mapiCalendar.Organizer.EmailAddress);
            }

            // ---------------- Recurrence ----------------
            if (mapiCalendar.Recurrence != null && mapiCalendar.Recurrence.RecurrencePattern != null)
            {
                // Each frequency casts the pattern to the Aspose class that carries its fields. A
                // pattern whose runtime type does not match throws InvalidCastException, which
                // UploadCalendarEventAsync counts as a failure.
                var p = mapiCalendar.Recurrence.RecurrencePattern;

                switch (p.Frequency)
                {
                    case Aspose.Email.Mapi.MapiCalendarRecurrenceFrequency.Daily:
                        {
                            var daily = (Aspose.Email.Mapi.MapiCalendarDailyRecurrencePattern)p;
                            // Period is the interval in days. For example, a Period of 2 repeats
                            // every other day from the appointment start.
                            ewsAppointment.Recurrence = new Recurrence.DailyPattern(
                                ewsAppointment.Start,
                                (int)daily.Period);
                            break;
                        }

                    case Aspose.Email.Mapi.MapiCalendarRecurrenceFrequency.Weekly:
                        {
                            var weekly = (Aspose.Email.Mapi.MapiCalendarWeeklyRecurrencePattern)p;
                            // Starts from the date part of Start and repeats every Period weeks on
                            // the days set in the DayOfWeek flags. The source week start day is
                            // copied as FirstDayOfWeek.
                            ewsAppointment.Recurrence = new Recurrence.WeeklyPattern(
                                ewsAppointment.Start.Date,
                                (int)weekly.Period,
                                ConvertToDayOfTheWeekArrayEws(weekly.DayOfWeek))
                            {
                                FirstDayOfWeek = p.WeekStartDay
                            };
                            break;
                        }

                    case Aspose.Email.Mapi.MapiCalendarRecurrenceFrequency.Monthly:
                        {
                            // MonthNth patterns repeat on a weekday position within the month,
                            // such as the second Tuesday. Any other monthly pattern type uses a
                            // fixed day of the month.
                            if (p.PatternType == Aspose.Email.Mapi.MapiCalendarRecurrencePatternType.MonthNth)
                            {
                                var nth = (Aspose.Email.Mapi.MapiCalendarYearlyAndMonthlyRecurrencePattern)p;
                                // Position Fifth becomes Last, and an unrecognised position falls
                                // back to First.
                                ewsAppointment.Recurrence = new Recurrence.RelativeMonthlyPattern(
                                    ewsAppointment.Start,
                                    (int)nth.Period,
                                    ConvertSingleMapiDayToEws(nth.DayOfWeek),
                                    nth.Position switch
                                    {
                                        DayPosition.First => Microsoft.Exchange.WebServices.Data.DayOfTheWeekIndex.First,
                                        DayPosition.Second => Microsoft.Exchange.WebServices.Data.DayOfTheWeekIndex.Second,
                                        DayPosition.Third => Microsoft.Exchange.WebServices.Data.DayOfTheWeekIndex.Third,
                                        DayPosition.Fourth => Microsoft.Exchange.WebServices.Data.DayOfTheWeekIndex.Fourth,
                                        DayPosition.Fifth => Microsoft.Exchange.WebServices.Data.DayOfTheWeekIndex.Last,
                                        _ => Microsoft.Exchange.WebServices.Data.DayOfTheWeekIndex.First
                                    });
                            }
                            else
                            {
                                // Switches on the runtime type because the fixed-day monthly
                                // pattern is handled as either Aspose class. Both use Period as
                                // the month interval and Day as the day of the month. For example,
                                // Period 1 with Day 15 repeats on the 15th of every month.
                                switch (p)
                                {
                                    case Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern md:
                                        ewsAppointment.Recurrence = new Recurrence.MonthlyPattern(
                                            ewsAppointment.Start,
                                            (int)md.Period,
                                            (int)md.Day);
                                        break;
                                    case Aspose.Email.Mapi.MapiCalendarYearlyAndMonthlyRecurrencePattern yam:
                                        // monthly variant stored on ym pattern
                                        ewsAppointment.Recurrence = new Recurrence.MonthlyPattern(
                                            ewsAppointment.Start,
                                            (int)yam.Period,
                                            (int)yam.Day);
                                        break;
                                    default:
                                        // Any other class throws; the caller records the item as
                                        // failed.
                                        throw new NotSupportedException("Unsupported monthly recurrence pattern CLR type: " + p.GetType().FullName);
                                }
                            }
                            break;
                        }

                    case Aspose.Email.Mapi.MapiCalendarRecurrenceFrequency.Yearly:
                        {
                            var yearly = (Aspose.Email.Mapi.MapiCalendarYearlyAndMonthlyRecurrencePattern)p;
                            ewsAppointment.Recurrence = new Recurrence.MonthlyPattern(
                                ewsAppointment.Start,
                                (int)yearly.Period,
                                (int)yearly.Day);
                            break;
                        }

                    default:
                        // Frequencies not listed above end here, and the message reports
                        // PatternType.
                        throw new NotSupportedException($"Unsupported MAPI recurrence pattern type: {p.PatternType}");
                }

                // Range/end
                switch (p.EndType)
                {
                    // Applies the range to whichever pattern was built above. An end type not
                    // listed here leaves that pattern's default range in place.
                    case Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.NeverEnd:
                        ewsAppointment.Recurrence.NeverEnds();
                        break;
                    case Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterDate:
                        ewsAppointment.Recurrence.EndDate = p.EndDate;
                        break;
                    case Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterNOccurrences:
                        // The occurrence count is narrowed from the Aspose value to int.
                        ewsAppointment.Recurrence.NumberOfOccurrences = (int)p.OccurrenceCount;
                        break;
                }
            }

            // Attendees
            if (mapiCalendar.Attendees != null && mapiCalendar.Attendees.AppointmentRecipients.Count > 0)
            {
                // Attendees without an email address are skipped. To recipients become required
                // attendees, Cc and Bcc become optional ones, and any other type is dropped.
                foreach (var attendee in mapiCalendar.Attendees.AppointmentRecipients)
                {
                    if (!string.IsNullOrEmpty(attendee.EmailAddress))
                    {
                        var ewsAttendee = new Microsoft.Exchange.WebServices.Data.Attendee(attendee.DisplayName, attendee.EmailAddress);
                        switch (attendee.RecipientType)
                        {
                            case Aspose.Email.Mapi.MapiRecipientType.MAPI_TO:
                                ewsAppointment.RequiredAttendees.Add(ewsAttendee);
                                break;
                            case Aspose.Email.Mapi.MapiRecipientType.MAPI_CC:
                            case Aspose.Email.Mapi.MapiRecipientType.MAPI_BCC:
                                ewsAppointment.OptionalAttendees.Add(ewsAttendee);
                                break;
                        }
                    }
                }
            }

            // Attachments
            if (mapiCalendar.Attachments != null && mapiCalendar.Attachments.Count > 0)
            {
                // The name falls back to the short file name, then to "attachment.bin".
                // Attachments with null or empty data are skipped.
                foreach (var attachment in mapiCalendar.Attachments)
                {
                    // Prefer LongFileName, fallback to FileName
                    string attachmentName = attachment.LongFileName ?? attachment.FileName ?? "attachment.bin";

                    // Read raw binary data directly
                    byte[] attachmentBytes = attachment.BinaryData;
                    if (attachmentBytes == null || attachmentBytes.Length == 0)
                        continue;

                    ewsAppointment.Attachments.AddFileAttachment(attachmentName, attachmentBytes);
                }
            }

            return Task.FromResult(ewsAppointment);
        }


        // ------------------ TASKS ------------------
        private static Task<Microsoft.Exchange.WebServices.Data.Task> ConvertMapiTaskToEws(
           MapiTask task, Microsoft.Exchange.WebServices.Data.ExchangeService service)
        {
            // Builds an EWS Task from MapiTask fields. DateTime.MinValue marks an unset start or
            // due date and becomes null, so EWS receives no date at all. Companies is wrapped in a
            // StringList only when present.
            var ewsTask = new Microsoft.Exchange.WebServices.Data.Task(service)
            {
                Subject = task.Subject ?? string.Empty,
                Body = new Microsoft.Exchange.WebServices.Data.MessageBody(task.Body ?? string.Empty),
                StartDate = task.StartDate == DateTime.MinValue ? null : task.StartDate,
                DueDate = task.DueDate == DateTime.MinValue ? null : task.DueDate,
                Status = Microsoft.Exchange.WebServices.Data.TaskStatus.Completed,
                PercentComplete = task.PercentComplete,
                Mileage = task.Mileage,
                BillingInformation = task.Billing,
                Companies = task.Companies != null ? new Microsoft.Exchange.WebServices.Data.StringList(task.Companies) : null
            };
            // Maps the MAPI status after the initializer, replacing the value set there. An
            // unlisted status maps to NotStarted.
            ewsTask.Status = task.Status switch
            {
                Aspose.Email.Mapi.MapiTaskStatus.Complete => Microsoft.Exchange.WebServices.Data.TaskStatus.Completed,
                Aspose.Email.Mapi.MapiTaskStatus.InProgress => Microsoft.Exchange.WebServices.Data.TaskStatus.InProgress,
                Aspose.Email.Mapi.MapiTaskStatus.NotStarted => Microsoft.Exchange.WebServices.Data.TaskStatus.NotStarted,
                Aspose.Email.Mapi.MapiTaskStatus.Waiting => Microsoft.Exchange.WebServices.Data.TaskStatus.WaitingOnOthers,
                Aspose.Email.Mapi.MapiTaskStatus.Deferred => Microsoft.Exchange.WebServices.Data.TaskStatus.Deferred,
                _ => Microsoft.Exchange.WebServices.Data.TaskStatus.NotStarted
            };
            // Reminder
            if (task.ReminderSet && task.ReminderTime != DateTime.MinValue)
            {
                // Reached only when a reminder is set and has a real time. ReminderDueBy takes an
                // absolute time, unlike the minutes-before offset used for appointments.
                ewsTask.IsReminderSet = true;
                ewsTask.ReminderDueBy = task.ReminderTime;
            }
            if (task.Categories != null && task.Categories.Length > 0)
                ewsTask.Categories.AddRange(task.Categories);
            if (task.Attachments != null && task.Attachments.Count > 0)
            {
                // Same attachment handling as contacts: display name first, then long file name,
                // then "attachment"; empty data is skipped.
                foreach (var attachment in task.Attachments)
                {
                    if (attachment != null && attachment.BinaryData != null && attachment.BinaryData.Length > 0)
                    {
                        ewsTask.Attachments.AddFileAttachment(
                            attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                            attachment.BinaryData);
                    }
                }
            }
            return Task.FromResult(ewsTask);
        }

        // ------------------ NOTES ------------------
        private static Task<Microsoft.Exchange.WebServices.Data.EmailMessage> ConvertMapiNoteToEws(
            MapiNote note, Microsoft.Exchange.WebServices.Data.ExchangeService service)
        {
            // Notes are saved as EmailMessage objects with ItemClass IPM.StickyNote, carrying only
            // subject, body text, categories and attachments. UploadNoteAsync saves them into the
            // Notes folder.
            var ewsNote = new Microsoft.Exchange.WebServices.Data.EmailMessage(service)
            {
                Subject = note.Subject ?? string.Empty,
                Body = new Microsoft.Exchange.WebServices.Data.MessageBody(note.Body ?? string.Empty),
                ItemClass = "IPM.StickyNote"
            };

            if (note.Categories != null && note.Categories.Length > 0)
                ewsNote.Categories.AddRange(note.Categories);
            // Attachments
            if (note.Attachments != null && note.Attachments.Count > 0)
            {
                foreach (var attachment in note.Attachments)
                {
                    if (attachment != null && attachment.BinaryData != null && attachment.BinaryData.Length > 0)
                    {
                        ewsNote.Attachments.AddFileAttachment(
                            attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                            attachment.BinaryData);
                    }
                }
            }
            return Task.FromResult(ewsNote);
        }


        // ------------------ BULK UPLOAD METHODS ------------------
        public static async Task<(int Success, int Failed, int AlreadyMigrated)> UploadMailAsync(
            List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId)> mails,
            Microsoft.Exchange.WebServices.Data.FolderId archiveFolderId,
            Microsoft.Exchange.WebServices.Data.ExchangeService service,
            BulkEWSOfficeHelper ewsHelper,
            RalmeRex.Models.QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken cancellationToken)
        {
            // Uploads each message to archiveFolderId and returns counts of saved, failed and
            // skipped items. All items are started together, but each waits on _semaphore first,
            // so at most five are processed at once across every upload in this class. The
            // counters are shared by the lambdas, changed only through Interlocked, and read after
            // WhenAll finishes.
            int success = 0, failed = 0,alreadyMigrated = 0;
            // ToList takes a snapshot of the input. Select is lazy, so the lambdas start only when
            // Task.WhenAll enumerates the sequence below.
            var tasks = mails.ToList().Select(async item =>
            {
                // Taken before the try block. If cancellation throws here, the finally that
                // releases a slot never runs for a slot that was never acquired.
                await _semaphore.WaitAsync(cancellationToken);
                var mapi = item.mapi;
                var entryId = item.entryId;
                try
                {
                    // The body runs on a thread pool thread, so the synchronous Save and the
                    // blocking waits in HandleWebException occupy pool threads rather than the
                    // caller's thread.
                    await Task.Run(async () =>
                    {
                        // Permanent skip if already migrated successfully
                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            // Happens only when incremental mode is checked and the tracker
                            // already records this entry ID. The item is counted as already
                            // migrated, marked "K", and nothing is sent.
                            Interlocked.Increment(ref alreadyMigrated);
                            tracker.MarkAsProcessed(entryId, "K");
                            return;
                        }
                        // Conversion and save both happen inside the retried action, so each
                        // attempt rebuilds the EWS message from the MAPI source.
                        await RetryWithBackoffAsync(service, ewsHelper, async () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var email = await ConvertMapiMessageToEws(mapi, service);
                            // Acquired after conversion, so only the save itself is serialized.
                            // The finally below releases it whether the save, the fallback save or
                            // a rethrow ends the block.
                            await _serviceSendLock.WaitAsync(cancellationToken);
                            try
                            {
                                email.Save(archiveFolderId);
                            }
                            catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException sre)
                            {
                                // Fallback immediate for known invalid MIME stream / parsing errors
                                var msg = sre.Message ?? string.Empty;
                                var code = sre.ErrorCode.ToString();
                                // These four conditions, checked in the message text or the error
                                // code name, switch to BuildBasicEmailAsync within the same
                                // attempt while still holding the send lock, instead of resending
                                // the same MIME content. Any other service error is rethrown for
                                // the retry filters to classify.
                                if (msg.IndexOf("Invalid MIME", StringComparison.OrdinalIgnoreCase) >= 0
                                    || code.IndexOf("InvalidMimeContent", StringComparison.OrdinalIgnoreCase) >= 0
                                    || msg.IndexOf("same key has already been added", StringComparison.OrdinalIgnoreCase) >= 0
                                    || msg.IndexOf("The response received from the service didn't contain valid XML.", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var fallback = await BuildBasicEmailAsync(mapi, service);
                                    fallback.Save(archiveFolderId);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally { _serviceSendLock.Release(); }

                            // Reached only after a save succeeded on either path. The progress
                            // update is awaited on the Avalonia UI thread before the attempt
                            // returns.
                            tracker.MarkAsProcessed(entryId, "S");
                            Interlocked.Increment(ref success);
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { file.OstFileInfo.ProcessedItems++; });
                        }, cancellationToken);
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Catches any failure that escapes the retries or was never retryable. The
                    // item is marked "F" with the target folder's unique ID, counted, and appended
                    // to the queue item's log file. Cancellation is excluded by the clause above
                    // and propagates, so the whole call ends as cancelled.
                    tracker.MarkAsProcessed(entryId, "F", archiveFolderId.UniqueId);
                    Interlocked.Increment(ref failed);
                    // Logging errors are swallowed, so a log file that cannot be written does not
                    // turn a counted failure into an exception.
                    try { using (var logWriter = new StreamWriter(file.OstFileInfo.LogPath, true)) { logWriter.WriteLine($"{DateTime.Now} [ERROR] Migrating item '{mapi.Subject}': {ex.Message}"); } } catch { }
                }
                finally
                {
                    // Released on every exit path after the slot was acquired, including
                    // cancellation, so waiting items can proceed.
                    _semaphore.Release();
                }

            });

            // The counts are final only here, after every item lambda has completed.
            await Task.WhenAll(tasks);
            return (success, failed, alreadyMigrated);
        }

        public static async Task<(int Success, int Failed, int AlreadyMigrated)> UploadFailedMailAsync(
            List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId)> mails,
            Microsoft.Exchange.WebServices.Data.FolderId archiveFolderId,
            Microsoft.Exchange.WebServices.Data.ExchangeService service,
            string folderName,
            BulkEWSOfficeHelper ewsHelper,
            RalmeRex.Models.HistoryInfo history,
            IncrementalHelper tracker,
            CancellationToken cancellationToken)
        {
            // Re-sends previously failed messages to archiveFolderId using the same convert, lock,
            // fallback and retry steps as UploadMailAsync, but without the incremental skip, so
            // every listed entry is attempted. A success also increments history.RetryFailedCount
            // on the UI thread and calls tracker.ClearFailedMessagesAfterSuccess. A failure is
            // marked "F" again and logged to history.LogFilePath.
            int success = 0;
            int failed = 0;
            int alreadyMigrated = 0; // not used here but kept for signature compatibility
            var tasks = mails.ToList().Select(async item =>
            {
                await _semaphore.WaitAsync(cancellationToken);
                var mapi = item.mapi;
                var entryId = item.entryId;
                try
                {
                    await Task.Run(async () =>
                    {
                        await RetryWithBackoffAsync(service, ewsHelper, async () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var email = await ConvertMapiMessageToEws(mapi, service);
                            await _serviceSendLock.WaitAsync(cancellationToken);
                            try
                            {
                                email.Save(archiveFolderId);
                            }
                            catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException sre)
                            {
                                var msg = sre.Message ?? string.Empty;
                                var code = sre.ErrorCode.ToString();
                                if (msg.IndexOf("Invalid MIME", StringComparison.OrdinalIgnoreCase) >= 0
                                    || code.IndexOf("InvalidMimeContent", StringComparison.OrdinalIgnoreCase) >= 0
                                    || msg.IndexOf("same key has already been added", StringComparison.OrdinalIgnoreCase) >= 0
                                    || msg.IndexOf("The response received from the service didn't contain valid XML.", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var fallback = await BuildBasicEmailAsync(mapi, service);
                                    fallback.Save(archiveFolderId);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally { _serviceSendLock.Release(); }

                            tracker.MarkAsProcessed(entryId, "S");
                            // Queued at Background priority, so other UI work runs ahead of this
                            // counter update; the await still waits until the update has run.
                            await Dispatcher.UIThread.InvokeAsync(() => { history.RetryFailedCount++; }, DispatcherPriority.Background);
                            Interlocked.Increment(ref success);
                            // Called last, after the "S" mark and both counter updates for this
                            // entry.
                            tracker.ClearFailedMessagesAfterSuccess(entryId);
                        }, cancellationToken);
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    tracker.MarkAsProcessed(entryId, "F", archiveFolderId.UniqueId);
                    Interlocked.Increment(ref failed);
                    try { using (var logWriter = new StreamWriter(history.LogFilePath, true)) { logWriter.WriteLine($"{DateTime.Now} [ERROR] Migrating item '{mapi.Subject}': {ex.Message}"); } } catch { }
                }
                finally
                {
                    _semaphore.Release();
                }

            });

            await Task.WhenAll(tasks);
            return (success, failed, alreadyMigrated);
        }


        public static async Task<(int Success, int Failed)> UploadContactAsync(
             List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId)> contacts,
             Microsoft.Exchange.WebServices.Data.ExchangeService service,
             BulkEWSOfficeHelper ewsHelper,
             RalmeRex.Models.QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // Saves each IPM.Contact item to the Contacts folder of the mailbox named by
            // file.MigrationInfo.UserName. Items with any other message class are passed over
            // without counting as success or failure. Unlike the mail path, conversion happens
            // once before the retry loop, so a conversion error is a failure with no retry.
            // Failures are logged but not marked in the tracker.
            int success = 0, failed = 0;

            var tasks = contacts.Select(async item =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    token.ThrowIfCancellationRequested();
                    // This is an exact, case-sensitive comparison of the message class.
                    if (item.mapi.MessageClass == "IPM.Contact")
                    {
                        var contact = item.mapi.ToMapiMessageItem() as MapiContact;
                        var ewsContact = await ConvertMapiContactToEws(contact, service);

                        await RetryWithBackoffAsync(service, ewsHelper, async () =>
                        {
                            // Success is counted and the tracker marked while the lock is still
                            // held, before the progress update.
                            await _serviceSendLock.WaitAsync(token); // 👈 only serialize the actual send
                            try
                            {
                                // Targets the well-known Contacts folder of the mailbox given by
                                // UserName, through an explicit Mailbox in the FolderId.
                                ewsContact.Save(new FolderId(WellKnownFolderName.Contacts, new Mailbox(file.MigrationInfo.UserName)));
                                Interlocked.Increment(ref success);
                                tracker.MarkAsProcessed(item.entryId, "S");
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { file.OstFileInfo.ProcessedItems++; }); 
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }
                        }, token);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    try { using (var logWriter = new StreamWriter(file.OstFileInfo.LogPath, true)) { logWriter.WriteLine($"{DateTime.Now} [ERROR] Migrating contact '{item.mapi.Subject}': {ex.Message}"); } } catch { }
                }
                finally
                {
                    _semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            return (success, failed);
        }
        public static async Task<(int Success, int Failed)> UploadCalendarEventAsync(List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId)> calendarList, Microsoft.Exchange.WebServices.Data.ExchangeService service, BulkEWSOfficeHelper ewsHelper, RalmeRex.Models.QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // Same flow as UploadContactAsync, for IPM.Appointment items saved to the Calendar
            // folder of the UserName mailbox. Conversion again happens before the retry loop.
            // SendInvitationsMode.SendToNone saves the appointment without sending meeting
            // requests to its attendees.
            int success = 0, failed = 0;

            var tasks = calendarList.Select(async item =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Exact, case-sensitive class match: any other class, including one that only
                    // starts with IPM.Appointment, is passed over uncounted.
                    if (item.mapi.MessageClass == "IPM.Appointment")
                    {
                        var Appointment = item.mapi.ToMapiMessageItem() as MapiCalendar;
                        var ewsAppt = await ConvertMapiCalendarToEws(Appointment, service);

                        await RetryWithBackoffAsync(service, ewsHelper, async () =>
                        {
                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                ewsAppt.Save(new FolderId(WellKnownFolderName.Calendar, new Mailbox(file.MigrationInfo.UserName)), Microsoft.Exchange.WebServices.Data.SendInvitationsMode.SendToNone);
                                Interlocked.Increment(ref success);
                                tracker.MarkAsProcessed(item.entryId, "S");
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { file.OstFileInfo.ProcessedItems++; }); 
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }
                        }, token);


                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    try { using (var logWriter = new StreamWriter(file.OstFileInfo.LogPath, true)) { logWriter.WriteLine($"{DateTime.Now} [ERROR] Migrating calendar '{item.mapi.Subject}': {ex.Message}"); } } catch { }
                }
                finally
                {
                    _semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            return (success, failed);
        }
        public static async Task<(int Success, int Failed)> UploadTaskAsync(List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId)> tasks, Microsoft.Exchange.WebServices.Data.ExchangeService service, BulkEWSOfficeHelper ewsHelper, RalmeRex.Models.QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // Handles IPM.Task items saved to the Tasks folder of the UserName mailbox. Here the
            // class test and conversion sit inside the retried action, so conversion errors also
            // pass through the retry filters. A non-task item completes the action doing nothing
            // and is not counted.
            int success = 0, failed = 0;

            var taskItems = tasks.ToList().Select(async item =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    await RetryWithBackoffAsync(service, ewsHelper, async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        if (item.mapi.MessageClass == "IPM.Task")
                        {
                            var task = item.mapi.ToMapiMessageItem() as MapiTask;
                            var ewsTask = await ConvertMapiTaskToEws(task, service);
                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                ewsTask.Save(new FolderId(WellKnownFolderName.Tasks, new Mailbox(file.MigrationInfo.UserName)));
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }
                            // Counted after the send lock is released, so the tracker and UI
                            // updates do not hold up other saves.
                            Interlocked.Increment(ref success);
                            tracker.MarkAsProcessed(item.entryId, "S");
                            await Dispatcher.UIThread.InvokeAsync(() => file.OstFileInfo.ProcessedItems++);
                        }
                    }, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    try { using (var logWriter = new StreamWriter(file.OstFileInfo.LogPath, true)) { logWriter.WriteLine($"{DateTime.Now} [ERROR] Migrating task '{item.mapi.Subject}': {ex.Message}"); } } catch { }
                }
                finally { _semaphore.Release(); }
            });

            await Task.WhenAll(taskItems);
            return (success, failed);
        }

        public static async Task<(int Success, int Failed)> UploadNoteAsync(
             List<(Aspose.Email.Mapi.MapiMessage mapi, string entryId)> notes,
             Microsoft.Exchange.WebServices.Data.ExchangeService service, BulkEWSOfficeHelper ewsHelper, RalmeRex.Models.QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // Same flow as UploadTaskAsync, for IPM.StickyNote items saved to the Notes folder of
            // the UserName mailbox. Other classes complete the retried action without being
            // counted, and failures are logged but not marked in the tracker.
            int success = 0, failed = 0;

            var tasks = notes.ToList().Select(async item =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    await RetryWithBackoffAsync(service, ewsHelper, async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        if (item.mapi.MessageClass == "IPM.StickyNote")
                        {
                            var note = item.mapi.ToMapiMessageItem() as MapiNote;
                            var ewsNote = await ConvertMapiNoteToEws(note, service);
                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                ewsNote.Save(new FolderId(WellKnownFolderName.Notes, new Mailbox(file.MigrationInfo.UserName)));
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }
                            Interlocked.Increment(ref success);
                            tracker.MarkAsProcessed(item.entryId, "S");
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync((() =>
                            {
                                file.OstFileInfo.ProcessedItems++;
                            }));
                        }
                    }, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    try { using (var logWriter = new StreamWriter(file.OstFileInfo.LogPath, true)) { logWriter.WriteLine($"{DateTime.Now} [ERROR] Migrating note '{item.mapi.Subject}': {ex.Message}"); } } catch { }
                }
                finally
                {
                    _semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            return (success, failed);
        }

        /// <summary>
        /// Resolves a MAPI time zone to a system TimeZoneInfo. Null gives UTC. A non-blank KeyName
        /// is looked up as a system time zone ID, and if that ID is not found the method falls back
        /// to an offset search.
        /// </summary>
        public static TimeZoneInfo ConvertMapiTimeZone(MapiCalendarTimeZone mapiTz)
        {
            if (mapiTz == null)
                return TimeZoneInfo.Utc; // fallback

            // Prefer using KeyName if valid
            if (!string.IsNullOrWhiteSpace(mapiTz.KeyName))
            {
                try
                {
                    // KeyName is used directly as the ID; only TimeZoneNotFoundException is caught
                    // here.
                    return TimeZoneInfo.FindSystemTimeZoneById(mapiTz.KeyName);
                }
                catch (TimeZoneNotFoundException)
                {
                    // fallback if key not found
                }
            }

            // Fallback: match by BaseUtcOffset only
            var offset = TimeSpan.Zero; // MAPI has no raw offset; BaseUtcOffset drives calculations
            // Returns the first system zone whose BaseUtcOffset equals offset, in the order
            // GetSystemTimeZones lists them, or UTC when none matches.
            var match = TimeZoneInfo
                .GetSystemTimeZones()
                .FirstOrDefault(tz => tz.BaseUtcOffset == offset);

            return match ?? TimeZoneInfo.Utc;
        }

        // Convert MapiCalendarDayOfWeek → EWS DayOfTheWeek[]
        public static Microsoft.Exchange.WebServices.Data.DayOfTheWeek[] ConvertToDayOfTheWeekArrayEws(
            Aspose.Email.Mapi.MapiCalendarDayOfWeek mapiDays)
        {
            // Tests each weekday flag in Sunday-to-Saturday order. For example, Monday|Friday
            // gives [Monday, Friday], and a value with no day flags gives an empty array.
            var list = new List<Microsoft.Exchange.WebServices.Data.DayOfTheWeek>();

            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Sunday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Sunday);
            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Monday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Monday);
            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Tuesday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Tuesday);
            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Wednesday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Wednesday);
            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Thursday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Thursday);
            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Friday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Friday);
            if (mapiDays.HasFlag(Aspose.Email.Mapi.MapiCalendarDayOfWeek.Saturday)) list.Add(Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Saturday);

            return list.ToArray();
        }

        // Convert single MapiCalendarDayOfWeek → EWS DayOfTheWeek
        private static Microsoft.Exchange.WebServices.Data.DayOfTheWeek ConvertSingleMapiDayToEws(
            Aspose.Email.Mapi.MapiCalendarDayOfWeek mapiDay)
        {
            // Matches only a single day value. A combined flags value such as Monday|Wednesday, or
            // zero, matches no arm and becomes Sunday.
            return mapiDay switch
            {
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Sunday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Sunday,
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Monday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Monday,
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Tuesday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Tuesday,
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Wednesday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Wednesday,
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Thursday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Thursday,
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Friday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Friday,
                Aspose.Email.Mapi.MapiCalendarDayOfWeek.Saturday => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Saturday,
                _ => Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Sunday
            };
        }


        private static string RtfToPlainText(string rtf)
        {
            // Null or empty input returns an empty string without creating a control.
            if (string.IsNullOrEmpty(rtf))
                return string.Empty;

            // Tries the Windows Forms RichTextBox first to parse the RTF and read back its plain
            // text; the control is disposed after each call. If loading throws, the regex removes
            // control words (a backslash, letters, optional digits and one optional space) and all
            // braces, then trims. For example, "{\rtf1 Hello}" becomes "Hello".
            try
            {
                using (var rtb = new RichTextBox())
                {
                    rtb.Rtf = rtf; // ✅ will not throw for valid RTF
                    return rtb.Text;
                }
            }
            catch
            {
                // ❌ Fallback: strip control words manually (regex)
                return Regex.Replace(rtf, @"\\[a-zA-Z]+[0-9]* ?|[{}]", string.Empty).Trim();
            }
        }

    }
}
