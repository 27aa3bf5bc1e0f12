/*
 * Converts MAPI items read with Aspose.Email (mail, contacts, appointments, tasks and sticky
 * notes) into EWS items and saves them into an Exchange mailbox, returning per-batch success and
 * failure counts. Each public upload method turns its list into one async lambda per item. All the
 * lambdas start together, but a static three-slot semaphore lets only three run their body at a
 * time, and a static one-slot lock serializes every Save on the shared service. Conversion and
 * Save run inside RetryWithBackoffAsync, which waits out lost connectivity, refreshes OAuth
 * credentials and backs off on transient failures. Outcomes are recorded in IncrementalHelper, and
 * progress is pushed to the view model on the UI thread.
 */
using Aspose.Email;
using Aspose.Email.Calendar.Recurrences;
using Aspose.Email.Mapi;
using Aspose.Email.PersonalInfo;
using Avalonia.Threading;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Appointment = Microsoft.Exchange.WebServices.Data.Appointment;
using Contact = Microsoft.Exchange.WebServices.Data.Contact;
using MapiPropertyType = Microsoft.Exchange.WebServices.Data.MapiPropertyType;
using Recurrence = Microsoft.Exchange.WebServices.Data.Recurrence;
using Task = System.Threading.Tasks.Task;
using EwsTask = Microsoft.Exchange.WebServices.Data.Task;
using TaskStatus = Microsoft.Exchange.WebServices.Data.TaskStatus;

namespace RalmeRex.Helpers
{
    /// <summary>
    /// Writes converted MAPI items to an EWS destination.
    ///
    /// Retry semantics
    /// ---------------
    /// Every per-item write goes through <see cref="RetryWithBackoffAsync"/>, which
    /// classifies the failure into transient (retry with exponential backoff + jitter)
    /// or non-transient (rethrow). Three layers of transient detection run in order:
    ///   1. Typed <see cref="ServiceResponseException"/> with an allow-listed
    ///      <see cref="ServiceError"/> code.
    ///   2. <see cref="ServiceRequestException"/> that wraps a <see cref="WebException"/>
    ///      whose underlying <see cref="HttpStatusCode"/> is 429/500/502/503/504.
    ///   3. Fallback on known transient fragments in the exception message, for
    ///      cases where the <see cref="ServiceError"/> code is not specific enough.
    ///
    /// Reference:
    ///   EWS error code documentation
    ///   https://learn.microsoft.com/en-us/exchange/client-developer/exchange-web-services/ews-error-codes
    /// </summary>
    public static class EwsUploader
    {
        // --------------------------------------------------------------------------
        // Statics
        // --------------------------------------------------------------------------

        // Global concurrency cap for item uploads.
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(3); // adjustable

        // Serializes the Save() calls against the shared EWS ExchangeService instance.
        // Conversion work (MapiMessage → EmailMessage, MIME encoding) still runs in
        // parallel; only the actual EWS calls are serialized.
        private static readonly SemaphoreSlim _serviceSendLock = new SemaphoreSlim(1, 1);

        // Shared RNG for jitter; only used inside the retry path.
        private static readonly Random _jitter = new Random();

        // Typed transient ServiceError codes.
        private static readonly HashSet<ServiceError> _transientErrors = new HashSet<ServiceError>
        {
            (ServiceError)363,
            (ServiceError)127,
            (ServiceError)263,
            (ServiceError)382,
            (ServiceError)75,
            (ServiceError)8,
            (ServiceError)446,
            (ServiceError)329,
            (ServiceError)332,
            (ServiceError)338
        };

        // Fallback: message fragments that indicate a transient server-side condition.
        private static readonly string[] _fallbackTransientFragments = new[]
        {
            "mailbox database is temporarily unavailable",
            "none of the client access servers",
            "connection to store is dead",
            "database unavailable",
            "cannot service this request"
        };

        // --------------------------------------------------------------------------
        // Transient classifiers
        // --------------------------------------------------------------------------

        /// <summary>
        /// True if the typed EWS exception is in the transient allow-list.
        /// </summary>
        private static bool IsTransient(ServiceResponseException ex)
        {
            // Looks up only the typed ErrorCode. The message text is tested separately by
            // IsFallbackTransient in the retry filter, and either test alone is enough to retry
            // the action.
            return _transientErrors.Contains(ex.ErrorCode);
        }

        /// <summary>
        /// True if the underlying HTTP status is one of the transient codes.
        /// </summary>
        private static bool IsTransient(HttpStatusCode status)
        {
            // 401 is not in this list. HandleWebException checks it first and refreshes
            // credentials instead of backing off. Any other status, such as 404, returns false,
            // and the caller then falls back to the WebExceptionStatus test.
            switch (status)
            {
                case HttpStatusCode.InternalServerError:   // 500
                case HttpStatusCode.ServiceUnavailable:   // 503
                case HttpStatusCode.BadGateway:            // 502
                case HttpStatusCode.GatewayTimeout:        // 504
                case HttpStatusCode.TooManyRequests:      // 429
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True if the WebExceptionStatus is a network-level transient failure.
        /// </summary>
        private static bool IsTransient(WebExceptionStatus status)
        {
            // Consulted when the failure carries no HTTP response, or when its status code was not
            // classified above. A DNS failure, for example, arrives as NameResolutionFailure with
            // no response at all and is retried.
            switch (status)
            {
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.NameResolutionFailure:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Last-resort fallback: the only signal left is the exception Message text.
        /// </summary>
        private static bool IsFallbackTransient(string message)
        {
            // Null, empty or whitespace messages can never contain a fragment, so they count as
            // non-transient.
            if (string.IsNullOrWhiteSpace(message))
                return false;

            // The fragments are stored in lower case, so lowering the message makes the match
            // case-insensitive: "Mailbox Database Is Temporarily Unavailable." matches the first
            // fragment. A substring match is enough, so the fragment may sit anywhere in a longer
            // server message.
            var m = message.ToLowerInvariant();
            foreach (var frag in _fallbackTransientFragments)
            {
                if (m.Contains(frag))
                    return true;
            }
            // No fragment was found, so the retry filter rejects the exception and it falls to the
            // later catch clauses of the retry loop.
            return false;
        }


        // --------------------------------------------------------------------------
        // Message converters
        // --------------------------------------------------------------------------

        private static Task<EmailMessage> ConvertMapiMessageToEws(MapiMessage mapiMessage, ExchangeService service)
        {
            // Creating the item with the service ties it to this ExchangeService, which lets the
            // later Save(folderId) call in the upload paths go through it.
            var emailMessage = new EmailMessage(service);

            // Normalize meeting/appointment items to IPM.Note before serialization so
            // they land in the target mailbox as regular email.
            if (mapiMessage.MessageClass != null
                && (mapiMessage.MessageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase)
                    || mapiMessage.MessageClass.Equals("IPM.Appointment", StringComparison.OrdinalIgnoreCase)))
            {
                // The caller's MapiMessage is changed in place. Any later use of the same object,
                // including BuildBasicEmailAsync on the fallback path, sees IPM.Note rather than
                // the original meeting or appointment class.
                mapiMessage.MessageClass = "IPM.Note";
            }

            // The whole message (headers, body and attachments) is serialized as EML into memory
            // and handed to EWS as MIME content. The server parses it back into item properties
            // when Save runs.
            using (var stream = new MemoryStream())
            {
                mapiMessage.Save(stream, SaveOptions.DefaultEml);
                // ToArray copies the bytes out before the using block disposes the stream, so the
                // MIME content outlives the stream.
                emailMessage.MimeContent = new MimeContent("UTF-8", stream.ToArray());
            }

            // Carry the read/unread flag across via PR_MESSAGE_FLAGS (0x0E07);
            // without this, every migrated item lands unread regardless of source state.
            var isReadProperty = new ExtendedPropertyDefinition(3591, MapiPropertyType.Integer);
            // HasFlag yields true or false, and Convert.ToInt32 turns that into 1 or 0. The stored
            // flags value is therefore exactly the read bit or nothing, and other flag bits from
            // the source item are not carried over.
            emailMessage.SetExtendedProperty(isReadProperty,
                Convert.ToInt32(mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)));

            // No asynchronous work happens here. The completed task only lets callers await every
            // converter the same way.
            return Task.FromResult(emailMessage);
        }

        /// <summary>
        /// Builds an EmailMessage from individual MAPI fields instead of MIME. The mail upload
        /// paths call it when a MIME Save is rejected with one of the known parse errors. Body,
        /// recipients and attachments are each guarded separately, so a failure in one section
        /// still leaves the others filled in.
        /// </summary>
        private static async Task<EmailMessage> BuildBasicEmailAsync(MapiMessage mapi, ExchangeService service)
        {
            // A whitespace-only subject is replaced with an empty one just below, so the fallback
            // item never carries a null subject.
            var emailMessage = new EmailMessage(service);

            // Subject
            emailMessage.Subject = string.IsNullOrWhiteSpace(mapi.Subject) ? "" : mapi.Subject;

            // Body
            try
            {
                // The body is chosen in this order: HTML, then plain text, then RTF converted to
                // text, then an empty body. A message with only an RTF body gets whatever text
                // RtfToPlainText extracts. An exception while reading any body lands in the catch
                // and leaves an empty text body.
                var htmlBody = mapi.BodyHtml;
                if (!string.IsNullOrWhiteSpace(htmlBody))
                {
                    emailMessage.Body = new MessageBody(BodyType.HTML, htmlBody);
                }
                else if (!string.IsNullOrWhiteSpace(mapi.Body))
                {
                    emailMessage.Body = new MessageBody(BodyType.Text, mapi.Body);
                }
                else if (!string.IsNullOrWhiteSpace(mapi.BodyRtf))
                {
                    emailMessage.Body = new MessageBody(BodyType.Text, RtfToPlainText(mapi.BodyRtf));
                }
                else
                {
                    emailMessage.Body = new MessageBody(BodyType.Text, string.Empty);
                }
            }
            catch
            {
                // An empty body still lets the item be saved with its subject, recipients and
                // attachments.
                emailMessage.Body = new MessageBody(BodyType.Text, string.Empty);
            }

            // Sender + recipients
            try
            {
                // Only a non-null sender is copied. A null sender leaves From unset on the
                // fallback message.
                if (mapi.SenderEmailAddress != null)
                {
                    emailMessage.From = new EmailAddress(mapi.SenderEmailAddress);
                }

                // The loop sits inside the try, so a recipient that throws abandons the rest of
                // the list. Recipients added before it stay on the message.
                foreach (MapiRecipient recipient in mapi.Recipients)
                {
                    // When the SMTP address is blank, the display name is used in its place, so a
                    // recipient with no address and display name Sales is added as Sales. When
                    // both are blank, the recipient is skipped.
                    string addr = string.IsNullOrWhiteSpace(recipient.EmailAddress)
                        ? recipient.DisplayName
                        : recipient.EmailAddress;

                    if (string.IsNullOrWhiteSpace(addr))
                        continue;

                    // Recipient types other than TO, CC and BCC match no case and are dropped
                    // without error.
                    switch (recipient.RecipientType)
                    {
                        case MapiRecipientType.MAPI_TO:
                            emailMessage.ToRecipients.Add(addr);
                            break;
                        case MapiRecipientType.MAPI_CC:
                            emailMessage.CcRecipients.Add(addr);
                            break;
                        case MapiRecipientType.MAPI_BCC:
                            emailMessage.BccRecipients.Add(addr);
                            break;
                    }
                }
            }
            catch
            {
                // Ignore recipient errors in the fallback — we just want to get the item accepted.
            }

            // Preserve the read/unread state on the fallback path too.
            var isReadPropBasic = new ExtendedPropertyDefinition(3591, MapiPropertyType.Integer);
            // Same 0-or-1 read flag as the MIME path. It is set outside any try, so a failure here
            // propagates to the caller instead of being swallowed like the sections around it.
            emailMessage.SetExtendedProperty(isReadPropBasic,
                Convert.ToInt32(mapi.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)));

            // Attachments
            try
            {
                foreach (var attachment in mapi.Attachments)
                {
                    // Null attachments and attachments with no bytes are skipped rather than added
                    // as empty files.
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                        continue;
                    // The name falls back from long file name to short file name to display name,
                    // then to the literal attachment.
                    var name = attachment.LongFileName ?? attachment.FileName ?? attachment.DisplayName ?? "attachment";
                    emailMessage.Attachments.AddFileAttachment(name, attachment.BinaryData);
                }
            }
            catch
            {
                // Skip attachment failures silently in fallback.
            }

            // Awaiting Task.FromResult completes at once. The method does no real asynchronous
            // work and only returns the finished message.
            return await Task.FromResult(emailMessage);
        }

        /// <summary>
        /// Copies contact fields one by one onto a new EWS Contact. Each field is assigned only
        /// when the source string is non-empty, so unset source fields stay unset on the item
        /// rather than becoming empty strings.
        /// </summary>
        private static Task<Contact> ConvertMapiContactToEws(MapiContact contact, ExchangeService service)
        {
            var ewsContact = new Contact(service);

            // NameInfo, ProfessionalInfo, PersonalInfo, ElectronicAddresses, Telephones and
            // PhysicalAddresses are all reached with null-conditional access. A missing group
            // simply skips its fields instead of throwing.
            if (!string.IsNullOrEmpty(contact.NameInfo?.GivenName))
                ewsContact.GivenName = contact.NameInfo.GivenName;

            if (!string.IsNullOrEmpty(contact.NameInfo?.Surname))
                ewsContact.Surname = contact.NameInfo.Surname;

            // When NameInfo has no display name, the contact's Subject is used instead. With
            // neither, DisplayName is left unset.
            if (!string.IsNullOrEmpty(contact.NameInfo?.DisplayName))
                ewsContact.DisplayName = contact.NameInfo.DisplayName;
            else if (!string.IsNullOrEmpty(contact.Subject))
                ewsContact.DisplayName = contact.Subject; // fallback

            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.CompanyName))
                ewsContact.CompanyName = contact.ProfessionalInfo.CompanyName;

            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.Title))
                ewsContact.JobTitle = contact.ProfessionalInfo.Title;

            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.DepartmentName))
                ewsContact.Department = contact.ProfessionalInfo.DepartmentName;

            if (!string.IsNullOrEmpty(contact.ProfessionalInfo?.OfficeLocation))
                ewsContact.OfficeLocation = contact.ProfessionalInfo.OfficeLocation;

            if (!string.IsNullOrEmpty(contact.PersonalInfo?.BusinessHomePage))
                ewsContact.BusinessHomePage = contact.PersonalInfo.BusinessHomePage;

            if (!string.IsNullOrEmpty(contact.PersonalInfo?.SpouseName))
                ewsContact.SpouseName = contact.PersonalInfo.SpouseName;

            // Notes pass through RtfToPlainText. If the RichTextBox rejects non-RTF notes, the
            // regex path returns them unchanged apart from trimming, as long as they contain no
            // backslashes or braces.
            if (!string.IsNullOrEmpty(contact.PersonalInfo?.Notes))
                ewsContact.Body = new MessageBody(RtfToPlainText(contact.PersonalInfo.Notes));


            // Email addresses — only assign when the string is present.
            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email1?.EmailAddress))
                ewsContact.EmailAddresses[EmailAddressKey.EmailAddress1] =
                    new EmailAddress(contact.ElectronicAddresses.Email1.EmailAddress);

            // Each MAPI email slot maps to the matching EWS key. Slot positions are kept, so an
            // address in Email2 goes to EmailAddress2 even when Email1 is empty.
            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email2?.EmailAddress))
                ewsContact.EmailAddresses[EmailAddressKey.EmailAddress2] =
                    new EmailAddress(contact.ElectronicAddresses.Email2.EmailAddress);

            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email3?.EmailAddress))
                ewsContact.EmailAddresses[EmailAddressKey.EmailAddress3] =
                    new EmailAddress(contact.ElectronicAddresses.Email3.EmailAddress);

            // Phone numbers
            if (!string.IsNullOrEmpty(contact.Telephones?.HomeTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.HomePhone] =
                    contact.Telephones.HomeTelephoneNumber;

            // Every telephone field maps to exactly one PhoneNumberKey. A number stored in the
            // source as business lands under BusinessPhone and nowhere else, and empty fields
            // leave their key absent.
            if (!string.IsNullOrEmpty(contact.Telephones?.BusinessTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.BusinessPhone] =
                    contact.Telephones.BusinessTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.MobileTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.MobilePhone] =
                    contact.Telephones.MobileTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.Home2TelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.HomePhone2] =
                    contact.Telephones.Home2TelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.Business2TelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.BusinessPhone2] =
                    contact.Telephones.Business2TelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.CarTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.CarPhone] =
                    contact.Telephones.CarTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.AssistantTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.AssistantPhone] =
                    contact.Telephones.AssistantTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.CompanyMainTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.CompanyMainPhone] =
                    contact.Telephones.CompanyMainTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.PrimaryTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.PrimaryPhone] =
                    contact.Telephones.PrimaryTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.RadioTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.RadioPhone] =
                    contact.Telephones.RadioTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.OtherTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.OtherTelephone] =
                    contact.Telephones.OtherTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.CallbackTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.Callback] =
                    contact.Telephones.CallbackTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.Telephones?.TelexNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.Telex] =
                    contact.Telephones.TelexNumber;

            // Addresses
            if (contact.PhysicalAddresses?.HomeAddress != null)
            {
                // A home address is written only if at least one of its five parts has text. An
                // address object whose parts are all empty is not sent.
                if (!string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.Street)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.City)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.StateOrProvince)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.Country)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.PostalCode))
                {
                    ewsContact.PhysicalAddresses[PhysicalAddressKey.Home] =
                        new PhysicalAddressEntry
                        {
                            Street = contact.PhysicalAddresses.HomeAddress.Street,
                            City = contact.PhysicalAddresses.HomeAddress.City,
                            State = contact.PhysicalAddresses.HomeAddress.StateOrProvince,
                            CountryOrRegion = contact.PhysicalAddresses.HomeAddress.Country,
                            PostalCode = contact.PhysicalAddresses.HomeAddress.PostalCode
                        };
                }
            }

            // The work address goes to the Business key under the same rule that at least one part
            // must be present.
            if (contact.PhysicalAddresses?.WorkAddress != null)
            {
                if (!string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.Street)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.City)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.StateOrProvince)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.Country)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.PostalCode))
                {
                    ewsContact.PhysicalAddresses[PhysicalAddressKey.Business] =
                        new PhysicalAddressEntry
                        {
                            Street = contact.PhysicalAddresses.WorkAddress.Street,
                            City = contact.PhysicalAddresses.WorkAddress.City,
                            State = contact.PhysicalAddresses.WorkAddress.StateOrProvince,
                            CountryOrRegion = contact.PhysicalAddresses.WorkAddress.Country,
                            PostalCode = contact.PhysicalAddresses.WorkAddress.PostalCode
                        };
                }
            }

            // The other address goes to the Other key under the same rule that at least one part
            // must be present.
            if (contact.PhysicalAddresses?.OtherAddress != null)
            {
                if (!string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.Street)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.City)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.StateOrProvince)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.Country)
                    || !string.IsNullOrEmpty(contact.PhysicalAddresses.OtherAddress.PostalCode))
                {
                    ewsContact.PhysicalAddresses[PhysicalAddressKey.Other] =
                        new PhysicalAddressEntry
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

            // Attachments
            if (contact.Attachments != null && contact.Attachments.Count > 0)
            {
                // Contact attachment names prefer the display name over the long file name, which
                // is the reverse of the order used for mail and calendar attachments. Empty
                // payloads are skipped.
                foreach (var attachment in contact.Attachments)
                {
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                        continue;

                    ewsContact.Attachments.AddFileAttachment(
                        attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                        attachment.BinaryData);
                }
            }

            // Contact photo
            if (contact.Photo != null
                && contact.Photo.Data != null
                && contact.Photo.Data.Length > 0)
            {
                // Only non-empty photo data is set as the contact picture. A photo object without
                // bytes is ignored.
                ewsContact.SetContactPicture(contact.Photo.Data);
            }

            // Returned as a completed task, like the other converters. No asynchronous work
            // happens.
            return Task.FromResult(ewsContact);
        }


        /// <summary>
        /// Maps a MapiCalendar onto an unsaved EWS Appointment: times and zones, free/busy status,
        /// importance, body, categories, reminder, organizer, recurrence, attendees and
        /// attachments. An unsupported recurrence frequency or monthly pattern type throws
        /// NotSupportedException. The retry wrapper in the caller treats that as non-transient, so
        /// the item is counted as failed without being retried.
        /// </summary>
        private static Task<Appointment> ConvertMapiCalendarToEws(
            // ReSharper disable InconsistentNaming
            MapiCalendar mapiCalendar,
            ExchangeService service)
            // ReSharper restore InconsistentNaming
        {
            // Both zones go through ConvertMapiTimeZone. A missing zone becomes UTC, and an
            // unknown key becomes the first system zone with a zero base offset.
            TimeZoneInfo startTimeZone = ConvertMapiTimeZone(mapiCalendar.StartDateTimeZone);
            TimeZoneInfo endTimeZone = ConvertMapiTimeZone(mapiCalendar.EndDateTimeZone);

            // An item is treated as all-day when both ends fall on midnight and the span is at
            // least 24 hours. 00:00 to 00:00 two days later (48 hours) qualifies. 00:00 to 12:00
            // on the same day (12 hours) does not, and neither does 09:00 to 09:00 the next day,
            // because neither end is midnight.
            var appointment = new Appointment(service)
            {
                Subject = mapiCalendar.Subject ?? "No Subject",
                Start = mapiCalendar.StartDate,
                End = mapiCalendar.EndDate,
                Location = mapiCalendar.Location ?? string.Empty,
                IsAllDayEvent = mapiCalendar.StartDate.TimeOfDay == TimeSpan.Zero &&
                                mapiCalendar.EndDate.TimeOfDay == TimeSpan.Zero &&
                                (mapiCalendar.EndDate - mapiCalendar.StartDate).TotalHours >= 24,
                StartTimeZone = startTimeZone,
                EndTimeZone = endTimeZone
            };

            // Busy states outside the four listed map to NoData rather than failing the
            // conversion.
            appointment.LegacyFreeBusyStatus = mapiCalendar.BusyStatus switch
            {
                MapiCalendarBusyStatus.Busy => LegacyFreeBusyStatus.Busy,
                MapiCalendarBusyStatus.Free => LegacyFreeBusyStatus.Free,
                MapiCalendarBusyStatus.Tentative => LegacyFreeBusyStatus.Tentative,
                MapiCalendarBusyStatus.OutOfOffice => LegacyFreeBusyStatus.OOF,
                _ => LegacyFreeBusyStatus.NoData
            };

            // PR_IMPORTANCE is cast straight to the EWS Importance enum, which relies on both
            // using 0, 1 and 2 for low, normal and high. A missing key or a null property value
            // gives 1.
            appointment.Importance =
                (Importance)(mapiCalendar.Properties.ContainsKey(MapiPropertyTag.PR_IMPORTANCE) &&
                mapiCalendar.Properties[MapiPropertyTag.PR_IMPORTANCE] != null
                    ? mapiCalendar.Properties[MapiPropertyTag.PR_IMPORTANCE].GetInt32()
                    : 1); // 1=Normal default in MAPI

            // Plain text is set first. An HTML body, when present, replaces it on the next step.
            if (!string.IsNullOrEmpty(mapiCalendar.Body))
            {
                appointment.Body = new MessageBody(BodyType.Text, mapiCalendar.Body);
            }

            // Because this assignment comes second, HTML wins when an item carries both kinds of
            // body.
            if (!string.IsNullOrEmpty(mapiCalendar.BodyHtml))
            {
                appointment.Body = new MessageBody(BodyType.HTML, mapiCalendar.BodyHtml);
            }


            // Categories are copied only when the array is non-empty. A null array leaves the
            // appointment's category list untouched.
            if (mapiCalendar.Categories != null && mapiCalendar.Categories.Length > 0)
            {
                appointment.Categories.AddRange(mapiCalendar.Categories);
            }

            // Only a positive delta is carried over, so delta 15 sets a reminder 15 minutes before
            // start. A reminder due exactly at start (delta 0) is not copied.
            if (mapiCalendar.ReminderSet && mapiCalendar.ReminderDelta > 0)
            {
                // Reminder positive delta = minutes before
                appointment.IsReminderSet = true;
                appointment.ReminderMinutesBeforeStart = mapiCalendar.ReminderDelta;
            }

            // The source organizer's address is stored in a PublicStrings named property called
            // OriginalOrganizer, so it survives next to the organizer that EWS assigns. Blank or
            // missing addresses are skipped.
            if (!string.IsNullOrWhiteSpace(mapiCalendar.Organizer?.EmailAddress))
            {
                ExtendedPropertyDefinition originalOrganizerProp =
                    new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings,
                        "OriginalOrganizer",
                        MapiPropertyType.String);
                appointment.SetExtendedProperty(originalOrganizerProp, mapiCalendar.Organizer.EmailAddress);
            }

            // --- Recurrence ---
            if (mapiCalendar.Recurrence?.RecurrencePattern != null)
            {
                // The pattern's Frequency picks the EWS recurrence class. Each branch downcasts to
                // the Aspose pattern type it expects, and a pattern of another CLR type makes a
                // direct cast throw InvalidCastException, which is non-transient.
                var pattern = mapiCalendar.Recurrence.RecurrencePattern;
                switch (pattern.Frequency)
                {
                    case MapiCalendarRecurrenceFrequency.Daily:
                        {
                            var dailyPattern = (MapiCalendarDailyRecurrencePattern)pattern;
                            // The daily interval is the pattern's Period, anchored at the
                            // appointment start. Period 2 repeats every other day.
                            appointment.Recurrence = new Recurrence.DailyPattern(appointment.Start,
                                (int)dailyPattern.Period);
                            // Daily recurrence does not support week start or specific days
                            break;
                        }
                    case MapiCalendarRecurrenceFrequency.Weekly:
                        {
                            var weeklyPattern = (MapiCalendarWeeklyRecurrencePattern)pattern;
                            // Weekly recurrence is anchored on the start date without its time and
                            // repeats every Period weeks on the flagged days. Period 1 with the
                            // Monday and Thursday flags gives every Monday and Thursday.
                            appointment.Recurrence = new Recurrence.WeeklyPattern(
                                appointment.Start.Date,
                                (int)weeklyPattern.Period,
                                ConvertToDayOfTheWeekArrayEws(weeklyPattern.DayOfWeek))
                            {
                                FirstDayOfWeek = pattern.WeekStartDay
                            };
                            break;
                        }
                    case MapiCalendarRecurrenceFrequency.Monthly:
                        // MonthNth means a relative day, such as the second Tuesday of the month.
                        // Every other monthly pattern type is handled as an absolute day of the
                        // month.
                        if (pattern.PatternType == MapiCalendarRecurrencePatternType.MonthNth)
                        {
                            // The day goes through ConvertSingleMapiDayToEws, so a value with
                            // several day flags set falls back to Sunday. An unknown Position
                            // falls back to First.
                            var monthNthPattern = (MapiCalendarYearlyAndMonthlyRecurrencePattern)pattern;

                            // Relative monthly recurrence
                            appointment.Recurrence = new Recurrence.RelativeMonthlyPattern(
                                appointment.Start,
                                (int)monthNthPattern.Period,
                                ConvertSingleMapiDayToEws(monthNthPattern.DayOfWeek),
                                monthNthPattern.Position switch
                                {
                                    DayPosition.First => DayOfTheWeekIndex.First,
                                    DayPosition.Second => DayOfTheWeekIndex.Second,
                                    DayPosition.Third => DayOfTheWeekIndex.Third,
                                    DayPosition.Fourth => DayOfTheWeekIndex.Fourth,
                                    DayPosition.Last => DayOfTheWeekIndex.Last,
                                    _ => DayOfTheWeekIndex.First
                                });
                        }
                        else
                        {
                            // Absolute monthly recurrence
                            // Cast explicitly to the monthly pattern types (both exist in Aspose.Email.Mapi)
                            if (pattern is MapiCalendarMonthlyRecurrencePattern monthlyPattern)
                            {
                                // Absolute monthly recurrence runs every Period months on Day, so
                                // Period 1 with Day 15 gives the 15th of every month.
                                appointment.Recurrence = new Recurrence.MonthlyPattern(
                                    appointment.Start,
                                    (int)monthlyPattern.Period,
                                    (int)monthlyPattern.Day);
                            }
                            else if (pattern is MapiCalendarYearlyAndMonthlyRecurrencePattern yrMonthPattern)
                            {
                                // The same mapping is used when the pattern arrives as the
                                // combined yearly-and-monthly type.
                                appointment.Recurrence = new Recurrence.MonthlyPattern(
                                    appointment.Start,
                                    (int)yrMonthPattern.Period,
                                    (int)yrMonthPattern.Day);
                            }
                            else
                            {
                                // Any other CLR type stops the conversion. The exception reaches
                                // the retry wrapper, which does not retry it.
                                throw new NotSupportedException(
                                    "Unsupported monthly recurrence pattern CLR type: " +
                                    pattern.GetType().FullName);
                            }
                        }

                        break;
                    case MapiCalendarRecurrenceFrequency.Yearly:
                        {
                            var yearlyPattern = (MapiCalendarYearlyAndMonthlyRecurrencePattern)pattern;
                            appointment.Recurrence = new Recurrence.MonthlyPattern(
                                    appointment.Start,
                                    (int)yearlyPattern.Period,
                                    (int)yearlyPattern.Day);
                            break;
                        }
                    default:
                        // Frequencies outside the four handled ones throw, so the item ends up in
                        // the caller's failure count.
                        throw new NotSupportedException($"Unsupported MAPI recurrence pattern type: {pattern.PatternType}");
                }

                // --- Set recurrence end/count item end if available ---
                switch (pattern.EndType)
                {
                    // The end rule is applied to whichever recurrence was built above. An EndType
                    // not listed here leaves the recurrence's own default end in place.
                    case MapiCalendarRecurrenceEndType.NeverEnd:
                        appointment.Recurrence.NeverEnds();
                        break;
                    case MapiCalendarRecurrenceEndType.EndAfterDate:
                        appointment.Recurrence.EndDate = pattern.EndDate;
                        break;
                    case MapiCalendarRecurrenceEndType.EndAfterNOccurrences:
                        // OccurrenceCount is cast to int, so a count of 10 ends the series after
                        // ten occurrences.
                        appointment.Recurrence.NumberOfOccurrences = (int)pattern.OccurrenceCount;
                        break;
                }
            }
            // --- Attendees (organizer is auto in EWS) ---
            if (mapiCalendar.Attendees != null && mapiCalendar.Attendees.AppointmentRecipients.Count > 0)
            {
                // Attendees without an SMTP address are skipped. TO becomes required, CC and BCC
                // become optional, and any other type is dropped. The upload paths save with
                // SendToNone, so adding attendees sends no invitations.
                foreach (var recipient in mapiCalendar.Attendees.AppointmentRecipients)
                {
                    if (string.IsNullOrEmpty(recipient.EmailAddress))
                        continue;
                    var attendee = new Attendee(recipient.DisplayName, recipient.EmailAddress);
                    switch (recipient.RecipientType)
                    {
                        case MapiRecipientType.MAPI_TO:
                            appointment.RequiredAttendees.Add(attendee);
                            break;
                        case MapiRecipientType.MAPI_CC:
                        case MapiRecipientType.MAPI_BCC:
                            appointment.OptionalAttendees.Add(attendee);
                            break;
                    }
                }
            }

            // --- Attachments ---
            if (mapiCalendar.Attachments != null && mapiCalendar.Attachments.Count > 0)
            {
                // Calendar attachment names fall back from long file name to file name to
                // attachment.bin. Attachments with no bytes are skipped.
                foreach (MapiAttachment attachment in mapiCalendar.Attachments)
                {
                    // Long name or file name
                    var fileName = attachment.LongFileName ?? attachment.FileName ?? "attachment.bin";
                    // Binary content — simply the byte array property
                    var content = attachment.BinaryData;
                    if (content == null || content.Length == 0)
                        continue;
                    appointment.Attachments.AddFileAttachment(fileName, content);
                }
            }

            // Returned as a completed task. Nothing has been saved yet, because Save happens in
            // the caller under the service lock.
            return Task.FromResult(appointment);

        }

        /// <summary>
        /// Maps a MapiTask onto an unsaved EWS task, covering subject, body, dates, status,
        /// progress, billing fields, reminder, categories and attachments.
        /// </summary>
        private static Task<EwsTask> ConvertMapiTaskToEws(
            MapiTask task,
            ExchangeService service)
        {
            // DateTime.MinValue means the source has no start or due date, so those dates become
            // null and stay unset on the EWS task. Companies is wrapped in a StringList only when
            // the source array exists.
            var ewsTask = new EwsTask(service)
            {
                Subject = task.Subject ?? string.Empty,
                Body = new MessageBody(task.Body ?? string.Empty),
                StartDate = task.StartDate != DateTime.MinValue ? task.StartDate : null,
                DueDate = task.DueDate != DateTime.MinValue ? task.DueDate : null,
                Status = TaskStatus.Completed,
                PercentComplete = task.PercentComplete,
                Mileage = task.Mileage,
                BillingInformation = task.Billing,
                // Companies mapping — if available from task.Companies (string array)
                Companies = task.Companies != null
                    ? new StringList(task.Companies)
                    : null,
            };

            // The source status decides the final Status value. Values outside the five listed
            // become NotStarted.
            ewsTask.Status = task.Status switch
            {
                MapiTaskStatus.NotStarted => TaskStatus.NotStarted,
                MapiTaskStatus.InProgress => TaskStatus.InProgress,
                MapiTaskStatus.Complete => TaskStatus.Completed,
                MapiTaskStatus.Waiting => TaskStatus.WaitingOnOthers,
                MapiTaskStatus.Deferred => TaskStatus.Deferred,
                _ => TaskStatus.NotStarted
            };


            // A reminder is copied only when it is flagged and has a real time. A ReminderTime of
            // DateTime.MinValue counts as no reminder.
            if (task.ReminderSet && task.ReminderTime != DateTime.MinValue)
            {
                ewsTask.IsReminderSet = true;
                ewsTask.ReminderDueBy = task.ReminderTime;
            }

            // Categories
            if (task.Categories != null && task.Categories.Length > 0)
            {
                ewsTask.Categories.AddRange(task.Categories);
            }

            // Attachments
            if (task.Attachments != null && task.Attachments.Count > 0)
            {
                // Task attachments use the display name first, then the long file name, then
                // attachment. Entries with no bytes are skipped.
                foreach (MapiAttachment attachment in task.Attachments)
                {
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0) continue;

                    ewsTask.Attachments.AddFileAttachment(
                        attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                        attachment.BinaryData);
                }
            }

            return Task.FromResult(ewsTask);
        }

        /// <summary>
        /// Sticky notes are built as an EmailMessage whose ItemClass is set to IPM.StickyNote. Only
        /// subject, plain body, categories and attachments are copied.
        /// </summary>
        private static Task<EmailMessage> ConvertMapiNoteToEws(
            MapiNote note,
            ExchangeService service)
        {
            // A null subject or body becomes an empty string, so the note always has both set
            // before it is saved.
            var ewsNote = new EmailMessage(service)
            {
                Subject = note.Subject ?? string.Empty,
                Body = new MessageBody(note.Body ?? string.Empty),
                ItemClass = "IPM.StickyNote"
            };

            // Categories
            if (note.Categories != null && note.Categories.Length > 0)
                ewsNote.Categories.AddRange(note.Categories);

            // Attachments
            if (note.Attachments != null && note.Attachments.Count > 0)
            {
                // Note attachments follow the same naming order as contacts and tasks, and empty
                // payloads are skipped.
                foreach (MapiAttachment attachment in note.Attachments)
                {
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0) continue;

                    ewsNote.Attachments.AddFileAttachment(
                        attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                        attachment.BinaryData);
                }
            }

            // Returned as a completed task. UploadNoteAsync saves it into the Notes folder.
            return Task.FromResult(ewsNote);
        }


        // --------------------------------------------------------------------------
        // Upload methods
        // --------------------------------------------------------------------------

        public static async Task<(int Success, int Failed, int AlreadyMigrated)> UploadMailAsync(List<(MapiMessage Message, string EntryId)> mails,
            FolderId archiveFolderId, ExchangeService service, EWSOfficeHelper ewsHelper,
            ExportProgressViewModel viewModel, string folderName, IncrementalHelper tracker, CancellationToken cancellationToken)
        {
            // Arm the connectivity watchdog for the duration of this export.
            ConnectivityHelper.Start(viewModel);

            // These counters are shared by all item lambdas and updated with Interlocked, because
            // up to three item bodies run at once on pool threads.
            int success = 0, failed = 0, alreadyMigrated = 0;

            // A copy of the list is enumerated, so the lazy Select below works on a fixed snapshot
            // even if the caller changes the original list.
            var mailList = mails.ToList();

            // Select is lazy. Task.WhenAll enumerates it and so starts one lambda per mail at
            // once. Each lambda then waits on the shared three-slot semaphore, so at most three
            // item bodies run past this point at a time, counting every upload call in progress.
            var tasks = mailList.Select(async (item) =>
            {
                // If cancellation happens while waiting, WaitAsync throws before the try. No
                // Release then runs for a slot that was never taken.
                await _semaphore.WaitAsync(cancellationToken);
                var mapi = item.Message;
                var entryId = item.EntryId;

                try
                {
                    // The body runs on a thread-pool thread, which keeps the MIME conversion and
                    // the blocking Save off the calling context.
                    await Task.Run(async () =>
                    {
                        // With incremental mode on, an entry the tracker already lists as migrated
                        // is counted as already migrated and marked with K. No upload and no
                        // progress step happen for it.
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            Interlocked.Increment(ref alreadyMigrated);
                            tracker.MarkAsProcessed(entryId, "K");

                            return;
                        }
                        // Everything from conversion to the progress update forms one retry unit.
                        // A transient failure repeats the whole unit, including a fresh MIME
                        // conversion of the same MapiMessage.
                        await RetryWithBackoffAsync(service, ewsHelper, async () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Conversion happens before the lock is taken, so conversions of
                            // different items still overlap while their Saves queue up.
                            EmailMessage email = await ConvertMapiMessageToEws(mapi, service);
                            // Only one Save runs at a time on the shared service. The wait also
                            // observes the token, so a queued item can be cancelled here.
                            await _serviceSendLock.WaitAsync(cancellationToken);
                            try
                            {
                                try
                                {
                                    email.Save(archiveFolderId);
                                }
                                catch (ServiceResponseException sEx)
                                {
                                    var msg = sEx.Message ?? string.Empty;
                                    var errCode = sEx.ErrorCode.ToString();
                                    // These message or error-code patterns mean the server could
                                    // not take the MIME payload. Instead of retrying the same
                                    // bytes, a field-by-field message is built and saved while the
                                    // lock is still held. Any other ServiceResponseException is
                                    // rethrown so the retry loop can classify it.
                                    if (msg.IndexOf("Invalid MIME", StringComparison.OrdinalIgnoreCase) >= 0
                                        || errCode.IndexOf("InvalidMimeContent", StringComparison.OrdinalIgnoreCase) >= 0
                                        || msg.IndexOf("same key has already been added", StringComparison.OrdinalIgnoreCase) >= 0
                                        || msg.IndexOf("The response received from the service didn't contain valid XML.", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        var fallback = await BuildBasicEmailAsync(mapi, service);
                                        // If the fallback Save throws as well, that exception
                                        // leaves this catch, and the retry wrapper classifies it
                                        // like any other failure.
                                        fallback.Save(archiveFolderId);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                            finally
                            {
                                // Released in finally, so a Save that throws never leaves the
                                // other items blocked on the lock.
                                _serviceSendLock.Release();
                            }

                            // Success is recorded only after one Save returned, whether it was the
                            // MIME Save or the fallback Save.
                            tracker.MarkAsProcessed(entryId, "S");
                            Interlocked.Increment(ref success);
                            // View-model properties change only through the UI dispatcher. The
                            // label shows folder/subject for the item just saved.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderName + "/" + mapi.Subject;
                                viewModel.ProgressValue++;
                            });
                        }, cancellationToken);
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown, so Task.WhenAll ends in cancellation instead of
                    // counting the item as failed.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, including one that used up its retries, is recorded as F
                    // together with the target folder's unique id, then counted and logged. The
                    // other items carry on.
                    tracker.MarkAsProcessed(entryId, "F", archiveFolderId.UniqueId);
                    Interlocked.Increment(ref failed);
                    LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now} [ERROR] Migrating item '{mapi.Subject}': {ex.Message}");
                }
                finally
                {
                    // The slot is returned on every path out of the try, including cancellation
                    // after the slot was taken.
                    _semaphore.Release();
                }
            });

            // The tuple is read only after every lambda has finished, so the counts are final.
            await Task.WhenAll(tasks);
            return (success, failed, alreadyMigrated);
        }

        /// <summary>
        /// Re-uploads mails that were recorded as failed. It uses the same semaphore, Save lock,
        /// retry and MIME fallback as UploadMailAsync, but with no incremental skip, so
        /// AlreadyMigrated is returned as zero. Progress goes to the HistoryInfo retry counter
        /// instead of the export view model, and errors go to the helper's history log.
        /// </summary>
        public static async Task<(int Success, int Failed, int AlreadyMigrated)> UploadFailedMailAsync(
        List<(MapiMessage Message, string EntryId)> mails,
        FolderId archiveFolderId,
        ExchangeService service,
        string folderName,
        EWSOfficeHelper ewsHelper,
        HistoryInfo history,
        IncrementalHelper tracker,
        CancellationToken cancellationToken)
        {
            // Counters are shared across the concurrent item lambdas and updated with Interlocked.
            int success = 0, failed = 0, alreadyMigrated = 0;

            // As in UploadMailAsync, Task.WhenAll starts every lambda at once, and the semaphore
            // limits how many run their body.
            var tasks = mails.ToList().Select(async (item) =>
            {
                await _semaphore.WaitAsync(cancellationToken);
                var mapi = item.Message;
                var entryId = item.EntryId;

                try
                {
                    await Task.Run(async () =>
                    {
                        // Conversion, Save and bookkeeping form one retry unit, so a transient
                        // failure reconverts and resaves the whole item.
                        await RetryWithBackoffAsync(service, ewsHelper, async () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // Conversion runs outside the Save lock, so several items can be
                            // converted while another one is being saved.
                            var email = await ConvertMapiMessageToEws(mapi, service);
                            await _serviceSendLock.WaitAsync(cancellationToken);
                            try
                            {
                                try
                                {
                                    email.Save(archiveFolderId);
                                }
                                catch (ServiceResponseException sEx)
                                {
                                    var msg = sEx.Message ?? string.Empty;
                                    var errCode = sEx.ErrorCode.ToString();
                                    if (msg.IndexOf("Invalid MIME", StringComparison.OrdinalIgnoreCase) >= 0
                                        || errCode.IndexOf("InvalidMimeContent", StringComparison.OrdinalIgnoreCase) >= 0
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
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }

                            tracker.MarkAsProcessed(entryId, "S");
                            // The history counter is bumped on the UI thread at Background
                            // priority, after the tracker has recorded S for the item.
                            await Dispatcher.UIThread.InvokeAsync(() => { history.RetryFailedCount++; }, DispatcherPriority.Background);
                            Interlocked.Increment(ref success);

                            // Clears the entry from the tracker's failed messages once it has been
                            // saved.
                            tracker.ClearFailedMessagesAfterSuccess(entryId);
                        }, cancellationToken);
                    });
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure on this pass is recorded as F again with the folder id and written
                    // to the history log through the helper.
                    tracker.MarkAsProcessed(entryId, "F", archiveFolderId.UniqueId);
                    Interlocked.Increment(ref failed);
                    ewsHelper.Log($"{DateTime.Now} [ERROR] Migrating item '{mapi.Subject}': {ex.Message}", history);
                }
                finally
                {
                    _semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            return (success, failed, alreadyMigrated);
        }


        /// <summary>
        /// Contacts are saved to the well-known Contacts folder of the mailbox the service targets.
        /// No target folder or tracker is involved, so nothing here is recorded for incremental
        /// runs.
        /// </summary>
        public static async Task<(int Success, int Failed)> UploadContactAsync(
            List<MapiMessage> contacts,
            ExchangeService service,
            ExportProgressViewModel viewModel,
            string folderName,
            EWSOfficeHelper ewsHelper,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            var contactsList = contacts.ToList();

            // One lambda per contact is started when WhenAll enumerates the sequence, each gated
            // by the shared three-slot semaphore.
            var tasks = contactsList.Select(async (mapi) =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    // Unlike the mail paths, there is no Task.Run. The retry unit runs directly on
                    // whatever context WaitAsync resumed on.
                    await RetryWithBackoffAsync(service, ewsHelper, async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        // Only items whose MessageClass is exactly IPM.Contact (case-sensitive)
                        // are converted. Any other item completes the retry unit without error,
                        // counts as neither success nor failure, and does not advance progress.
                        if (mapi.MessageClass == "IPM.Contact")
                        {
                            // ToMapiMessageItem returns the typed item, which is cast here to
                            // MapiContact. A different runtime type throws InvalidCastException,
                            // which is non-transient and lands in the failure count.
                            var contactItem = await ConvertMapiContactToEws(
                                (MapiContact)mapi.ToMapiMessageItem(), service);
                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                // The Save is serialized with every other item type through the
                                // same static lock.
                                contactItem.Save(WellKnownFolderName.Contacts);
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }

                            Interlocked.Increment(ref success);

                            // This dispatcher call also takes the token, so a cancelled run may
                            // skip the progress update.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderName + "/" + mapi.Subject;
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background, token);
                        }
                    }, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures are counted and logged with the stack trace. The log write is
                    // guarded, so a log that cannot be written does not fault WhenAll for the
                    // whole batch.
                    Interlocked.Increment(ref failed);
                    try
                    {
                        LoggingHelper.Log(viewModel.LogFilePath,
                            $"{DateTime.Now} [ERROR] Migrating contact '{mapi.Subject}': {ex.Message}\n{ex.StackTrace}");
                    }
                    catch
                    {
                        // Ignore logging exceptions
                    }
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
        /// Uploads IPM.Appointment items to the Calendar folder, using the same gate, lock and
        /// retry pattern as the contact upload. Successes are recorded as S in the tracker, while
        /// failures are counted and logged but not recorded in the tracker.
        /// </summary>
        public static async Task<(int Success, int Failed)> UploadCalendarEventAsync(
            List<(MapiMessage Message, string EntryId)> calendarList,
            ExchangeService service,
            ExportProgressViewModel viewModel,
            string folderName,
            EWSOfficeHelper ewsHelper,
            IncrementalHelper tracker,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            var tasks = calendarList.Select(async (item) =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    await RetryWithBackoffAsync(service, ewsHelper, async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        // Exact, case-sensitive class match. Other items pass through uncounted
                        // and do not advance progress.
                        if (item.Message.MessageClass == "IPM.Appointment")
                        {
                            var appointment = await ConvertMapiCalendarToEws(
                                (MapiCalendar)item.Message.ToMapiMessageItem(), service);

                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                // SendToNone saves the appointment without notifying the attendees
                                // the converter added.
                                appointment.Save(
                                    WellKnownFolderName.Calendar,
                                    SendInvitationsMode.SendToNone);
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }

                            Interlocked.Increment(ref success);
                            // Written only after a successful Save and after the success counter
                            // has been incremented.
                            tracker.MarkAsProcessed(item.EntryId, "S");

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderName + "/" + item.Message.Subject;
                                viewModel.ProgressValue++;
                            });
                        }
                    }, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // As with contacts, logging is guarded, so a logging failure cannot fault the
                    // batch.
                    Interlocked.Increment(ref failed);
                    try
                    {
                        LoggingHelper.Log(viewModel.LogFilePath,
                            $"{DateTime.Now} [ERROR] Migrating calendar '{item.Message.Subject}': {ex.Message}\n{ex.StackTrace}");
                    }
                    catch
                    {
                        // Ignore logging exceptions
                    }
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
        /// Uploads IPM.Task items to the Tasks folder with the same gate, lock, retry and
        /// bookkeeping as the calendar upload. The list parameter is named tasks, so the item
        /// lambdas are collected in uploadTasks.
        /// </summary>
        public static async Task<(int Success, int Failed)> UploadTaskAsync(
            List<(MapiMessage Message, string EntryId)> tasks,
            ExchangeService service,
            ExportProgressViewModel viewModel,
            string folderName,
            EWSOfficeHelper ewsHelper,
            IncrementalHelper tracker,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            var taskList = tasks.ToList();

            var uploadTasks = taskList.Select(async (item) =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    await RetryWithBackoffAsync(service, ewsHelper, async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        // Exact, case-sensitive class match. Items of any other class are skipped
                        // without counting.
                        if (item.Message.MessageClass == "IPM.Task")
                        {
                            var ewsTask = await ConvertMapiTaskToEws(
                                (MapiTask)item.Message.ToMapiMessageItem(), service);

                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                // Saved to the well-known Tasks folder, serialized with all other
                                // Saves.
                                ewsTask.Save(WellKnownFolderName.Tasks);
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }

                            // Counter and tracker are updated only after Save returned. A failure
                            // before this point leaves the entry unmarked.
                            Interlocked.Increment(ref success);
                            tracker.MarkAsProcessed(item.EntryId, "S");

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderName + "/" + item.Message.Subject;
                                viewModel.ProgressValue++;
                            });
                        }
                    }, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    try
                    {
                        LoggingHelper.Log(viewModel.LogFilePath,
                            $"{DateTime.Now} [ERROR] Migrating task '{item.Message.Subject}': {ex.Message}\n{ex.StackTrace}");
                    }
                    catch
                    {
                        // Ignore logging exceptions
                    }
                }
                finally
                {
                    _semaphore.Release();
                }
            });

            await Task.WhenAll(uploadTasks);
            return (success, failed);
        }



        /// <summary>
        /// Uploads IPM.StickyNote items to the Notes folder with the same gate, lock, retry and
        /// bookkeeping as the task upload.
        /// </summary>
        public static async Task<(int Success, int Failed)> UploadNoteAsync(
            List<(MapiMessage Message, string EntryId)> notes,
            ExchangeService service,
            ExportProgressViewModel viewModel,
            string folderName,
            EWSOfficeHelper ewsHelper,
            IncrementalHelper tracker,
            CancellationToken token)
        {
            int success = 0, failed = 0;

            var noteList = notes.ToList();

            var tasks = noteList.Select(async (item) =>
            {
                await _semaphore.WaitAsync(token);
                try
                {
                    await RetryWithBackoffAsync(service, ewsHelper, async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        // Exact, case-sensitive class match. Other items pass through uncounted.
                        if (item.Message.MessageClass == "IPM.StickyNote")
                        {
                            var ewsNote = await ConvertMapiNoteToEws(
                                (MapiNote)item.Message.ToMapiMessageItem(), service);

                            await _serviceSendLock.WaitAsync(token);
                            try
                            {
                                // Saved to the well-known Notes folder. The item carries the
                                // IPM.StickyNote class set by the converter.
                                ewsNote.Save(WellKnownFolderName.Notes);
                            }
                            finally
                            {
                                _serviceSendLock.Release();
                            }

                            Interlocked.Increment(ref success);
                            tracker.MarkAsProcessed(item.EntryId, "S");

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderName + "/" + item.Message.Subject;
                                viewModel.ProgressValue++;
                            });
                        }
                    }, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    try
                    {
                        LoggingHelper.Log(viewModel.LogFilePath,
                            $"{DateTime.Now} [ERROR] Migrating note '{item.Message.Subject}': {ex.Message}\n{ex.StackTrace}");
                    }
                    catch
                    {
                        // Ignore logging exceptions
                    }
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
        /// Builds and saves one appointment into the Calendar folder. It returns true on success
        /// and false on any failure other than cancellation, which is rethrown. The mapping repeats
        /// ConvertMapiCalendarToEws step for step, except that an absolute monthly pattern of an
        /// unexpected type throws InvalidCastException from a cast instead of
        /// NotSupportedException.
        /// </summary>
        public static async Task<bool> MigrateCalendarItemToPrimaryAsync(
            // ReSharper disable always InconsistentNaming
            MapiCalendar mapiCalendar,
            ExchangeService _service,
            // ReSharper restore always InconsistentNaming
            ExportProgressViewModel viewModel,
            string folderName,
            string entryId,
            IncrementalHelper tracker,
            EWSOfficeHelper ewsHelper,
            CancellationToken token)
        {
            // Building the appointment is inside this try, so a conversion error is reported as
            // false rather than thrown.
            try
            {
                token.ThrowIfCancellationRequested();
                // The label is updated before any conversion, at Background priority, so it shows
                // the item even if the save later fails.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.CurrentFolderName = folderName + "/" + mapiCalendar.Subject;
                }, DispatcherPriority.Background);

                // Same zone resolution as the converter: null becomes UTC, and an unknown key
                // becomes a zero-offset system zone.
                TimeZoneInfo startTimeZone = ConvertMapiTimeZone(mapiCalendar.StartDateTimeZone);
                TimeZoneInfo endTimeZone = ConvertMapiTimeZone(mapiCalendar.EndDateTimeZone);

                // Uses the same all-day rule as the converter: both ends at midnight and a span of
                // at least 24 hours.
                var appointment = new Appointment(_service)
                {
                    Subject = mapiCalendar.Subject ?? "No Subject",
                    Start = mapiCalendar.StartDate,
                    End = mapiCalendar.EndDate,
                    Location = mapiCalendar.Location ?? string.Empty,
                    IsAllDayEvent = mapiCalendar.StartDate.TimeOfDay == TimeSpan.Zero &&
                                    mapiCalendar.EndDate.TimeOfDay == TimeSpan.Zero &&
                                    (mapiCalendar.EndDate - mapiCalendar.StartDate).TotalHours >= 24,
                    StartTimeZone = startTimeZone,
                    EndTimeZone = endTimeZone
                };

                appointment.LegacyFreeBusyStatus = mapiCalendar.BusyStatus switch
                {
                    MapiCalendarBusyStatus.Busy => LegacyFreeBusyStatus.Busy,
                    MapiCalendarBusyStatus.Free => LegacyFreeBusyStatus.Free,
                    MapiCalendarBusyStatus.Tentative => LegacyFreeBusyStatus.Tentative,
                    MapiCalendarBusyStatus.OutOfOffice => LegacyFreeBusyStatus.OOF,
                    _ => LegacyFreeBusyStatus.NoData
                };

                // PR_IMPORTANCE is cast directly to Importance, and a missing or null value gives
                // 1.
                appointment.Importance =
                    (Importance)(mapiCalendar.Properties.ContainsKey(MapiPropertyTag.PR_IMPORTANCE) &&
                    mapiCalendar.Properties[MapiPropertyTag.PR_IMPORTANCE] != null
                        ? mapiCalendar.Properties[MapiPropertyTag.PR_IMPORTANCE].GetInt32()
                        : 1);
                // 1=Normal default in MAPI

                if (!string.IsNullOrEmpty(mapiCalendar.Body))
                {
                    appointment.Body = new MessageBody(BodyType.Text, mapiCalendar.Body);
                }

                // Set after the text body, so HTML wins when both are present.
                if (!string.IsNullOrEmpty(mapiCalendar.BodyHtml))
                {
                    appointment.Body = new MessageBody(BodyType.HTML, mapiCalendar.BodyHtml);
                }

                if (mapiCalendar.Categories != null && mapiCalendar.Categories.Length > 0)
                {
                    appointment.Categories.AddRange(mapiCalendar.Categories);
                }

                if (mapiCalendar.ReminderSet && mapiCalendar.ReminderDelta > 0)
                {
                    // Reminder positive delta = minutes before
                    appointment.IsReminderSet = true;
                    appointment.ReminderMinutesBeforeStart = mapiCalendar.ReminderDelta;
                }

                ExtendedPropertyDefinition originalOrganizerProp =
                    new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings,
                        "OriginalOrganizer",
                        MapiPropertyType.String);
                // The organizer property definition is created unconditionally but written only
                // when the source organizer has a non-blank address.
                if (!string.IsNullOrWhiteSpace(mapiCalendar.Organizer?.EmailAddress))
                    appointment.SetExtendedProperty(originalOrganizerProp, mapiCalendar.Organizer.EmailAddress);

                // --- Recurrence ---
                if (mapiCalendar.Recurrence?.RecurrencePattern != null)
                {
                    // Frequency selects the recurrence class, exactly as in
                    // ConvertMapiCalendarToEws.
                    var pattern = mapiCalendar.Recurrence.RecurrencePattern;
                    switch (pattern.Frequency)
                    {
                        case MapiCalendarRecurrenceFrequency.Daily:
                            {
                                var dailyPattern = (MapiCalendarDailyRecurrencePattern)pattern;
                                appointment.Recurrence = new Recurrence.DailyPattern(appointment.Start,
                                    (int)dailyPattern.Period);
                                // Daily recurrence does not support week start or specific days
                                break;
                            }
                        case MapiCalendarRecurrenceFrequency.Weekly:
                            {
                                var weeklyPattern = (MapiCalendarWeeklyRecurrencePattern)pattern;
                                appointment.Recurrence = new Recurrence.WeeklyPattern(
                                    appointment.Start.Date,
                                    (int)weeklyPattern.Period,
                                    ConvertToDayOfTheWeekArrayEws(weeklyPattern.DayOfWeek))
                                {
                                    FirstDayOfWeek = pattern.WeekStartDay
                                };
                                break;
                            }
                        case MapiCalendarRecurrenceFrequency.Monthly:
                            // MonthNth is the relative form (for example the last Friday).
                            // Anything else is treated as an absolute day of the month.
                            if (pattern.PatternType == MapiCalendarRecurrencePatternType.MonthNth)
                            {
                                var monthNthPattern = (MapiCalendarYearlyAndMonthlyRecurrencePattern)pattern;

                                // Relative monthly recurrence
                                appointment.Recurrence = new Recurrence.RelativeMonthlyPattern(
                                    appointment.Start,
                                    (int)monthNthPattern.Period,
                                    ConvertSingleMapiDayToEws(monthNthPattern.DayOfWeek),
                                    monthNthPattern.Position switch
                                    {
                                        DayPosition.First => DayOfTheWeekIndex.First,
                                        DayPosition.Second => DayOfTheWeekIndex.Second,
                                        DayPosition.Third => DayOfTheWeekIndex.Third,
                                        DayPosition.Fourth => DayOfTheWeekIndex.Fourth,
                                        DayPosition.Last => DayOfTheWeekIndex.Last,
                                        _ => DayOfTheWeekIndex.First
                                    });
                            }
                            else
                            {
                                // Absolute monthly recurrence
                                if (pattern is MapiCalendarYearlyAndMonthlyRecurrencePattern yrMonthPattern)
                                {
                                    appointment.Recurrence = new Recurrence.MonthlyPattern(
                                        appointment.Start,
                                        (int)yrMonthPattern.Period,
                                        (int)yrMonthPattern.Day);
                                    // This break leaves the whole frequency switch and skips the
                                    // cast below. The end-rule switch after it still runs.
                                    break;
                                }
                                // Reached only when the pattern is not the combined type. A type
                                // other than the monthly pattern makes this cast throw.
                                var monthlyPattern = (MapiCalendarMonthlyRecurrencePattern)pattern;
                                appointment.Recurrence = new Recurrence.MonthlyPattern(
                                    appointment.Start,
                                    (int)monthlyPattern.Period,
                                    (int)monthlyPattern.Day);
                            }
                            break;

                        case MapiCalendarRecurrenceFrequency.Yearly:
                            {
                                var yearlyPattern = (MapiCalendarYearlyAndMonthlyRecurrencePattern)pattern;
                                appointment.Recurrence = new Recurrence.MonthlyPattern(
                                        appointment.Start,
                                        (int)yearlyPattern.Period,
                                        (int)yearlyPattern.Day);
                                break;
                            }
                        default:
                            throw new NotSupportedException($"Unsupported MAPI recurrence pattern type: {pattern.PatternType}");
                    }

                    // --- Set recurrence end/count item end if available ---
                    switch (pattern.EndType)
                    {
                        // Same end-rule mapping as the converter. Values not listed keep the
                        // recurrence's default end.
                        case MapiCalendarRecurrenceEndType.NeverEnd:
                            appointment.Recurrence.NeverEnds();
                            break;
                        case MapiCalendarRecurrenceEndType.EndAfterDate:
                            appointment.Recurrence.EndDate = pattern.EndDate;
                            break;
                        case MapiCalendarRecurrenceEndType.EndAfterNOccurrences:
                            appointment.Recurrence.NumberOfOccurrences = (int)pattern.OccurrenceCount;
                            break;
                    }
                }

                // --- Attendees (organizer is auto in EWS) ---
                if (mapiCalendar.Attendees != null && mapiCalendar.Attendees.AppointmentRecipients.Count > 0)
                {
                    // Attendee mapping is the same: blank addresses are skipped, TO becomes
                    // required, and CC and BCC become optional.
                    foreach (var recipient in mapiCalendar.Attendees.AppointmentRecipients)
                    {
                        if (string.IsNullOrEmpty(recipient.EmailAddress))
                            continue;
                        var attendee = new Attendee(recipient.DisplayName, recipient.EmailAddress);
                        switch (recipient.RecipientType)
                        {
                            case MapiRecipientType.MAPI_TO:
                                appointment.RequiredAttendees.Add(attendee);
                                break;
                            case MapiRecipientType.MAPI_CC:
                            case MapiRecipientType.MAPI_BCC:
                                appointment.OptionalAttendees.Add(attendee);
                                break;
                        }
                    }
                }

                // --- Attachments ---
                if (mapiCalendar.Attachments != null && mapiCalendar.Attachments.Count > 0)
                {
                    // Calendar attachment names fall back from long file name to file name to
                    // attachment.bin.
                    foreach (MapiAttachment attachment in mapiCalendar.Attachments)
                    {
                        // Long name or file name
                        var fileName = attachment.LongFileName ?? attachment.FileName ?? "attachment.bin";
                        // Binary content — simply the byte array property
                        var content = attachment.BinaryData;
                        if (content == null || content.Length == 0)
                            continue;
                        appointment.Attachments.AddFileAttachment(fileName, content);
                    }
                }

                // The appointment is built once, and the same object is saved on every attempt the
                // retry loop makes.
                await RetryWithBackoffAsync(_service, ewsHelper, async () =>
                {
                    try
                    {
                        // Waiting on the shared lock observes the token, so cancellation while
                        // queued surfaces as OperationCanceledException.
                        await _serviceSendLock.WaitAsync(token);
                        try
                        {
                            appointment.Save(
                                WellKnownFolderName.Calendar,
                                SendInvitationsMode.SendToNone);
                        }
                        finally
                        {
                            _serviceSendLock.Release();
                        }
                        // ps marks a successful save in the tracker.
                        tracker.MarkAsProcessed(entryId, "ps");
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // bubble up so RetryWithBackoffAsync honors cancellation
                    }
                    catch (Exception ex)
                    {
                        // This catch runs on every failed attempt, before the exception reaches
                        // the retry classifier. A transient failure that later succeeds therefore
                        // leaves pf and then ps recorded, with an error line in the log for each
                        // failed try.
                        tracker.MarkAsProcessed(entryId, "pf");
                        // The log file is opened in append mode for each line and closed right
                        // after writing.
                        using (StreamWriter writer = new StreamWriter(viewModel.LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now} [ERROR] Migrating item : {ex.Message}");
                        }
                        // Rethrown so RetryWithBackoffAsync can decide between another attempt and
                        // giving up.
                        throw;
                    }
                }, token);

                // Reached only after a Save completed without throwing.
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures that outlasted the retries, and any exception thrown while building the
                // appointment, are logged here and reported as false.
                using (StreamWriter writer = new StreamWriter(viewModel.LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now} Failed to migrate calendar item: {ex.Message}");
                }
                return false;
            }
        }


        /// <summary>
        /// Resolves a MAPI time zone by its key name against the system time-zone list. A null zone
        /// gives UTC. A blank or unknown key falls through to the first system zone whose base
        /// offset is zero, or to UTC if none is found.
        /// </summary>
        public static TimeZoneInfo ConvertMapiTimeZone(MapiCalendarTimeZone mapiTz)
        {
            // A missing zone is treated as UTC, so the appointment times are interpreted in UTC.
            if (mapiTz == null) return TimeZoneInfo.Utc;

            try
            {
                if (!string.IsNullOrWhiteSpace(mapiTz.KeyName))
                {
                    // The key must be an id the host system recognises. An unknown id raises
                    // TimeZoneNotFoundException, which is caught below.
                    return TimeZoneInfo.FindSystemTimeZoneById(mapiTz.KeyName);
                }
            }
            catch (TimeZoneNotFoundException)
            {
                // fallback
            }

            // The fallback searches for a zone with a zero base offset from UTC.
            TimeSpan offset = TimeSpan.Zero;
            return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tz => tz.BaseUtcOffset == offset)
                   ?? TimeZoneInfo.Utc;
        }

        /// <summary>
        /// Turns a combined day-flags value into an array in Sunday-to-Saturday order.
        /// Monday|Friday gives [Monday, Friday], and a value with no day flags gives an empty
        /// array.
        /// </summary>
        public static DayOfTheWeek[] ConvertToDayOfTheWeekArrayEws(MapiCalendarDayOfWeek mapiDays)
        {
            var days = new List<DayOfTheWeek>();

            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Sunday)) days.Add(DayOfTheWeek.Sunday);
            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Monday)) days.Add(DayOfTheWeek.Monday);
            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Tuesday)) days.Add(DayOfTheWeek.Tuesday);
            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Wednesday)) days.Add(DayOfTheWeek.Wednesday);
            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Thursday)) days.Add(DayOfTheWeek.Thursday);
            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Friday)) days.Add(DayOfTheWeek.Friday);
            if (mapiDays.HasFlag(MapiCalendarDayOfWeek.Saturday)) days.Add(DayOfTheWeek.Saturday);

            return days.ToArray();
        }

        /// <summary>
        /// Maps exactly one day flag. A value with several flags, or with none, matches no arm and
        /// becomes Sunday.
        /// </summary>
        private static DayOfTheWeek ConvertSingleMapiDayToEws(MapiCalendarDayOfWeek mapiDay)
        {
            return mapiDay switch
            {
                MapiCalendarDayOfWeek.Sunday => DayOfTheWeek.Sunday,
                MapiCalendarDayOfWeek.Monday => DayOfTheWeek.Monday,
                MapiCalendarDayOfWeek.Tuesday => DayOfTheWeek.Tuesday,
                MapiCalendarDayOfWeek.Wednesday => DayOfTheWeek.Wednesday,
                MapiCalendarDayOfWeek.Thursday => DayOfTheWeek.Thursday,
                MapiCalendarDayOfWeek.Friday => DayOfTheWeek.Friday,
                MapiCalendarDayOfWeek.Saturday => DayOfTheWeek.Saturday,
                _ => DayOfTheWeek.Sunday
            };
        }

        // ----------------------------------------------------------------------
        // Transient-error retry
        // ----------------------------------------------------------------------

        /// <summary>
        /// Runs the supplied async action, classifying any exception it throws
        /// and either retrying with exponential backoff + jitter (transient) or
        /// rethrowing (non-transient). Cancellation is honoured at every checkpoint.
        /// </summary>
        private static async Task RetryWithBackoffAsync(
            ExchangeService service,
            EWSOfficeHelper ewsHelper,
            Func<Task> action,
            CancellationToken token,
            int maxRetries = 6,
            int baseDelayMs = 2000)
        {
            // attempt counts retries across every failure kind together. With the default
            // maxRetries of 6, the action runs at most seven times before the last error is
            // rethrown.
            var attempt = 0;
            while (true)
            {
                // Checked on every pass. A backoff wait that was cancelled also ends up here,
                // because Task.WhenAny below does not throw when its delay is cancelled.
                token.ThrowIfCancellationRequested();

                // Pause before doing any work while the service is unreachable.
                await ConnectivityHelper.WaitIfOfflineAsync(token);

                try
                {
                    // A normal return ends the loop. Any exception goes to the first catch clause
                    // whose type and filter match.
                    await action();
                    return;
                }
                catch (ServiceResponseException ex) when (IsTransient(ex) || IsFallbackTransient(ex.Message))
                {
                    // Typed-code and message-fragment transient errors take this path. A
                    // ServiceResponseException matching neither filter skips this clause and is
                    // rethrown by the final catch.
                    if (++attempt > maxRetries)
                        throw;
                    // Race the backoff delay against the "back online" signal so we resume
                    // as soon as the connection returns.
                    await Task.WhenAny(
                        Task.Delay(ComputeDelay(ex, attempt, baseDelayMs), token),
                        ConnectivityHelper.WaitForNextOnlineAsync(token));
                    // The wait ends when either the delay or the online signal finishes first. The
                    // loop then re-enters, checking cancellation and connectivity again before the
                    // next attempt.
                    continue;
                }
                catch (ServiceRequestException srEx) when (srEx.InnerException is WebException webEx)
                {
                    // Web-level failures are delegated to HandleWebException. It advances attempt
                    // through the ref parameter, does its own waiting, and returns true to retry
                    // or false to rethrow.
                    if (HandleWebException(webEx, service, ewsHelper, ref attempt,
                                           maxRetries, baseDelayMs, token))
                        continue;
                    throw;
                }
                catch (ServiceRequestException srEx) when (srEx.InnerException is AuthenticationException
                                                          || srEx.InnerException is IOException)
                {
                    // Authentication and I/O failures wrapped in a request exception lead to a
                    // credential refresh. Any refresh error is swallowed, and the attempt is
                    // retried after the normal backoff.
                    if (++attempt > maxRetries) throw;
                    try { await ewsHelper.RefreshOAuthCredentialsAsync(service, true); }
                    catch { }
                    // Passing null skips the server hint and the backoff-message test, so this is
                    // the plain exponential delay: attempt 1 waits 2 to 3 seconds, attempt 3 waits
                    // 8 to 9 seconds.
                    await Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token);
                    continue;
                }
                catch (TimeoutException)
                {
                    // Timeouts share the same retry budget and use the same exponential delay as
                    // the authentication path.
                    if (++attempt > maxRetries) throw;
                    await Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token);
                    continue;
                }
                catch (Exception)
                {
                    // Anything else is treated as non-transient: bubble up so the caller can log.
                    throw;
                }
            }
        }

        /// <summary>
        /// Picks the backoff delay for this attempt. A server-driven BackOffMilliseconds
        /// wins when present. Otherwise exponential w/ jitter.
        /// </summary>
        private static int ComputeDelay(ServiceResponseException? ex, int attempt, int baseDelayMs)
        {
            // Looks for a BackOffMilliseconds property on the exception's runtime type by
            // reflection. If it holds a positive int, that value plus 0 to 499 ms of jitter is
            // used, capped at 60 seconds, so 5000 becomes 5000 to 5499. Reflection errors fall
            // through to the computed delay.
            try
            {
                if (ex != null)
                {
                    // Use a BackOffMilliseconds hint when the exception type exposes one.
                    var prop = ex.GetType()
                                  .GetProperty("BackOffMilliseconds");
                    if (prop != null)
                    {
                        var val = prop.GetValue(ex);
                        if (val is int backOff && backOff > 0)
                        {
                            return Math.Min(backOff + _jitter.Next(0, 500), 60_000);
                        }
                    }
                }
            }
            catch
            {
                // Fall through to the computed delay.
            }

            // Reached with a null exception, with no usable hint, or after a reflection error.
            int delayMs;

            // If the server message explicitly signals backoff, prefer a linear
            // ceiling based on attempt.
            if (ex != null && ex.Message != null
                && ex.Message.IndexOf("backoff", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Grows linearly when the message mentions backoff: base 2000 and attempt 2 give
                // 6000 ms before jitter, and even attempt 6 gives only 14000.
                delayMs = baseDelayMs * (attempt + 1);
            }
            else
            {
                // Otherwise the delay doubles from the base: attempts 1 to 6 give 2000, 4000,
                // 8000, 16000, 32000 and 64000 ms before jitter.
                delayMs = baseDelayMs * (int)Math.Pow(2, attempt - 1);
            }

            // Up to 999 ms of jitter spreads out retries from items that failed together. The
            // 60-second cap then trims attempt 6's 64000-plus down to 60000.
            delayMs += _jitter.Next(0, 1_000);
            return Math.Min(delayMs, 60_000); // cap at 60s
        }

        /// <summary>
        /// Handles a raw WebException (captured via ServiceRequestException.InnerException).
        /// Applies 401-refresh or transient-HTTP-code backoff before the next attempt.
        /// </summary>
        private static bool HandleWebException(
            WebException webEx,
            ExchangeService service,
            EWSOfficeHelper helper,
            ref int attempt,
            int maxRetries,
            int baseDelayMs,
            CancellationToken token)
        {
            // Only an HTTP response carries a status code. Without one, or for a status not
            // handled below, the decision falls to WebExceptionStatus.
            if (webEx.Response is HttpWebResponse httpResponse)
            {
                // Token likely revoked mid-flight — refresh and retry the same request.
                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 uses one unit of the shared retry budget, refreshes credentials
                    // synchronously and retries at once with no delay. A refresh failure is
                    // swallowed, and the next attempt shows whether the refresh worked.
                    attempt++;
                    if (attempt > maxRetries) return false;
                    try
                    {
                        helper.RefreshOAuthCredentialsAsync(service, true).GetAwaiter().GetResult();
                    }
                    catch { }
                    return true;
                }

                // 429 and the listed 5xx codes are retried. Other HTTP statuses drop through to
                // the WebExceptionStatus check below.
                if (IsTransient(httpResponse.StatusCode))
                {
                    attempt++;
                    if (attempt > maxRetries) return false;

                    // Honour a server-sent Retry-After if present.
                    var retryAfter = ExtractRetryAfter(httpResponse);
                    // Waits synchronously, blocking the current thread. A Retry-After value wins
                    // over the computed delay. A cancelled token makes the wait throw, and the
                    // retry loop exits as cancellation.
                    Task.Delay(retryAfter ?? ComputeDelay(null, attempt, baseDelayMs), token)
                        .GetAwaiter().GetResult();
                    return true;
                }
            }

            // Network-level failures with no useful HTTP status use the computed exponential
            // delay.
            if (IsTransient(webEx.Status))
            {
                attempt++;
                if (attempt > maxRetries) return false;
                Task.Delay(ComputeDelay(null, attempt, baseDelayMs), token)
                    .GetAwaiter().GetResult();
                return true;
            }

            // Nothing transient was recognised, so the caller rethrows the original
            // ServiceRequestException.
            return false;
        }

        /// <summary>
        /// Parses a Retry-After header (delta-seconds or HTTP-date) to ms delay.
        /// Returns null when the header is missing or malformed.
        /// </summary>
        private static int? ExtractRetryAfter(HttpWebResponse response)
        {
            try
            {
                // A missing header gives null here, and the caller falls back to ComputeDelay.
                var raw = response.Headers["Retry-After"];
                if (string.IsNullOrWhiteSpace(raw)) return null;

                // Delta-seconds form: "30" gives 30000 ms. This value is returned as is, while
                // only the HTTP-date form below is clamped to 60 seconds.
                if (int.TryParse(raw, out var seconds)) return seconds * 1000;

                // HTTP-date form: a time 20 seconds ahead gives about 20000 ms. A time in the past
                // gives no value, and the caller computes its own delay.
                if (DateTimeOffset.TryParse(raw, out var when))
                {
                    var delta = when - DateTimeOffset.UtcNow;
                    if (delta.TotalMilliseconds > 0)
                        return (int)Math.Min(delta.TotalMilliseconds, 60_000);
                }
            }
            catch { }
            // Unparseable values and any parsing error end here, and the caller computes its own
            // delay.
            return null;
        }

        // --------------------------------------------------------------------------
        // Single-message upload
        // --------------------------------------------------------------------------

        public static async Task UploadMessageAsync(
            MapiMessage mapi,
            FolderId targetFolderId,
            ExchangeService service,
            ExportProgressViewModel viewModel,
            EWSOfficeHelper ewsHelper,
            CancellationToken token)
        {
            // Uploads one message to a given folder, outside the concurrency gate but under the
            // same Save lock and retry. Every exception, cancellation included, ends in a console
            // line and the method returns normally, so the caller gets no failure signal. Progress
            // advances only on success.
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.CurrentFolderName = "Exporting in " + viewModel.ArchiveName + "/" + mapi.Subject;
                });

                // Converted once before the retry unit, so every attempt saves the same
                // EmailMessage object.
                EmailMessage email = await ConvertMapiMessageToEws(mapi, service);

                await RetryWithBackoffAsync(service, ewsHelper, async () =>
                {
                    token.ThrowIfCancellationRequested();
                    // The lock wait is inside the retry unit, so each attempt queues for the
                    // service again.
                    await _serviceSendLock.WaitAsync(token);
                    try
                    {
                        email.Save(targetFolderId);
                    }
                    catch (ServiceResponseException sEx)
                    {
                        var msg = sEx.Message ?? string.Empty;
                        var errCode = sEx.ErrorCode.ToString();
                        // The fallback here covers the MIME and duplicate-key cases. An
                        // invalid-XML message goes to the retry classifier instead.
                        if (msg.IndexOf("Invalid MIME", StringComparison.OrdinalIgnoreCase) >= 0
                            || errCode.IndexOf("InvalidMimeContent", StringComparison.OrdinalIgnoreCase) >= 0
                            || msg.IndexOf("same key has already been added", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var fallback = await BuildBasicEmailAsync(mapi, service);
                            fallback.Save(targetFolderId);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        // This finally belongs to the same try as Save, so the lock is released
                        // after the fallback Save as well.
                        _serviceSendLock.Release();
                    }

                }, token);

                // Reached only after the retry unit completed without throwing.
                await Dispatcher.UIThread.InvokeAsync(() => { viewModel.ProgressValue++; });
            }
            catch (Exception ex)
            {
                // Failures, including cancellation, are written to the console only. They are not
                // logged to the export log or counted anywhere.
                Console.WriteLine($"[EWS ERROR] Failed to upload message: {ex.Message}");
            }
        }


        // --------------------------------------------------------------------------
        // RTF → plain text
        // --------------------------------------------------------------------------

        private static string RtfToPlainText(string rtf)
        {
            // Null or empty input returns an empty string without creating a control.
            if (string.IsNullOrEmpty(rtf))
                return string.Empty;

            // If parsing throws, the catch strips control words (a backslash, letters, optional
            // digits and one optional space) and all braces, so {\rtf1\ansi Hello} becomes Hello,
            // with surrounding whitespace trimmed.
            try
            {
                // A WinForms RichTextBox parses the RTF, and its Text property gives the plain
                // text. The control is disposed as soon as the text has been read.
                using (var rtb = new RichTextBox())
                {
                    rtb.Rtf = rtf;
                    return rtb.Text;
                }
            }
            catch
            {
                // Last-ditch regex strip when WinForms RichTextBox is unavailable.
                return Regex.Replace(rtf, @"\\[a-zA-Z]+[0-9]* ?|[{}]", string.Empty).Trim();
            }
        }
    }
}
