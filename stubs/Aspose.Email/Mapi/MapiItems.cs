// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
using Aspose.Email.Calendar.Recurrences;

namespace Aspose.Email.Mapi
{
    // ---------------- Contact ----------------

    public class MapiContact : MapiMessageItemBase
    {
        public MapiContact() => MessageClass = "IPM.Contact";

        public MapiContactNamePropertySet NameInfo { get; } = new();
        public MapiContactProfessionalPropertySet ProfessionalInfo { get; } = new();
        public MapiContactPersonalInfoPropertySet PersonalInfo { get; } = new();
        public MapiContactElectronicAddressPropertySet ElectronicAddresses { get; } = new();
        public MapiContactTelephonePropertySet Telephones { get; } = new();
        public MapiContactPhysicalAddressPropertySet PhysicalAddresses { get; } = new();
        /// <summary>The contact's picture, or null when the archive holds none.</summary>
        public MapiContactPhoto? Photo { get; set; }
    }

    public class MapiContactPhoto
    {
        internal MapiContactPhoto(byte[] data) => Data = data;
        public byte[] Data { get; }
    }

    public class MapiContactNamePropertySet
    {
        public string DisplayName { get; set; } = string.Empty;
        public string GivenName { get; set; } = string.Empty;
        public string MiddleName { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
    }

    public class MapiContactProfessionalPropertySet
    {
        public string CompanyName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string DepartmentName { get; set; } = string.Empty;
        public string OfficeLocation { get; set; } = string.Empty;
    }

    public class MapiContactPersonalInfoPropertySet
    {
        public string PersonalHomePage { get; set; } = string.Empty;
        public string BusinessHomePage { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string SpouseName { get; set; } = string.Empty;
        public string[] Children { get; set; } = [];
    }

    public class MapiContactElectronicAddress
    {
        public string EmailAddress { get; set; } = string.Empty;
    }

    public class MapiContactElectronicAddressPropertySet
    {
        public MapiContactElectronicAddress Email1 { get; } = new();
        public MapiContactElectronicAddress Email2 { get; } = new();
        public MapiContactElectronicAddress Email3 { get; } = new();
    }

    public class MapiContactTelephonePropertySet
    {
        public string AssistantTelephoneNumber { get; set; } = string.Empty;
        public string BusinessTelephoneNumber { get; set; } = string.Empty;
        public string Business2TelephoneNumber { get; set; } = string.Empty;
        public string CallbackTelephoneNumber { get; set; } = string.Empty;
        public string CarTelephoneNumber { get; set; } = string.Empty;
        public string CompanyMainTelephoneNumber { get; set; } = string.Empty;
        public string HomeTelephoneNumber { get; set; } = string.Empty;
        public string Home2TelephoneNumber { get; set; } = string.Empty;
        public string MobileTelephoneNumber { get; set; } = string.Empty;
        public string OtherTelephoneNumber { get; set; } = string.Empty;
        public string PrimaryTelephoneNumber { get; set; } = string.Empty;
        public string RadioTelephoneNumber { get; set; } = string.Empty;
        public string TelexNumber { get; set; } = string.Empty;
    }

    public class MapiContactPhysicalAddress
    {
        public string Street { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string StateOrProvince { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
    }

    public class MapiContactPhysicalAddressPropertySet
    {
        public MapiContactPhysicalAddress HomeAddress { get; } = new();
        public MapiContactPhysicalAddress WorkAddress { get; } = new();
        public MapiContactPhysicalAddress OtherAddress { get; } = new();
    }

    // ---------------- Calendar ----------------

    public enum MapiCalendarBusyStatus
    {
        Free = 0,
        Tentative = 1,
        Busy = 2,
        OutOfOffice = 3,
    }

    public class MapiCalendarTimeZone
    {
        /// <summary>Time zone id (IANA or Windows) as the archive names it.</summary>
        public string KeyName { get; set; } = string.Empty;
    }

    public class MapiElectronicAddress
    {
        public string EmailAddress { get; set; } = string.Empty;
    }

    public class MapiCalendarAttendees
    {
        public MapiRecipientCollection AppointmentRecipients { get; } = new();
    }

    public class MapiCalendar : MapiMessageItemBase
    {
        public MapiCalendar() => MessageClass = "IPM.Appointment";

        public string Location { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsAllDay { get; set; }
        public MapiCalendarTimeZone? StartDateTimeZone { get; set; }
        public MapiCalendarTimeZone? EndDateTimeZone { get; set; }
        public MapiCalendarBusyStatus BusyStatus { get; set; } = MapiCalendarBusyStatus.Busy;
        public bool ReminderSet { get; set; }
        /// <summary>Minutes before the start that the reminder fires.</summary>
        public int ReminderDelta { get; set; }
        public MapiElectronicAddress? Organizer { get; set; }
        public MapiCalendarAttendees Attendees { get; } = new();
        /// <summary>Never null; its pattern is null for an event that doesn't repeat.</summary>
        public MapiCalendarEventRecurrence Recurrence { get; } = new();
    }

    public class MapiCalendarEventRecurrence
    {
        public MapiCalendarRecurrencePattern? RecurrencePattern { get; set; }
        public bool IsException => RecurrencePattern?.Exceptions.Count > 0;
    }

    public class MapiCalendarExceptionInfo
    {
        public DateTime OriginalStartDate { get; set; }
    }

    public enum MapiCalendarRecurrenceFrequency
    {
        Daily = 0x200A,
        Weekly = 0x200B,
        Monthly = 0x200C,
        Yearly = 0x200D,
    }

    public enum MapiCalendarRecurrencePatternType
    {
        Day = 0,
        Week = 1,
        Month = 2,
        MonthNth = 3,
    }

    public enum MapiCalendarRecurrenceEndType
    {
        EndAfterDate = 0x2021,
        EndAfterNOccurrences = 0x2022,
        NeverEnd = 0x2023,
    }

    [Flags]
    public enum MapiCalendarDayOfWeek
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }

    public abstract class MapiCalendarRecurrencePattern
    {
        public MapiCalendarRecurrenceFrequency Frequency { get; set; }
        public MapiCalendarRecurrencePatternType PatternType { get; set; }
        /// <summary>Interval in days, weeks or months (by <see cref="Frequency"/>; a yearly one in months: 12).</summary>
        public uint Period { get; set; } = 1;
        public DayOfWeek WeekStartDay { get; set; } = DayOfWeek.Sunday;
        public MapiCalendarRecurrenceEndType EndType { get; set; } = MapiCalendarRecurrenceEndType.NeverEnd;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; } = DateTime.MaxValue;
        public uint OccurrenceCount { get; set; }
        public List<MapiCalendarExceptionInfo> Exceptions { get; } = new();
    }

    public class MapiCalendarDailyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        public MapiCalendarDailyRecurrencePattern()
        {
            Frequency = MapiCalendarRecurrenceFrequency.Daily;
            PatternType = MapiCalendarRecurrencePatternType.Day;
        }
    }

    public class MapiCalendarWeeklyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        public MapiCalendarWeeklyRecurrencePattern()
        {
            Frequency = MapiCalendarRecurrenceFrequency.Weekly;
            PatternType = MapiCalendarRecurrencePatternType.Week;
        }

        public MapiCalendarDayOfWeek DayOfWeek { get; set; }
    }

    /// <summary>Monthly and yearly patterns: on day <see cref="Day"/>, or (MonthNth) on the <see cref="Position"/> <see cref="DayOfWeek"/>.</summary>
    public class MapiCalendarYearlyAndMonthlyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        public MapiCalendarYearlyAndMonthlyRecurrencePattern()
        {
            Frequency = MapiCalendarRecurrenceFrequency.Yearly;
            PatternType = MapiCalendarRecurrencePatternType.Month;
        }

        public uint Day { get; set; }
        public MapiCalendarDayOfWeek DayOfWeek { get; set; }
        public DayPosition Position { get; set; } = DayPosition.First;
    }

    public class MapiCalendarMonthlyRecurrencePattern : MapiCalendarYearlyAndMonthlyRecurrencePattern
    {
        public MapiCalendarMonthlyRecurrencePattern() => Frequency = MapiCalendarRecurrenceFrequency.Monthly;
    }

    // ---------------- Task ----------------

    public enum MapiTaskStatus
    {
        NotStarted = 0,
        InProgress = 1,
        Complete = 2,
        Waiting = 3,
        Deferred = 4,
    }

    public enum MapiTaskState
    {
        NotAssigned = 1,
        AssigneesCopy = 2,
        AssignersCopy = 3,
        Rejected = 4,
        NotFound = 5,
    }

    public class MapiTask : MapiMessageItemBase
    {
        public MapiTask() => MessageClass = "IPM.Task";

        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime DueDate { get; set; } = DateTime.MinValue;
        public double PercentComplete { get; set; }
        public MapiTaskStatus Status { get; set; } = MapiTaskStatus.NotStarted;
        public MapiTaskState State { get; set; } = MapiTaskState.NotAssigned;
        public bool ReminderSet { get; set; }
        public DateTime ReminderTime { get; set; } = DateTime.MinValue;
        public string Billing { get; set; } = string.Empty;
        public string Mileage { get; set; } = string.Empty;
        public string[] Companies { get; set; } = [];
    }

    // ---------------- Note ----------------

    public class MapiNote : MapiMessageItemBase
    {
        public MapiNote()
        {
            MessageClass = "IPM.StickyNote";
            Body = string.Empty;
        }

        public DateTime CreationDate { get; set; }
    }

    internal static class OlmItemMapper
    {
        /// <summary>Copies what a bare message knows (subject, bodies, categories, attachments) into a new typed item.</summary>
        internal static T Fill<T>(T item, MapiMessage message) where T : MapiMessageItemBase
        {
            item.Subject = message.Subject;
            item.Body = message.Body ?? (item is MapiNote ? string.Empty : null);
            item.BodyHtml = message.BodyHtml;
            item.BodyRtf = message.BodyRtf;
            item.Categories = message.Categories;
            item.Attachments.AddRange(message.Attachments);
            return item;
        }
    }
}
