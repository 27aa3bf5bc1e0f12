// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Aspose.Email.Calendar.Recurrences;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Olm
{
    /// <summary>Turns the XML of one OLM item (emailMessage / contact / appointment / task / note) into a <see cref="MapiMessage"/>.</summary>
    internal static class OlmItemReader
    {
        internal delegate byte[]? AttachmentSource(string url, string messageEntryPath);

        private static readonly XmlReaderSettings Settings = new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, CheckCharacters = false };

        /// <summary>How many items (children of the root element) a multi-item file holds.</summary>
        internal static int CountItems(Stream xml)
        {
            using var reader = XmlReader.Create(xml, Settings);
            if (reader.MoveToContent() != XmlNodeType.Element || reader.IsEmptyElement) return 0;
            var count = 0;
            reader.Read();
            while (!reader.EOF && reader.Depth >= 1)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1)
                {
                    count++;
                    reader.Skip();
                }
                else
                {
                    reader.Read();
                }
            }
            return count;
        }

        internal static XDocument Parse(byte[] xml)
        {
            using var ms = new MemoryStream(xml);
            using var reader = XmlReader.Create(ms, Settings);
            return XDocument.Load(reader);
        }

        internal static MapiMessage Read(XDocument doc, string entryPath, int index, AttachmentSource attachments)
        {
            var root = doc.Root ?? throw new InvalidDataException("Empty item: " + entryPath);
            var items = root.Elements().ToList();
            var item = index >= 0 ? items[index]
                : root.Name.LocalName is "email" or "emailMessage" ? root
                : items.FirstOrDefault() ?? root;

            return item.Name.LocalName switch
            {
                "contact" => ReadContact(item),
                "appointment" => ReadAppointment(item),
                "task" => ReadTask(item),
                "note" => ReadNote(item),
                _ => ReadMail(item, entryPath, attachments),
            };
        }

        // ---------------- mail ----------------

        private static MapiMessage ReadMail(XElement e, string entryPath, AttachmentSource attachments)
        {
            var m = new MapiMessage { MessageClass = "IPM.Note", Subject = Text(e, "OPFMessageCopySubject") ?? string.Empty };
            m.Body = Text(e, "OPFMessageCopyBody");
            m.BodyHtml = Text(e, "OPFMessageCopyHTMLBody");
            if (string.IsNullOrEmpty(m.Body) && !string.IsNullOrEmpty(m.BodyHtml)) m.Body = HtmlToText(m.BodyHtml);
            if (string.IsNullOrEmpty(m.BodyHtml)) m.BodyHtml = null;

            var sender = Addresses(e, "OPFMessageCopySenderAddress").Concat(Addresses(e, "OPFMessageCopyFromAddresses")).FirstOrDefault();
            if (sender.Address != null)
            {
                m.SenderName = m.SentRepresentingName = sender.Name ?? sender.Address;
                m.SenderEmailAddress = m.SenderSmtpAddress = sender.Address;
                m.SentRepresentingEmailAddress = m.SentRepresentingSmtpAddress = sender.Address;
            }
            foreach (var (address, name) in Addresses(e, "OPFMessageCopyToAddresses")) m.Recipients.Add(address!, name, MapiRecipientType.MAPI_TO);
            foreach (var (address, name) in Addresses(e, "OPFMessageCopyCCAddresses")) m.Recipients.Add(address!, name, MapiRecipientType.MAPI_CC);
            foreach (var (address, name) in Addresses(e, "OPFMessageCopyBCCAddresses")) m.Recipients.Add(address!, name, MapiRecipientType.MAPI_BCC);

            var sent = Date(Text(e, "OPFMessageCopySentTime"));
            var received = Date(Text(e, "OPFMessageCopyReceivedTime"));
            m.ClientSubmitTime = sent ?? received ?? DateTime.MinValue;
            m.DeliveryTime = received ?? sent ?? DateTime.MinValue;

            if (Bool(Text(e, "OPFMessageGetIsRead"))) m.Flags |= MapiMessageFlags.MSGFLAG_READ;
            m.Categories = Categories(e, "OPFMessageCopyCategoryList");
            m.InternetMessageId = Text(e, "OPFMessageCopyMessageID");

            // OLM priority: 1 highest .. 5 lowest; MAPI importance: 0 low, 1 normal, 2 high.
            if (int.TryParse(Text(e, "OPFMessageGetPriority"), out var priority))
                m.Properties.Set(MapiPropertyTag.PR_IMPORTANCE, priority <= 2 ? 2 : priority >= 4 ? 0 : 1);
            else
                m.Properties.Set(MapiPropertyTag.PR_IMPORTANCE, 1);

            var source = Text(e, "OPFMessageCopySource");
            if (!string.IsNullOrEmpty(source))
            {
                var end = source.IndexOf("\r\n\r\n", StringComparison.Ordinal) is var i && i >= 0 ? i : source.IndexOf("\n\n", StringComparison.Ordinal);
                m.Properties.Set(MapiPropertyTag.PR_TRANSPORT_MESSAGE_HEADERS, end >= 0 ? source[..end] : source);
            }

            foreach (var a in Child(e, "OPFMessageCopyAttachmentList")?.Elements().Where(x => x.Name.LocalName == "messageAttachment") ?? [])
            {
                var url = Attr(a, "OPFAttachmentURL");
                var data = url == null ? null : attachments(url, entryPath);
                var fileName = Attr(a, "OPFAttachmentName") ?? (url == null ? "attachment" : url.Split('/', '\\')[^1]);
                m.Attachments.Add(fileName, data ?? [], Attr(a, "OPFAttachmentContentType"), Attr(a, "OPFAttachmentContentID"));
            }
            if (!string.IsNullOrEmpty(source)) FillFromSource(m, source);
            if (m.BodyHtml == null && m.Body != null && LooksLikeHtml(m.Body))
            {
                m.BodyHtml = m.Body;
                m.Body = HtmlToText(m.Body);
            }
            return m;
        }

        /// <summary>Some archives keep only the raw RFC 822 source of a mail: take from it what the XML lacks.</summary>
        private static void FillFromSource(MapiMessage m, string source)
        {
            MimeKit.MimeMessage mime;
            try
            {
                mime = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(source)));
            }
            catch (FormatException)
            {
                return;
            }
            if (m.Subject.Length == 0) m.Subject = mime.Subject ?? string.Empty;
            if (m.Body == null && m.BodyHtml == null)
            {
                m.Body = mime.TextBody ?? HtmlToText(mime.HtmlBody);
                m.BodyHtml = mime.HtmlBody;
            }
            if (m.SenderEmailAddress.Length == 0 && mime.From.Mailboxes.FirstOrDefault() is { } from)
            {
                m.SenderName = m.SentRepresentingName = string.IsNullOrEmpty(from.Name) ? from.Address : from.Name;
                m.SenderEmailAddress = m.SenderSmtpAddress = m.SentRepresentingEmailAddress = m.SentRepresentingSmtpAddress = from.Address;
            }
            if (m.Recipients.Count == 0)
            {
                foreach (var r in mime.To.Mailboxes) m.Recipients.Add(r.Address, r.Name, MapiRecipientType.MAPI_TO);
                foreach (var r in mime.Cc.Mailboxes) m.Recipients.Add(r.Address, r.Name, MapiRecipientType.MAPI_CC);
                foreach (var r in mime.Bcc.Mailboxes) m.Recipients.Add(r.Address, r.Name, MapiRecipientType.MAPI_BCC);
            }
            if (m.ClientSubmitTime == DateTime.MinValue && mime.Date != DateTimeOffset.MinValue)
                m.ClientSubmitTime = m.DeliveryTime = mime.Date.UtcDateTime;
            m.InternetMessageId ??= mime.MessageId;
            if (m.Attachments.Count == 0)
            {
                foreach (var part in mime.BodyParts.OfType<MimeKit.MimePart>().Where(p => p.IsAttachment || (p.ContentId != null && !(p is MimeKit.TextPart))))
                {
                    using var data = new MemoryStream();
                    part.Content?.DecodeTo(data);
                    m.Attachments.Add(part.FileName ?? "attachment", data.ToArray(), part.ContentType.MimeType, part.IsAttachment ? null : part.ContentId);
                }
            }
        }

        // ---------------- contact ----------------

        private static MapiMessage ReadContact(XElement e)
        {
            var c = new MapiContact();
            c.NameInfo.GivenName = Text(e, "OPFContactCopyFirstName") ?? "";
            c.NameInfo.MiddleName = Text(e, "OPFContactCopyMiddleName") ?? "";
            c.NameInfo.Surname = Text(e, "OPFContactCopyLastName") ?? "";
            c.NameInfo.DisplayName = Text(e, "OPFContactCopyDisplayName")
                ?? string.Join(" ", new[] { c.NameInfo.GivenName, c.NameInfo.MiddleName, c.NameInfo.Surname }.Where(s => s.Length > 0));

            c.ProfessionalInfo.CompanyName = Text(e, "OPFContactCopyBusinessCompany") ?? "";
            c.ProfessionalInfo.Title = Text(e, "OPFContactCopyBusinessTitle") ?? "";
            c.ProfessionalInfo.DepartmentName = Text(e, "OPFContactCopyBusinessDepartment") ?? "";
            c.ProfessionalInfo.OfficeLocation = Text(e, "OPFContactCopyBusinessOffice") ?? "";

            c.PersonalInfo.BusinessHomePage = Text(e, "OPFContactCopyBusinessHomePage") ?? "";
            c.PersonalInfo.PersonalHomePage = Text(e, "OPFContactCopyHomeWebPage") ?? "";
            c.PersonalInfo.Notes = Text(e, "OPFContactCopyNotesPlain") ?? HtmlToText(Text(e, "OPFContactCopyNotes")) ?? "";
            c.PersonalInfo.SpouseName = Text(e, "OPFContactCopySpousesName") ?? "";
            c.PersonalInfo.Children = Child(e, "OPFContactCopyChildren")?.Elements().Select(x => x.Value).Where(v => v.Length > 0).ToArray() ?? [];

            var emails = (Child(e, "OPFContactCopyEmailAddressList")?.Elements() ?? [])
                .Concat(Child(e, "OPFContactCopyDefaultEmailAddress")?.Elements() ?? [])
                .Select(x => Attr(x, "OPFContactEmailAddressAddress") ?? x.Value)
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var slots = new[] { c.ElectronicAddresses.Email1, c.ElectronicAddresses.Email2, c.ElectronicAddresses.Email3 };
            for (var i = 0; i < slots.Length && i < emails.Count; i++)
                slots[i].EmailAddress = emails[i];

            var t = c.Telephones;
            t.BusinessTelephoneNumber = Text(e, "OPFContactCopyBusinessPhone") ?? "";
            t.Business2TelephoneNumber = Text(e, "OPFContactCopyBusinessPhone2") ?? "";
            t.MobileTelephoneNumber = Text(e, "OPFContactCopyCellPhone") ?? "";
            t.HomeTelephoneNumber = Text(e, "OPFContactCopyHomePhone") ?? "";
            t.Home2TelephoneNumber = Text(e, "OPFContactCopyHomePhone2") ?? "";
            t.AssistantTelephoneNumber = Text(e, "OPFContactCopyAssistantPhone") ?? "";
            t.OtherTelephoneNumber = Text(e, "OPFContactCopyOtherPhone") ?? "";
            t.PrimaryTelephoneNumber = Text(e, "OPFContactMainPhone") ?? "";
            t.RadioTelephoneNumber = Text(e, "OPFContactCopyRadioPhone") ?? "";

            ReadAddress(e, "Home", c.PhysicalAddresses.HomeAddress);
            ReadAddress(e, "Business", c.PhysicalAddresses.WorkAddress);
            ReadAddress(e, "Other", c.PhysicalAddresses.OtherAddress);

            c.Subject = c.NameInfo.DisplayName;
            c.Body = c.PersonalInfo.Notes.Length > 0 ? c.PersonalInfo.Notes : null;
            c.Categories = Categories(e, "OPFContactCopyCategoryList");
            return Envelope(c);
        }

        private static void ReadAddress(XElement e, string kind, MapiContactPhysicalAddress a)
        {
            a.Street = Text(e, $"OPFContactCopy{kind}StreetAddress") ?? "";
            a.City = Text(e, $"OPFContactCopy{kind}City") ?? "";
            a.StateOrProvince = Text(e, $"OPFContactCopy{kind}State") ?? "";
            a.PostalCode = Text(e, $"OPFContactCopy{kind}Zip") ?? "";
            a.Country = Text(e, $"OPFContactCopy{kind}Country") ?? "";
        }

        // ---------------- calendar ----------------

        private static MapiMessage ReadAppointment(XElement e)
        {
            var c = new MapiCalendar
            {
                Subject = Text(e, "OPFCalendarEventCopySummary") ?? string.Empty,
                Location = Text(e, "OPFCalendarEventCopyLocation") ?? string.Empty,
                StartDate = Date(Text(e, "OPFCalendarEventCopyStartTime")) ?? DateTime.MinValue,
                IsAllDay = Bool(Text(e, "OPFCalendarEventGetIsAllDayEvent")),
                ReminderSet = Bool(Text(e, "OPFCalendarEventGetHasReminder")),
            };
            c.EndDate = Date(Text(e, "OPFCalendarEventCopyEndTime")) ?? c.StartDate;
            SetBodies(c, Text(e, "OPFCalendarEventCopyDescription"), Text(e, "OPFCalendarEventCopyDescriptionPlain"));
            if (int.TryParse(Text(e, "OPFCalendarEventCopyReminderDelta"), out var delta)) c.ReminderDelta = delta;
            c.BusyStatus = (Text(e, "OPFCalendarEventCopyFreeBusyStatus") ?? "").ToLowerInvariant() switch
            {
                "free" or "0" => MapiCalendarBusyStatus.Free,
                "tentative" or "1" => MapiCalendarBusyStatus.Tentative,
                "outofoffice" or "oof" or "3" => MapiCalendarBusyStatus.OutOfOffice,
                _ => MapiCalendarBusyStatus.Busy,
            };
            if (Text(e, "OPFCalendarEventCopyStartTimeZone") is { } tz) c.StartDateTimeZone = new MapiCalendarTimeZone { KeyName = tz };
            if (Text(e, "OPFCalendarEventCopyEndTimeZone") is { } tz2) c.EndDateTimeZone = new MapiCalendarTimeZone { KeyName = tz2 };

            if (Text(e, "OPFCalendarEventCopyOrganizer") is { } organizer)
            {
                var (address, _) = SplitAddress(organizer);
                c.Organizer = new MapiElectronicAddress { EmailAddress = address };
            }
            foreach (var a in Child(e, "OPFCalendarEventCopyAttendeeList")?.Elements() ?? [])
            {
                var address = Attr(a, "OPFCalendarAttendeeAddress");
                if (string.IsNullOrEmpty(address)) continue;
                var type = (Attr(a, "OPFCalendarAttendeeType") ?? "").ToLowerInvariant() switch
                {
                    "optional" or "2" => MapiRecipientType.MAPI_CC,
                    "resource" or "3" => MapiRecipientType.MAPI_BCC,
                    _ => MapiRecipientType.MAPI_TO,
                };
                c.Attendees.AppointmentRecipients.Add(address, Attr(a, "OPFCalendarAttendeeName"), type);
            }
            c.Categories = Categories(e, "OPFCalendarEventCopyCategoryList");
            if (Child(e, "OPFCalendarEventCopyRecurrence") is { } r) c.Recurrence.RecurrencePattern = ReadRecurrence(r, c.StartDate);
            return Envelope(c);
        }

        private static MapiCalendarRecurrencePattern? ReadRecurrence(XElement r, DateTime eventStart)
        {
            var p = Child(r, "OPFRecurrencePattern");
            if (p == null) return null;
            var kind = (Text(p, "OPFRecurrencePatternType") ?? "").ToLowerInvariant();
            var days = DaysOfWeek(Child(p, "OPFRecurrencePatternDaysOfWeek"));
            uint.TryParse(Text(p, "OPFRecurrencePatternDayOfMonth"), out var dayOfMonth);
            if (dayOfMonth == 0) dayOfMonth = (uint)Math.Max(1, eventStart.Day);
            var nth = kind.Replace("month", "").Contains("nth") || kind.Contains("relative") || (kind.Contains("month") && days != 0 && Text(p, "OPFRecurrencePatternDayOfMonth") == null);
            var position = (Text(p, "OPFRecurrencePatternWeekOfMonth") ?? Text(p, "OPFRecurrencePatternDayOfWeekIndex") ?? "").ToLowerInvariant() switch
            {
                "second" or "2" => DayPosition.Second,
                "third" or "3" => DayPosition.Third,
                "fourth" or "4" => DayPosition.Fourth,
                "last" or "5" => DayPosition.Last,
                _ => DayPosition.First,
            };

            MapiCalendarRecurrencePattern pattern;
            if (kind.Contains("week"))
                pattern = new MapiCalendarWeeklyRecurrencePattern { DayOfWeek = days != 0 ? days : DayFlag(eventStart.DayOfWeek) };
            else if (kind.Contains("month"))
                pattern = nth
                    ? new MapiCalendarYearlyAndMonthlyRecurrencePattern { Frequency = MapiCalendarRecurrenceFrequency.Monthly, PatternType = MapiCalendarRecurrencePatternType.MonthNth, DayOfWeek = days != 0 ? days : DayFlag(eventStart.DayOfWeek), Position = position }
                    : new MapiCalendarMonthlyRecurrencePattern { Day = dayOfMonth };
            else if (kind.Contains("year"))
                pattern = new MapiCalendarYearlyAndMonthlyRecurrencePattern { Day = dayOfMonth, DayOfWeek = days, Position = position, PatternType = nth ? MapiCalendarRecurrencePatternType.MonthNth : MapiCalendarRecurrencePatternType.Month };
            else
                pattern = new MapiCalendarDailyRecurrencePattern();

            if (uint.TryParse(Text(p, "OPFRecurrencePatternInterval"), out var interval) && interval > 0) pattern.Period = interval;
            if (pattern.Frequency == MapiCalendarRecurrenceFrequency.Yearly) pattern.Period *= 12; // a yearly period counts months, as the callers read it
            pattern.StartDate = Date(Text(r, "OPFRecurrenceCopyStartDate")) ?? eventStart;
            var end = Date(Text(r, "OPFRecurrenceCopyEndDate"));
            uint.TryParse(Text(r, "OPFRecurrenceGetOccurenceCount"), out var count);
            if (Bool(Text(r, "OPFRecurrenceIsNoEnd")) || (end == null && count == 0))
            {
                pattern.EndType = MapiCalendarRecurrenceEndType.NeverEnd;
            }
            else if (Bool(Text(r, "OPFRecurrenceIsNumbered")) && count > 0)
            {
                pattern.EndType = MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                pattern.OccurrenceCount = count;
                if (end != null) pattern.EndDate = end.Value;
            }
            else
            {
                pattern.EndType = MapiCalendarRecurrenceEndType.EndAfterDate;
                pattern.EndDate = end ?? DateTime.MaxValue;
                pattern.OccurrenceCount = count;
            }
            return pattern;
        }

        private static MapiCalendarDayOfWeek DaysOfWeek(XElement? days)
        {
            if (days == null) return 0;
            MapiCalendarDayOfWeek result = 0;
            foreach (var d in days.Elements())
            {
                if (!string.IsNullOrEmpty(d.Value) && !Bool(d.Value)) continue;
                result |= d.Name.LocalName.ToLowerInvariant() switch
                {
                    "sunday" => MapiCalendarDayOfWeek.Sunday,
                    "monday" => MapiCalendarDayOfWeek.Monday,
                    "tuesday" => MapiCalendarDayOfWeek.Tuesday,
                    "wednesday" => MapiCalendarDayOfWeek.Wednesday,
                    "thursday" => MapiCalendarDayOfWeek.Thursday,
                    "friday" => MapiCalendarDayOfWeek.Friday,
                    "saturday" => MapiCalendarDayOfWeek.Saturday,
                    "weekdays" => MapiCalendarDayOfWeek.Monday | MapiCalendarDayOfWeek.Tuesday | MapiCalendarDayOfWeek.Wednesday | MapiCalendarDayOfWeek.Thursday | MapiCalendarDayOfWeek.Friday,
                    "weekenddays" => MapiCalendarDayOfWeek.Saturday | MapiCalendarDayOfWeek.Sunday,
                    "alldays" => (MapiCalendarDayOfWeek)127,
                    _ => 0,
                };
            }
            return result;
        }

        private static MapiCalendarDayOfWeek DayFlag(DayOfWeek d) => (MapiCalendarDayOfWeek)(1 << (int)d);

        // ---------------- task ----------------

        private static MapiMessage ReadTask(XElement e)
        {
            var t = new MapiTask
            {
                Subject = Text(e, "OPFTaskCopyName") ?? string.Empty,
                StartDate = Date(Text(e, "OPFTaskCopyStartDateTime")) ?? DateTime.MinValue,
                DueDate = Date(Text(e, "OPFTaskCopyDueDateTime")) ?? DateTime.MinValue,
                ReminderTime = Date(Text(e, "OPFTaskCopyReminderTime")) ?? DateTime.MinValue,
            };
            t.ReminderSet = t.ReminderTime != DateTime.MinValue;
            SetBodies(t, Text(e, "OPFTaskCopyNote"), Text(e, "OPFTaskCopyNotePlain"));
            if (Date(Text(e, "OPFTaskCopyCompletedDateTime")) != null || Bool(Text(e, "OPFTaskGetIsCompleted")))
            {
                t.Status = MapiTaskStatus.Complete;
                t.PercentComplete = 1.0;
            }
            else if (t.StartDate != DateTime.MinValue && t.StartDate <= DateTime.UtcNow)
            {
                t.Status = MapiTaskStatus.InProgress;
            }
            if (int.TryParse(Text(e, "OPFTaskGetPriority"), out var priority))
                t.Properties.Set(MapiPropertyTag.PR_IMPORTANCE, priority <= 2 ? 2 : priority >= 4 ? 0 : 1);
            t.Categories = Categories(e, "OPFTaskCopyCategoryList");
            return Envelope(t);
        }

        // ---------------- note ----------------

        private static MapiMessage ReadNote(XElement e)
        {
            var n = new MapiNote
            {
                Subject = Text(e, "OPFNoteCopyTitle") ?? string.Empty,
                CreationDate = Date(Text(e, "OPFNoteCopyCreationDate")) ?? DateTime.MinValue,
            };
            SetBodies(n, Text(e, "OPFNoteCopyText"), null);
            n.Body ??= string.Empty;
            n.Categories = Categories(e, "OPFNoteCopyCategoryList");
            return Envelope(n);
        }

        // ---------------- helpers ----------------

        /// <summary>The message that carries a typed item: same class, subject, bodies, categories and attachments.</summary>
        private static MapiMessage Envelope(MapiMessageItemBase item)
        {
            var m = new MapiMessage
            {
                MessageClass = item.MessageClass,
                Subject = item.Subject,
                Body = item.Body,
                BodyHtml = item.BodyHtml,
                Categories = item.Categories,
                Item = item,
                Flags = MapiMessageFlags.MSGFLAG_READ,
            };
            m.Attachments.AddRange(item.Attachments);
            foreach (var p in item.Properties) m.Properties.Set(p.Key, p.Value.Value);
            switch (item)
            {
                case MapiCalendar c:
                    m.ClientSubmitTime = m.DeliveryTime = c.StartDate;
                    break;
                case MapiTask t:
                    m.ClientSubmitTime = m.DeliveryTime = t.StartDate;
                    break;
                case MapiNote n:
                    m.ClientSubmitTime = m.DeliveryTime = n.CreationDate;
                    break;
            }
            return m;
        }

        private static void SetBodies(MapiMessageItemBase item, string? rich, string? plain)
        {
            if (!string.IsNullOrEmpty(rich) && LooksLikeHtml(rich))
            {
                item.BodyHtml = rich;
                item.Body = !string.IsNullOrEmpty(plain) ? plain : HtmlToText(rich);
            }
            else
            {
                item.Body = !string.IsNullOrEmpty(plain) ? plain : rich;
            }
        }

        private static bool LooksLikeHtml(string s) => Regex.IsMatch(s, @"<\s*(html|body|div|p|br|span|table|font)\b", RegexOptions.IgnoreCase);

        internal static string? HtmlToText(string? html)
        {
            if (html == null) return null;
            var s = Regex.Replace(html, @"<(script|style|head)\b[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, @"<\s*br\s*/?>|</\s*(p|div|tr|li|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]+>", "");
            s = WebUtility.HtmlDecode(s);
            s = Regex.Replace(s, @"[ \t]+\n", "\n");
            return Regex.Replace(s, @"\n{3,}", "\n\n").Trim();
        }

        private static XElement? Child(XElement e, string localName) => e.Elements().FirstOrDefault(x => x.Name.LocalName == localName);

        private static string? Text(XElement e, string localName)
        {
            var c = Child(e, localName);
            return c == null || c.IsEmpty ? null : c.Value;
        }

        private static string? Attr(XElement e, string localName)
        {
            var v = e.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
            return string.IsNullOrEmpty(v) ? null : v;
        }

        private static IEnumerable<(string? Address, string? Name)> Addresses(XElement e, string listName) =>
            (Child(e, listName)?.Elements() ?? [])
                .Select(a => (Attr(a, "OPFContactEmailAddressAddress"), Attr(a, "OPFContactEmailAddressName")))
                .Where(a => !string.IsNullOrEmpty(a.Item1));

        private static string[] Categories(XElement e, string listName) =>
            (Child(e, listName)?.Elements() ?? [])
                .Select(c => Attr(c, "OPFCategoryCopyName") ?? c.Value)
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToArray()!;

        private static (string Address, string? Name) SplitAddress(string text)
        {
            var m = Regex.Match(text, @"^\s*""?(?<name>[^""<]*?)""?\s*<(?<addr>[^>]+)>\s*$");
            return m.Success ? (m.Groups["addr"].Value, m.Groups["name"].Value.Length > 0 ? m.Groups["name"].Value : null) : (text.Trim(), null);
        }

        private static bool Bool(string? s) => s != null && (s.Trim() is "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || s.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase));

        /// <summary>OLM times are ISO 8601; a time without a zone is UTC.</summary>
        private static DateTime? Date(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
        }
    }
}
