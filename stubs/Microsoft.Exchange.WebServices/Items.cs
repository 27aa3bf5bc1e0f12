// Stand-in for Microsoft.Exchange.WebServices (not served): only the members this program calls.
// Items (mail from MIME or from fields, contacts, appointments, tasks, notes) and what they hold; Save sends them.
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

public enum BodyType { HTML, Text }

public enum Importance { Low, Normal, High }

public enum MapiPropertyType { Integer, String }

public enum DefaultExtendedPropertySet { PublicStrings }

public enum SendInvitationsMode { SendToNone }

public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, NoData }

public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }

public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }

public enum PhysicalAddressKey { Business, Home, Other }

public enum PhoneNumberKey
{
    AssistantPhone, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomePhone, HomePhone2,
    MobilePhone, OtherTelephone, PrimaryPhone, RadioPhone, Telex,
}

public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday }

public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }

public sealed class MessageBody
{
    public MessageBody(string text) : this(BodyType.HTML, text) { }

    public MessageBody(BodyType bodyType, string text)
    {
        BodyType = bodyType;
        Text = text;
    }

    internal BodyType BodyType { get; }
    internal string Text { get; }

    internal JsonObject ToJson() => new() { ["contentType"] = BodyType.ToString(), ["content"] = Text };
}

public sealed class MimeContent
{
    public MimeContent(string characterSet, byte[] content)
    {
        CharacterSet = characterSet;
        Content = content;
    }

    internal string CharacterSet { get; }
    internal byte[] Content { get; }
}

public class EmailAddress
{
    public EmailAddress(string? smtpAddress) => Address = smtpAddress;

    public EmailAddress(string? name, string? smtpAddress)
    {
        Name = name;
        Address = smtpAddress;
    }

    internal string? Name { get; }
    internal string? Address { get; }

    internal JsonObject ToJson() => new() { ["name"] = Name, ["address"] = Address };
}

public sealed class Attendee : EmailAddress
{
    public Attendee(string? name, string? smtpAddress) : base(name, smtpAddress) { }
}

public sealed class EmailAddressCollection : IEnumerable<EmailAddress>
{
    readonly List<EmailAddress> _items = new();

    public EmailAddress Add(string smtpAddress)
    {
        var a = new EmailAddress(smtpAddress);
        _items.Add(a);
        return a;
    }

    internal int Count => _items.Count;
    public IEnumerator<EmailAddress> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal JsonArray ToJson() => new(_items.Select(a => (JsonNode)a.ToJson()).ToArray());
}

public sealed class AttendeeCollection : IEnumerable<Attendee>
{
    readonly List<Attendee> _items = new();

    public void Add(Attendee attendee) => _items.Add(attendee);

    internal int Count => _items.Count;
    public IEnumerator<Attendee> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal JsonArray ToJson() => new(_items.Select(a => (JsonNode)a.ToJson()).ToArray());
}

public sealed class StringList : IEnumerable<string>
{
    readonly List<string> _items = new();

    internal StringList() { }

    public StringList(IEnumerable<string> strings) => _items.AddRange(strings);

    public void AddRange(IEnumerable<string> strings) => _items.AddRange(strings);

    internal int Count => _items.Count;
    public IEnumerator<string> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal JsonArray ToJson() => new(_items.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray());
}

public sealed class FileAttachment
{
    internal FileAttachment(string name, byte[] content)
    {
        Name = name;
        Content = content;
    }

    internal string Name { get; }
    internal byte[] Content { get; }
}

public sealed class AttachmentCollection
{
    readonly List<FileAttachment> _items = new();

    public FileAttachment AddFileAttachment(string name, byte[] content)
    {
        var a = new FileAttachment(name, content);
        _items.Add(a);
        return a;
    }

    /// <summary>
    /// Each attachment goes out with only its name and base64 content; the library's FileAttachment
    /// also carries a content type, inline flag and content id, which this stub cannot set, so the
    /// server receives none of them and stores the attachment as not inline.
    /// </summary>
    internal JsonArray ToJson() => new(_items.Select(a => (JsonNode)new JsonObject
    {
        ["name"] = a.Name,
        ["contentBase64"] = Convert.ToBase64String(a.Content),
    }).ToArray());
}

public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
{
    public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
    {
        Tag = tag;
        MapiType = mapiType;
    }

    public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType)
    {
        PropertySet = propertySet;
        Name = name;
        MapiType = mapiType;
    }

    internal int? Tag { get; }
    internal DefaultExtendedPropertySet? PropertySet { get; }
    internal string? Name { get; }
    internal MapiPropertyType MapiType { get; }

    internal JsonObject ToJson(object? value) => new()
    {
        ["tag"] = Tag is { } t ? $"0x{t:X4}" : null,
        ["propertySet"] = PropertySet?.ToString(),
        ["name"] = Name,
        ["type"] = MapiType.ToString(),
        ["value"] = value switch
        {
            null => null,
            DateTime d => d.ToString("o"),
            byte[] b => Convert.ToBase64String(b),
            _ => JsonValue.Create(value.ToString()),
        },
    };
}

public sealed class PhysicalAddressEntry
{
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? CountryOrRegion { get; set; }
    public string? PostalCode { get; set; }
}

/// <summary>A keyed set of entries (contact e-mail addresses, phone numbers, postal addresses).</summary>
public sealed class KeyedEntries<TKey, TValue> where TKey : struct, Enum
{
    readonly Dictionary<TKey, TValue> _items = new();

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    internal JsonObject ToJson(Func<TValue, JsonNode?> convert)
    {
        var o = new JsonObject();
        foreach (var kv in _items) o[kv.Key.ToString()] = convert(kv.Value);
        return o;
    }
}

/// <summary>What all items have; Save sends the item to the folder (CreateItem).</summary>
public abstract class Item
{
    readonly List<(ExtendedPropertyDefinition Def, object? Value)> _extended = new();

    protected Item(ExchangeService service) => Service = service ?? throw new ArgumentNullException(nameof(service));

    internal ExchangeService Service { get; }

    /// <summary>The id the server gave the item (set by Save).</summary>
    public string? Id { get; private set; }
    public string? Subject { get; set; }
    public MessageBody? Body { get; set; }
    public string? ItemClass { get; set; }
    public Importance Importance { get; set; } = Importance.Normal;
    public StringList Categories { get; } = new();
    public AttachmentCollection Attachments { get; } = new();
    public bool IsReminderSet { get; set; }
    public DateTime ReminderDueBy { get; set; }
    public int ReminderMinutesBeforeStart { get; set; } = 15;

    public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object? value)
    {
        // A value is replaced only when the very same definition object is passed again; the
        // library matches definitions by tag or name, set and type, so two equal definitions built
        // separately both stay here and both are sent.
        _extended.RemoveAll(e => ReferenceEquals(e.Def, extendedPropertyDefinition));
        _extended.Add((extendedPropertyDefinition, value));
    }

    protected abstract string Kind { get; }
    protected abstract string DefaultItemClass { get; }
    protected virtual byte[]? Mime => null;

    protected virtual void Write(JsonObject p)
    {
        p["subject"] = Subject;
        if (Body != null) p["body"] = Body.ToJson();
        p["importance"] = Importance.ToString();
        if (Categories.Count > 0) p["categories"] = Categories.ToJson();
        if (IsReminderSet)
        {
            p["isReminderSet"] = true;
            p["reminderDueBy"] = ReminderDueBy == default ? null : ReminderDueBy.ToString("o");
            p["reminderMinutesBeforeStart"] = ReminderMinutesBeforeStart;
        }
    }

    public void Save(FolderId parentFolderId)
    {
        if (Id != null) throw new ServiceLocalException("This operation can't be performed because this service object already has an ID.");
        var props = new JsonObject();
        Write(props);
        var item = new JsonObject
        {
            ["kind"] = Kind,
            ["itemClass"] = ItemClass ?? DefaultItemClass,
            ["properties"] = props,
            ["extendedProperties"] = new JsonArray(_extended.Select(e => (JsonNode)e.Def.ToJson(e.Value)).ToArray()),
            ["attachments"] = Attachments.ToJson(),
        };
        if (Mime is { } mime) item["mime"] = Convert.ToBase64String(mime);
        Id = (string?)Service.Call("CreateItem", new JsonObject { ["parent"] = parentFolderId.ToJson(), ["item"] = item })["itemId"];
    }

    public void Save(WellKnownFolderName parentFolderName) => Save(new FolderId(parentFolderName));
}

public sealed class EmailMessage : Item
{
    public EmailMessage(ExchangeService service) : base(service) { }

    public MimeContent? MimeContent { get; set; }
    public EmailAddress? From { get; set; }
    public EmailAddressCollection ToRecipients { get; } = new();
    public EmailAddressCollection CcRecipients { get; } = new();
    public EmailAddressCollection BccRecipients { get; } = new();

    /// <summary>
    /// An ItemClass starting with IPM.StickyNote sends the item as a note; the library's
    /// EmailMessage is always created as a message, whatever its ItemClass.
    /// </summary>
    protected override string Kind => ItemClass?.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase) == true ? "note" : "message";
    protected override string DefaultItemClass => "IPM.Note";
    protected override byte[]? Mime => MimeContent?.Content;

    protected override void Write(JsonObject p)
    {
        base.Write(p);
        if (From != null) p["from"] = From.ToJson();
        if (ToRecipients.Count > 0) p["toRecipients"] = ToRecipients.ToJson();
        if (CcRecipients.Count > 0) p["ccRecipients"] = CcRecipients.ToJson();
        if (BccRecipients.Count > 0) p["bccRecipients"] = BccRecipients.ToJson();
        if (MimeContent != null) p["mimeCharacterSet"] = MimeContent.CharacterSet;
    }
}

public sealed class Contact : Item
{
    byte[]? _picture;

    public Contact(ExchangeService service) : base(service) { }

    public string? GivenName { get; set; }
    public string? Surname { get; set; }
    public string? DisplayName { get; set; }
    public string? CompanyName { get; set; }
    public string? JobTitle { get; set; }
    public string? Department { get; set; }
    public string? OfficeLocation { get; set; }
    public string? BusinessHomePage { get; set; }
    public string? SpouseName { get; set; }
    public StringList Children { get; } = new();
    public KeyedEntries<EmailAddressKey, EmailAddress> EmailAddresses { get; } = new();
    public KeyedEntries<PhoneNumberKey, string> PhoneNumbers { get; } = new();
    public KeyedEntries<PhysicalAddressKey, PhysicalAddressEntry> PhysicalAddresses { get; } = new();

    /// <summary>
    /// The library adds the picture as a file attachment marked as the contact photo; this stub
    /// keeps only the last bytes given and sends them as a separate contactPicture field, outside
    /// Attachments.
    /// </summary>
    public void SetContactPicture(byte[] content) => _picture = content;

    protected override string Kind => "contact";
    protected override string DefaultItemClass => "IPM.Contact";

    protected override void Write(JsonObject p)
    {
        base.Write(p);
        p["givenName"] = GivenName;
        p["surname"] = Surname;
        // With DisplayName unset this stub builds one from the two names, so GivenName "Ann" with
        // no Surname gives "Ann", and both unset give an empty string; the library builds no
        // display name of its own.
        p["displayName"] = DisplayName ?? $"{GivenName} {Surname}".Trim();
        p["companyName"] = CompanyName;
        p["jobTitle"] = JobTitle;
        p["department"] = Department;
        p["officeLocation"] = OfficeLocation;
        p["businessHomePage"] = BusinessHomePage;
        p["spouseName"] = SpouseName;
        if (Children.Count > 0) p["children"] = Children.ToJson();
        p["emailAddresses"] = EmailAddresses.ToJson(a => a.ToJson());
        p["phoneNumbers"] = PhoneNumbers.ToJson(n => JsonValue.Create(n));
        p["physicalAddresses"] = PhysicalAddresses.ToJson(a => System.Text.Json.JsonSerializer.SerializeToNode(a));
        if (_picture != null) p["contactPicture"] = Convert.ToBase64String(_picture);
    }
}

public sealed class Appointment : Item
{
    public Appointment(ExchangeService service) : base(service) { }

    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string? Location { get; set; }
    public bool IsAllDayEvent { get; set; }
    public TimeZoneInfo? StartTimeZone { get; set; }
    public TimeZoneInfo? EndTimeZone { get; set; }
    public LegacyFreeBusyStatus LegacyFreeBusyStatus { get; set; } = LegacyFreeBusyStatus.Busy;
    public Recurrence? Recurrence { get; set; }
    public AttendeeCollection RequiredAttendees { get; } = new();
    public AttendeeCollection OptionalAttendees { get; } = new();

    /// <summary>Saves to the folder; the stand-in sends no invitations whatever the mode.</summary>
    public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode) => Save(destinationFolderId);

    public void Save(WellKnownFolderName destinationFolderName, SendInvitationsMode sendInvitationsMode) => Save(destinationFolderName);

    protected override string Kind => "appointment";
    protected override string DefaultItemClass => "IPM.Appointment";

    protected override void Write(JsonObject p)
    {
        base.Write(p);
        p["start"] = Start.ToString("o");
        p["end"] = End.ToString("o");
        p["startTimeZone"] = StartTimeZone?.Id;
        p["endTimeZone"] = EndTimeZone?.Id;
        p["location"] = Location;
        p["isAllDayEvent"] = IsAllDayEvent;
        p["legacyFreeBusyStatus"] = LegacyFreeBusyStatus.ToString();
        if (Recurrence != null) p["recurrence"] = Recurrence.ToJson();
        if (RequiredAttendees.Count > 0) p["requiredAttendees"] = RequiredAttendees.ToJson();
        if (OptionalAttendees.Count > 0) p["optionalAttendees"] = OptionalAttendees.ToJson();
    }
}

public sealed class Task : Item
{
    public Task(ExchangeService service) : base(service) { }

    public DateTime? StartDate { get; set; }
    public DateTime? DueDate { get; set; }
    public TaskStatus Status { get; set; }
    public double? PercentComplete { get; set; }
    public string? Mileage { get; set; }
    public string? BillingInformation { get; set; }
    public StringList? Companies { get; set; }

    protected override string Kind => "task";
    protected override string DefaultItemClass => "IPM.Task";

    protected override void Write(JsonObject p)
    {
        base.Write(p);
        p["startDate"] = StartDate?.ToString("o");
        p["dueDate"] = DueDate?.ToString("o");
        p["status"] = Status.ToString();
        p["percentComplete"] = PercentComplete;
        p["mileage"] = Mileage;
        p["billingInformation"] = BillingInformation;
        if (Companies != null) p["companies"] = Companies.ToJson();
    }
}

/// <summary>How an appointment repeats; the nested classes are the patterns.</summary>
public abstract class Recurrence
{
    protected Recurrence(DateTime startDate) => StartDate = startDate;

    internal DateTime StartDate { get; }
    /// <summary>
    /// Unlike the library, where setting EndDate clears NumberOfOccurrences, setting
    /// NumberOfOccurrences clears EndDate and a count below 1 throws, both can be set here and both
    /// are sent.
    /// </summary>
    public DateTime? EndDate { get; set; }
    public int? NumberOfOccurrences { get; set; }

    public void NeverEnds()
    {
        EndDate = null;
        NumberOfOccurrences = null;
    }

    protected abstract void Write(JsonObject o);

    internal JsonObject ToJson()
    {
        var o = new JsonObject { ["pattern"] = GetType().Name, ["startDate"] = StartDate.ToString("o") };
        Write(o);
        o["endDate"] = EndDate?.ToString("o");
        o["numberOfOccurrences"] = NumberOfOccurrences;
        return o;
    }

    public sealed class DailyPattern : Recurrence
    {
        /// <summary>
        /// No check here or in the other patterns: the library rejects an interval below 1, while
        /// this stub sends 0 or a negative interval as given.
        /// </summary>
        public DailyPattern(DateTime startDate, int interval) : base(startDate) => Interval = interval;

        internal int Interval { get; }

        protected override void Write(JsonObject o) => o["interval"] = Interval;
    }

    public sealed class WeeklyPattern : Recurrence
    {
        public WeeklyPattern(DateTime startDate, int interval, params DayOfTheWeek[] daysOfTheWeek) : base(startDate)
        {
            Interval = interval;
            DaysOfTheWeek = daysOfTheWeek.ToList();
        }

        internal int Interval { get; }
        internal List<DayOfTheWeek> DaysOfTheWeek { get; }
        public DayOfWeek FirstDayOfWeek { get; set; } = DayOfWeek.Sunday;

        protected override void Write(JsonObject o)
        {
            o["interval"] = Interval;
            o["daysOfTheWeek"] = new JsonArray(DaysOfTheWeek.Select(d => (JsonNode)JsonValue.Create(d.ToString())!).ToArray());
            o["firstDayOfWeek"] = FirstDayOfWeek.ToString();
        }
    }

    public sealed class MonthlyPattern : Recurrence
    {
        public MonthlyPattern(DateTime startDate, int interval, int dayOfMonth) : base(startDate)
        {
            Interval = interval;
            // The library accepts only 1 to 31 for the day of the month; this stub sends any
            // number.
            DayOfMonth = dayOfMonth;
        }

        internal int Interval { get; }
        internal int DayOfMonth { get; }

        protected override void Write(JsonObject o)
        {
            o["interval"] = Interval;
            o["dayOfMonth"] = DayOfMonth;
        }
    }

    public sealed class RelativeMonthlyPattern : Recurrence
    {
        public RelativeMonthlyPattern(DateTime startDate, int interval, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex dayOfTheWeekIndex)
            : base(startDate)
        {
            Interval = interval;
            DayOfTheWeek = dayOfTheWeek;
            DayOfTheWeekIndex = dayOfTheWeekIndex;
        }

        internal int Interval { get; }
        internal DayOfTheWeek DayOfTheWeek { get; }
        internal DayOfTheWeekIndex DayOfTheWeekIndex { get; }

        protected override void Write(JsonObject o)
        {
            o["interval"] = Interval;
            o["dayOfTheWeek"] = DayOfTheWeek.ToString();
            o["dayOfTheWeekIndex"] = DayOfTheWeekIndex.ToString();
        }
    }
}
