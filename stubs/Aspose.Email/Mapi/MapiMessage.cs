// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
namespace Aspose.Email.Mapi
{
    [Flags]
    public enum MapiMessageFlags
    {
        MSGFLAG_READ = 0x1,
    }

    public enum MapiRecipientType
    {
        MAPI_TO = 1,
        MAPI_CC = 2,
        MAPI_BCC = 3,
    }

    public class MailConversionOptions
    {
        public bool ConvertAsTnef { get; set; }
    }

    /// <summary>What every MAPI item has: class, subject, bodies, categories, attachments.</summary>
    public abstract class MapiMessageItemBase : MapiPropertyContainer
    {
        public string MessageClass { get; set; } = "IPM.Note";
        public string Subject { get; set; } = string.Empty;
        /// <summary>Plain-text body, or null when the item has none.</summary>
        public string? Body { get; set; }
        /// <summary>HTML body, or null when the item has none.</summary>
        public string? BodyHtml { get; set; }
        /// <summary>RTF body, or null when the item has none.</summary>
        public string? BodyRtf { get; set; }
        public string[] Categories { get; set; } = [];
        public MapiAttachmentCollection Attachments { get; } = new();

        /// <summary>The archive entry id the item was read from (stable across runs), or null for an item made here.</summary>
        public string? ItemEntryId { get; internal set; }
        /// <summary>The item's entry id as a string: the same value as <see cref="ItemEntryId"/>.</summary>
        public string? PR_ENTRYID => ItemEntryId;
    }

    public class MapiRecipient
    {
        public string DisplayName { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public MapiRecipientType RecipientType { get; set; } = MapiRecipientType.MAPI_TO;
    }

    public class MapiRecipientCollection : List<MapiRecipient>
    {
        internal void Add(string address, string? name, MapiRecipientType type) =>
            Add(new MapiRecipient { EmailAddress = address, DisplayName = string.IsNullOrEmpty(name) ? address : name, RecipientType = type });
    }

    public class MapiAttachment : MapiPropertyContainer
    {
        public string LongFileName { get; set; } = string.Empty;
        public string FileName => LongFileName;
        public string DisplayName => LongFileName;
        public string Extension => System.IO.Path.GetExtension(LongFileName);
        public string MimeTag { get; set; } = "application/octet-stream";
        public byte[] BinaryData { get; set; } = [];
        internal MapiAttachmentCollection? Owner { get; set; }
        /// <summary>Content-ID without angle brackets, or null for a plain attachment.</summary>
        internal string? ContentId => GetPropertyString(MapiPropertyTag.PR_ATTACH_CONTENT_ID);
        public bool IsInline => !string.IsNullOrEmpty(ContentId);
        /// <summary>The attachment number within its message, as text.</summary>
        public string ItemId => GetPropertyString(MapiPropertyTag.PR_ATTACH_NUM) ?? "0";

        public void Save(Stream stream) => stream.Write(BinaryData, 0, BinaryData.Length);

        public void Save(string path) => File.WriteAllBytes(path, BinaryData);
    }

    public class MapiAttachmentCollection : List<MapiAttachment>
    {
        internal MapiAttachment Add(string fileName, byte[] data, string? mimeType, string? contentId)
        {
            var a = new MapiAttachment
            {
                LongFileName = fileName,
                BinaryData = data,
                MimeTag = string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType,
            };
            a.Properties.Set(MapiPropertyTag.PR_ATTACH_NUM, Count);
            if (!string.IsNullOrEmpty(contentId)) a.Properties.Set(MapiPropertyTag.PR_ATTACH_CONTENT_ID, contentId.Trim('<', '>'));
            a.Owner = this;
            Add(a);
            return a;
        }
    }

    /// <summary>An Outlook item as read from the archive: a mail, or the envelope of a contact, event, task or note.</summary>
    public class MapiMessage : MapiMessageItemBase
    {
        /// <summary>The typed item (contact, event, task, note) this message carries, when it isn't a mail.</summary>
        internal MapiMessageItemBase? Item { get; set; }

        public string SenderName { get; set; } = string.Empty;
        public string SenderEmailAddress { get; set; } = string.Empty;
        public string SenderSmtpAddress { get; set; } = string.Empty;
        public string SentRepresentingName { get; set; } = string.Empty;
        public string SentRepresentingEmailAddress { get; set; } = string.Empty;
        public string SentRepresentingSmtpAddress { get; set; } = string.Empty;

        public MapiRecipientCollection Recipients { get; } = new();
        public string DisplayTo => Display(MapiRecipientType.MAPI_TO);
        public string DisplayCc => Display(MapiRecipientType.MAPI_CC);
        public string DisplayBcc => Display(MapiRecipientType.MAPI_BCC);
        /// <summary>The To addresses, joined by "; ".</summary>
        public string To => Addresses(MapiRecipientType.MAPI_TO);
        /// <summary>The Cc addresses, joined by "; ".</summary>
        public string Cc => Addresses(MapiRecipientType.MAPI_CC);

        /// <summary>Approximate size in bytes: subject, bodies, recipients and attachment data.</summary>
        public long Size =>
            (Subject.Length + (Body?.Length ?? 0) + (BodyHtml?.Length ?? 0) + (BodyRtf?.Length ?? 0)) * 2L
            + Recipients.Sum(r => (r.DisplayName.Length + r.EmailAddress.Length) * 2L)
            + Attachments.Sum(a => (long)a.BinaryData.Length);

        /// <summary>When the message was received (UTC).</summary>
        public DateTime DeliveryTime { get; set; }
        /// <summary>When the message was sent (UTC).</summary>
        public DateTime ClientSubmitTime { get; set; }
        public MapiMessageFlags Flags { get; set; }

        internal string? InternetMessageId
        {
            get => GetPropertyString(MapiPropertyTag.PR_INTERNET_MESSAGE_ID);
            set => Properties.Set(MapiPropertyTag.PR_INTERNET_MESSAGE_ID, value);
        }

        private string Addresses(MapiRecipientType type) =>
            string.Join("; ", Recipients.Where(r => r.RecipientType == type).Select(r => r.EmailAddress));

        private string Display(MapiRecipientType type) =>
            string.Join("; ", Recipients.Where(r => r.RecipientType == type).Select(r => string.IsNullOrEmpty(r.DisplayName) ? r.EmailAddress : r.DisplayName));

        /// <summary>The typed item: <see cref="MapiContact"/>, <see cref="MapiCalendar"/>, <see cref="MapiTask"/>, <see cref="MapiNote"/>, or this message for a mail.</summary>
        public MapiMessageItemBase ToMapiMessageItem()
        {
            if (Item != null) return Item;
            return MessageClass switch
            {
                var c when c.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) => Item = OlmItemMapper.Fill(new MapiContact(), this),
                var c when c.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) => Item = OlmItemMapper.Fill(new MapiCalendar(), this),
                var c when c.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase) => Item = OlmItemMapper.Fill(new MapiTask(), this),
                var c when c.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase) => Item = OlmItemMapper.Fill(new MapiNote(), this),
                _ => this,
            };
        }

        public MailMessage ToMailMessage(MailConversionOptions? options = null) => new(this);

        /// <summary>Builds a message from an internet message, taking the subject and bodies as the caller left them.</summary>
        public static MapiMessage FromMailMessage(MailMessage message)
        {
            var copy = message.Source.Clone();
            copy.Subject = message.Subject ?? string.Empty;
            copy.Body = string.IsNullOrEmpty(message.Body) ? null : message.Body;
            copy.BodyHtml = string.IsNullOrEmpty(message.HtmlBody) ? null : message.HtmlBody;
            return copy;
        }

        public void Save(Stream stream, SaveOptions options) => MessageWriter.Write(this, stream, options);

        internal MapiMessage Clone()
        {
            var m = (MapiMessage)MemberwiseClone();
            return m;
        }
    }
}
