/*
 * Wraps a MapiMessage as a checkable row for search results. The constructor copies the sender,
 * the first recipient, the subject and a date out of the message and then chooses an icon from its
 * read flag and attachments. SenderDisplay combines the name and the address only when they
 * differ.
 */
using System;
using System.Linq;
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.ViewModels;

namespace RalmeRex.Models
{
    public partial class  SearchMessageInfo : ViewModelBase
    {
        public MapiMessage Message { get; set; }
        public string SenderName { get; set; }
        public string SenderEmail { get; set; }
        /// <summary>
        /// A name N with an address E gives "N &lt;E&gt;". When the two are equal, only the name is
        /// shown.
        /// </summary>
        public string SenderDisplay => SenderName == SenderEmail ? SenderName : SenderName + " <" + SenderEmail + ">";
        [ObservableProperty]
        public bool isChecked;
        public string DisplayTo { get; set; }
        public string Subject { get; set; }
        public DateTime DateTime { get; set; }
        public StreamGeometry Icon { get; set; }

        public SearchMessageInfo(MapiMessage message)
        {
            Message = message;
            IsChecked = false;
            SenderName = message.SentRepresentingName;
            SenderEmail = message.SentRepresentingSmtpAddress;
            // Only the first recipient is shown, and the field is empty when the message has no
            // recipients.
            DisplayTo = message.Recipients.Count > 0 ? message.Recipients[0].EmailAddress : string.Empty;
            Subject = string.IsNullOrEmpty(message.Subject) ? "(no subject)" : message.Subject;
            // A DeliveryTime of DateTime.MinValue counts as unset, and the client submit time is
            // used in its place.
            DateTime = message.DeliveryTime != DateTime.MinValue ? message.DeliveryTime : message.ClientSubmitTime;
            SetIcon();
        }
        private void SetIcon()
        {
            var isRead = Message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);
            // Attachments that carry a content id, as inline body images usually do, are left out,
            // so only attachments without one count.
            var hasAttachments = Message.Attachments.Any(a => a.Properties[KnownPropertyList.AttachContentId] == null);

            string resourceKey;
            if (isRead && hasAttachments)
                resourceKey = "MailReadAttachRegular";
            else if (!isRead && hasAttachments)
                resourceKey = "MailUnreadAttachRegular";
            else if (isRead)
                resourceKey = "MailReadRegular";
            else
                resourceKey = "MailUnreadRegular";

            // If there is no running application or the resource is missing or not a
            // StreamGeometry, Icon stays null.
            if (Avalonia.Application.Current?.TryFindResource(resourceKey, out var value) == true && value is StreamGeometry geo)
            {
                Icon = geo;
            }
        }
    }
}
