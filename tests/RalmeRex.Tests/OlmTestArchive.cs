// Writes a small Outlook for Mac archive (.olm) for tests, in the layout the Aspose.Email stand-in
// (stubs/Aspose.Email, a replacement written for this project) reads: a ZIP of XML items.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace RalmeRex.Tests;

internal static class OlmTestArchive
{
    private const string Root = "Accounts/tester@example.com/";
    private const string Mail = Root + "com.microsoft.__Messages/";

    /// <summary>Writes "test.olm" in <paramref name="directory"/>: Inbox (2 mails, one read, one with an
    /// attachment and an inline image), Inbox/Projects (1 mail), Sent Items (1 mail), a contact, two
    /// calendar events (one weekly), a task and a note. Returns its path.</summary>
    public static string Create(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "test.olm");
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        var attachments = Mail + "Inbox/com.microsoft.__Attachments/";

        Add(zip, Mail + "Inbox/message_00000.xml", Email("Quarterly report", "2024-03-04T09:15:00", false,
            "Please find the report attached.",
            "<html><body><p>Please find the <b>report</b> attached.</p><img src=\"cid:logo@example.com\"></body></html>",
            ("Alice Smith", "alice@example.com"), [("Tester", "tester@example.com")], [("Bob Jones", "bob@example.com")],
            new XElement("OPFMessageCopyAttachmentList",
                Attachment("report.txt", "text/plain", attachments + "report.txt", null),
                Attachment("logo.png", "image/png", attachments + "logo.png", "logo@example.com"))));
        Add(zip, attachments + "report.txt", "Revenue: 42\n"u8.ToArray());
        Add(zip, attachments + "logo.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Add(zip, Mail + "Inbox/message_00001.xml", Email("Lunch?", "2024-03-05T11:00:00", true,
            "Shall we meet at noon?", null, ("Bob Jones", "bob@example.com"), [("Tester", "tester@example.com")], [], null));
        Add(zip, Mail + "Inbox/Projects/message_00000.xml", Email("Project kickoff", "2024-03-06T08:30:00", true,
            "Kickoff is on Monday.", "<html><body><p>Kickoff is on <i>Monday</i>.</p></body></html>",
            ("Carol White", "carol@example.com"), [("Tester", "tester@example.com")], [], null));
        Add(zip, Mail + "Sent Items/message_00000.xml", Email("Re: Lunch?", "2024-03-05T11:30:00", true,
            "Yes, see you there.", null, ("Tester", "tester@example.com"), [("Bob Jones", "bob@example.com")], [], null));

        Add(zip, Root + "Address Book/Contacts.xml", new XElement("contacts", new XElement("contact",
            Els(("OPFContactCopyDisplayName", "Dana Miller"), ("OPFContactCopyFirstName", "Dana"), ("OPFContactCopyLastName", "Miller"),
                ("OPFContactCopyBusinessCompany", "Contoso"), ("OPFContactCopyBusinessTitle", "Engineer"),
                ("OPFContactCopyBusinessPhone", "+1 555 0100"), ("OPFContactCopyCellPhone", "+1 555 0101"),
                ("OPFContactCopyHomeStreetAddress", "1 Main St"), ("OPFContactCopyHomeCity", "Springfield"),
                ("OPFContactCopyHomeZip", "12345"), ("OPFContactCopyHomeCountry", "USA")),
            new XElement("OPFContactCopyEmailAddressList", new XElement("contactEmailAddress",
                new XAttribute("OPFContactEmailAddressAddress", "dana@contoso.com"), new XAttribute("OPFContactEmailAddressType", "0"))))));

        Add(zip, Root + "Calendar/Calendar.xml", new XElement("appointments",
            new XElement("appointment", Els(("OPFCalendarEventCopySummary", "Team meeting"), ("OPFCalendarEventCopyLocation", "Room 1"),
                ("OPFCalendarEventCopyStartTime", "2024-03-11T10:00:00"), ("OPFCalendarEventCopyEndTime", "2024-03-11T11:00:00"),
                ("OPFCalendarEventCopyDescriptionPlain", "Weekly sync"), ("OPFCalendarEventCopyOrganizer", "tester@example.com")),
                new XElement("OPFCalendarEventCopyAttendeeList", new XElement("appointmentAttendee",
                    new XAttribute("OPFCalendarAttendeeAddress", "bob@example.com"), new XAttribute("OPFCalendarAttendeeName", "Bob Jones"),
                    new XAttribute("OPFCalendarAttendeeType", "required"))),
                new XElement("OPFCalendarEventCopyRecurrence", Els(("OPFRecurrenceCopyStartDate", "2024-03-11T10:00:00"), ("OPFRecurrenceIsNoEnd", "1")),
                    new XElement("OPFRecurrencePattern", Els(("OPFRecurrencePatternType", "weekly"), ("OPFRecurrencePatternInterval", "1")),
                        new XElement("OPFRecurrencePatternDaysOfWeek", new XElement("monday", "1"))))),
            new XElement("appointment", Els(("OPFCalendarEventCopySummary", "Holiday"), ("OPFCalendarEventCopyStartTime", "2024-03-15T00:00:00"),
                ("OPFCalendarEventCopyEndTime", "2024-03-16T00:00:00"), ("OPFCalendarEventGetIsAllDayEvent", "1")),
                new XElement("OPFCalendarEventCopyRecurrence", Els(("OPFRecurrenceCopyStartDate", "2024-03-15T00:00:00"), ("OPFRecurrenceIsNoEnd", "1")),
                    new XElement("OPFRecurrencePattern", Els(("OPFRecurrencePatternType", "yearly"), ("OPFRecurrencePatternInterval", "1")))))));

        Add(zip, Root + "Tasks/Tasks.xml", new XElement("tasks", new XElement("task",
            Els(("OPFTaskCopyName", "Send invoices"), ("OPFTaskCopyNotePlain", "Before Friday"), ("OPFTaskCopyStartDateTime", "2024-03-04T00:00:00"),
                ("OPFTaskCopyDueDateTime", "2024-03-08T00:00:00"), ("OPFTaskGetPriority", "1")))));

        Add(zip, Root + "Notes/Notes.xml", new XElement("notes", new XElement("note",
            Els(("OPFNoteCopyTitle", "Wi-Fi password"), ("OPFNoteCopyText", "guest / welcome123"),
                ("OPFNoteCopyCreationDate", "2024-03-01T12:00:00"), ("OPFNoteCopyModDate", "2024-03-02T12:00:00")))));
        return path;
    }

    private static XElement Email(string subject, string sent, bool read, string body, string? html,
        (string Name, string Address) from, (string Name, string Address)[] to, (string Name, string Address)[] cc, XElement? attachments) =>
        new("emails", new XElement("email",
            Els(("OPFMessageCopySubject", subject), ("OPFMessageCopySentTime", sent), ("OPFMessageCopyReceivedTime", sent),
                ("OPFMessageGetIsRead", read ? "1" : "0"), ("OPFMessageCopyBody", body), ("OPFMessageCopyHTMLBody", html),
                ("OPFMessageCopyMessageID", string.Concat(subject.Where(char.IsLetterOrDigit)).ToLowerInvariant() + sent[..10] + "@example.com")),
            Addresses("OPFMessageCopySenderAddress", [from]), Addresses("OPFMessageCopyToAddresses", to),
            cc.Length > 0 ? Addresses("OPFMessageCopyCCAddresses", cc) : null, attachments));

    private static XElement Addresses(string name, (string Name, string Address)[] list) =>
        new(name, list.Select(a => new XElement("emailAddress",
            new XAttribute("OPFContactEmailAddressAddress", a.Address), new XAttribute("OPFContactEmailAddressName", a.Name))));

    private static XElement Attachment(string name, string type, string url, string? contentId) =>
        new("messageAttachment", new XAttribute("OPFAttachmentName", name), new XAttribute("OPFAttachmentContentType", type),
            new XAttribute("OPFAttachmentURL", url), contentId == null ? null : new XAttribute("OPFAttachmentContentID", contentId));

    private static IEnumerable<XElement> Els(params (string Name, string? Value)[] items) =>
        items.Where(i => i.Value != null).Select(i => new XElement(i.Name, i.Value));

    private static void Add(ZipArchive zip, string name, XElement xml) =>
        Add(zip, name, System.Text.Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "UTF-8", null), xml).ToString()));

    private static void Add(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(data);
    }
}
