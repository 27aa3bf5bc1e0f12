/*
 * Models one mail message for display, built from an Aspose MapiMessage by either of two factory
 * methods that copy the sender, first recipient, subject, bodies, date, colour, attachments and
 * read flag. Computed properties turn these into view text: sender line, initials, a one-line
 * body, the body to show, and formatted date and time. The second factory fills gaps the first
 * leaves, and it takes its colour from a mapper.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRex.Models
{
    public partial class MessageInfo : ViewModels.ViewModelBase
    {
        public required string SenderName { get; set; }
        public required string SenderEmail { get; set; }
        /// <summary>
        /// Shows "Name &lt;address&gt;" only when the two differ. When the name equals the address,
        /// the name alone avoids repeating it.
        /// </summary>
        public string SenderDisplay => SenderName != SenderEmail
            ? $"{SenderName} <{SenderEmail}>"
            : SenderName;
        public required string DisplayTo { get; set; }
        public required string Subject { get; set; }
        public required string EntryId { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }
        public required bool HasAttachment { get; set; }
        public required bool IsRead { get; set; }
        public SolidColorBrush RandomColor { get; set; }
        public DateTime DateTime { get; set; }
        public string Initials => GetInitials(SenderName);
        /// <summary>
        /// Drops line breaks without inserting spaces, so text on either side of a break is joined
        /// directly.
        /// </summary>
        public string TrimmedBody => Body.Replace("\r\n", "").Replace("\n", "");
        /// <summary>
        /// Prefers the HTML body, then the plain body, and gives an empty string when both are null
        /// or empty.
        /// </summary>
        public string DisplayBody => string.IsNullOrEmpty(BodyHtml) ? (string.IsNullOrEmpty(Body) ? "" : Body) : BodyHtml;
        public string Date => DateTime.ToString("d MMM yyyy");
        public string Time => DateTime.ToString("h:mm tt");
        public List<Aspose.Email.Mapi.MapiAttachment> Attachments { get; set; } = [];
        /// <summary>
        /// The CommunityToolkit generator turns this field into an IsChecked property that raises
        /// change notifications.
        /// </summary>
        [ObservableProperty]
        public bool isChecked;
        public StreamGeometry Icon { get; set; }
        /// <summary>
        /// Takes the upper-cased first letter of each space-separated word and keeps at most two:
        /// "mary ann smith" gives "MAS", cut to "MA". Repeated spaces produce empty parts, which
        /// are skipped.
        /// </summary>
        public static string GetInitials(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return string.Empty;

            var nameParts = fullName.Split(' ');
            var initials = new System.Text.StringBuilder();
            foreach (var part in nameParts)
            {
                if (!string.IsNullOrEmpty(part))
                {
                    initials.Append(char.ToUpperInvariant(part[0]));
                }
            }

            var result = initials.ToString();
            return result.Length > 2 ? result[..2] : result;
        }
        public static async Task<MessageInfo> FromMapiMessageAsync(Aspose.Email.Mapi.MapiMessage mapiMessage, string entryId)
        {
            var messageInfo = new MessageInfo
            {
                SenderName = mapiMessage.SentRepresentingName,
                SenderEmail = mapiMessage.SentRepresentingSmtpAddress,
                DisplayTo = mapiMessage.Recipients.Count > 0 ? mapiMessage.Recipients[0].EmailAddress : string.Empty,
                Subject = string.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject,
                EntryId = entryId,
                Body = await Helpers.PdfHelper.ExtractTextWithAngleSharpAsync(mapiMessage.Body ?? ""),
                BodyHtml = mapiMessage.Body ?? "",
                DateTime = mapiMessage.DeliveryTime,
                RandomColor = Helpers.ColorHelper.GetRandomColor(),
                HasAttachment = mapiMessage.Attachments.Any(a => !a.IsInline),
                Attachments = mapiMessage.Attachments?.ToList() ?? [],
                IsRead = mapiMessage.Flags.HasFlag(Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_READ)
            };
            return messageInfo;
        }

        /// <summary>
        /// Unlike the overload above, this one falls back to the SMTP address when the sender name
        /// is blank, and it asks the given mapper for a colour keyed by sender address.
        /// </summary>
        public static async Task<MessageInfo> FromMapiMessageAsync(Aspose.Email.Mapi.MapiMessage mapiMessage, string entryId, Helpers.EmailColorMapper colorMapper)
        {
            var messageInfo = new MessageInfo
            {
                SenderName = string.IsNullOrWhiteSpace(mapiMessage.SentRepresentingName) ? mapiMessage.SentRepresentingSmtpAddress : mapiMessage.SentRepresentingName,
                SenderEmail = mapiMessage.SentRepresentingSmtpAddress,
                DisplayTo = mapiMessage.Recipients.Count > 0 ? mapiMessage.Recipients[0].EmailAddress : string.Empty,
                Subject = string.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject,
                EntryId = entryId,
                Body = await Helpers.PdfHelper.ExtractTextWithAngleSharpAsync(mapiMessage.Body ?? ""),
                BodyHtml = (Helpers.PdfHelper.IsHtml(mapiMessage.Body)
                    ? mapiMessage.Body
                    : (!string.IsNullOrWhiteSpace(mapiMessage.BodyHtml) ? mapiMessage.BodyHtml : mapiMessage.Body)) ?? "",
                DateTime = mapiMessage.DeliveryTime != DateTime.MinValue ? mapiMessage.DeliveryTime : mapiMessage.ClientSubmitTime,
                RandomColor = colorMapper.GetColorForEmail(mapiMessage.SentRepresentingSmtpAddress),
                HasAttachment = mapiMessage.Attachments.Any(a => a.Properties[Aspose.Email.Mapi.KnownPropertyList.AttachContentId] == null),
                Attachments = mapiMessage.Attachments?.ToList() ?? [],
                IsRead = mapiMessage.Flags.HasFlag(Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_READ)
            };
            return messageInfo;
        }
    }
}
